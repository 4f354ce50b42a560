/*
 * Collects item-level changes of a SharePoint list since a change token, paging through the change
 * log and grouping change types by item ID. GetChangedItems drives the loop. CreateChangeQuery
 * fixes which changes are requested, and CreateFallbackChangeToken builds a starting token when
 * none is given or the given one is rejected. GetChangeToken separately reads the list's current
 * token.
 */
namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.SharePoint.Client;

    public class ChangeDetector
    {
        private readonly Context.IClientContextFactory clientContextFactory;
        private readonly ISharePointHelper spHelper;

        public ChangeDetector(Context.IClientContextFactory clientContextFactory, ISharePointHelper spHelper)
        {
            this.clientContextFactory = clientContextFactory;
            this.spHelper = spHelper;
        }

        /// <summary>
        /// Returns, for each item ID, the change types in the order the log lists them. Repeated
        /// kinds are kept, so two updates of item 5 give two Update entries under key 5.
        /// </summary>
        public async Task<Dictionary<int, List<ChangeType>>> GetChangedItems(
            string listUrl,
            string changeToken = null)
        {
            var webUrl = spHelper.GetWebUrl(listUrl);
            using (var ctx = this.clientContextFactory.Create(webUrl))
            {
                var list = ctx.Web.GetList(UrlUtil.GetServerRelativeUrl(listUrl));

                // Without a token, reading starts five minutes back.
                var lastChangeToken = new ChangeToken
                {
                    StringValue =
                        string.IsNullOrEmpty(changeToken)
                            ? await CreateFallbackChangeToken(ctx, list)
                            : changeToken
                };

                var changeQuery = CreateChangeQuery();

                var items = new Dictionary<int, List<ChangeType>>();

                ChangeCollection changes;
                do
                {
                    // Each page resumes after the last change seen, because lastChangeToken
                    // advances over every returned change and not only over item changes.
                    changeQuery.ChangeTokenStart = lastChangeToken;
                    changes = list.GetChanges(changeQuery);

                    try
                    {
                        ctx.Load(changes);
                        await ctx.ExecuteQueryAsync();
                    }
                    catch (Exception ex)
                    {
                        // An error whose message mentions changeToken restarts this page once,
                        // from a token one day back. A second failure, or any other error,
                        // propagates.
                        if (ex.Message.Contains("changeToken"))
                        {
                            changeQuery.ChangeTokenStart = new ChangeToken
                            {
                                StringValue =
                                    await CreateFallbackChangeToken(ctx, list, DateTime.Now.AddDays(-1).ToUniversalTime().Ticks)
                            };
                            changes = list.GetChanges(changeQuery);
                            ctx.Load(changes);
                            await ctx.ExecuteQueryAsync();
                        }
                        else
                        {
                            throw;
                        }
                    }

                    foreach (var change in changes)
                    {
                        lastChangeToken = change.ChangeToken;

                        // Only ChangeItem entries are recorded; other change objects the query
                        // returns still move the token forward.
                        if (change is ChangeItem item)
                        {
                            if (items.TryGetValue(item.ItemId, out var itemChanges))
                            {
                                itemChanges.Add(change.ChangeType);
                            }
                            else
                            {
                                items.Add(item.ItemId, new List<ChangeType> { change.ChangeType });
                            }
                        }
                    }
                }
                // An empty page ends the loop, also with FetchLimit at its client default of 0.
                while (changes.Count > 0 && changes.Count >= changeQuery.FetchLimit);

                return items;
            }
        }

        public static async Task<string> GetChangeToken(List list)
        {
            var context = list.Context;
            context.Load(list, l => l.CurrentChangeToken);
            await context.ExecuteQueryAsync();
            // Null when the server returns no current token.
            return list.CurrentChangeToken?.StringValue;
        }

        /// <summary>
        /// Loads the list ID and puts it, with UTC ticks, into a token string. Without ticks the
        /// time is five minutes ago, so a default token covers about the last five minutes of
        /// changes.
        /// </summary>
        private static async Task<string> CreateFallbackChangeToken(ClientContext ctx, List list, long? ticks = null)
        {
            ctx.Load(list, l => l.Id);
            await ctx.ExecuteQueryAsync();
            var time = ticks ?? DateTime.Now.AddMinutes(-5).ToUniversalTime().Ticks;
            return $"1;3;{list.Id};{time};-1";
        }

        private static ChangeQuery CreateChangeQuery()
        {
            // The false, false constructor starts with every flag off, so only the object kinds
            // and change kinds set here are requested. RecursiveAll includes items in subfolders,
            // and no FetchLimit is set.
            return new ChangeQuery(false, false)
            {
                Item = true,
                File = true,
                RecursiveAll = true,

                Add = true,
                Move = true,
                Rename = true,
                Restore = true,
                Update = true,
                SystemUpdate = true,
                SecurityPolicy = true,
                DeleteObject = true
            };
        }
    }
}
