/*
 * Resolves a SharePoint URL to the metadata holder that fits it. CreateMetadataHolder first finds
 * the web that contains the URL. If the URL is that web itself, it returns a WebMetadataHolder;
 * otherwise it tries a list item at the URL, and failing that a list, which is wrapped with a
 * holder for its parent web. LoadListItem and LoadList turn lookup failures into null so
 * resolution falls through to the next kind. An exception is thrown only when nothing matches.
 * isOnPrem is passed unchanged to every holder created.
 */
using System;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint
{
    public class SharePointMetadataHolderFactory : IMetadataHolderFactory
    {
        private readonly IClientContextFactory clientContextFactory;
        private readonly bool isOnPrem;

        /// <summary>
        /// Runs once, before the type is first used, so SPFix.Taxonomy has run before any holder is
        /// created.
        /// </summary>
        static SharePointMetadataHolderFactory()
        {
            SPFix.Taxonomy();
        }

        public SharePointMetadataHolderFactory(IClientContextFactory clientContextFactory, bool isOnPrem = false)
        {
            this.clientContextFactory = clientContextFactory;
            this.isOnPrem = isOnPrem;
        }

        /// <summary>
        /// Any exception caught here is rethrown with a message naming IMetadataHolder, keeping the
        /// original as the inner exception.
        /// </summary>
        public virtual Task<IMetadataHolder> Create(string url)
        {
            try
            {
                return CreateMetadataHolder(url);
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to create {nameof(IMetadataHolder)}: {e.Message}", e);
            }
        }

        private async Task<IMetadataHolder> CreateMetadataHolder(string url)
        {
            string webUrl = SharePointHelper.GetWebUrl(clientContextFactory, url);

            using (ClientContext ctx = clientContextFactory.Create(webUrl, false))
            {
                if (Uri.Compare(new Uri(url.TrimEnd('/')), new Uri(webUrl.TrimEnd('/')), UriComponents.AbsoluteUri, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return new WebMetadataHolder(ctx, webUrl, isOnPrem);
                }

                ListItem listItem = await LoadListItem(url, ctx);

                // An item lookup with no field values counts as no item, and resolution moves on
                // to the list lookup.
                if (listItem != null && listItem.FieldValues.Count > 0)
                {
                    // The item holder gets no parent holder here, unlike the list holder below.
                    return new ListItemMetadataHolder(null, listItem, isOnPrem);
                }

                // LoadList opens its own ClientContext for the same web instead of reusing ctx.
                List list = await LoadList(url);

                if (list != null)
                {
                    return new ListMetadataHolder(new WebMetadataHolder(ctx, webUrl, isOnPrem), list, isOnPrem);
                }
            }

            // Reached when the URL is not the web, not an item with field values and not a
            // loadable list.
            throw new Exception($"URL '{url}' is not a valid {nameof(IMetadataHolder)}.");
        }

        public static bool IsFolder(ListItem listItem)
        {
            // FSObjType is SharePoint's file-system object type, 1 for a folder; the field must be
            // among the loaded values, or the dictionary lookup throws.
            return Convert.ToInt32(listItem.FieldValues["FSObjType"]) == 1;
        }

        /// <summary>
        /// Any failure, including a URL that names no item, returns null instead of throwing;
        /// ParentList.Id is loaded with the item in the same round trip.
        /// </summary>
        private static async Task<ListItem> LoadListItem(string url, ClientContext ctx)
        {
            try
            {
                ListItem listItem = ctx.Web.GetListItem(url);
                ctx.Load(listItem);
                ctx.Load(listItem, l => l.ParentList.Id);
                await ctx.ExecuteQueryAsync();
                return listItem;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, which CreateMetadataHolder reads as "not a list".
        /// </summary>
        public async Task<List> LoadList(string url)
        {
            try
            {
                string webUrl = SharePointHelper.GetWebUrl(clientContextFactory, url);

                using (ClientContext ctx = clientContextFactory.Create(webUrl, false))
                {
                    string listWebRelUrl = GetWebRelativeUrl(webUrl, url);

                    List list = ctx.Web.GetListByUrl(listWebRelUrl);
                    list.LoadCommonProps(ctx);
                    await ctx.ExecuteQueryAsync();

                    return list;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetWebRelativeUrl(string absoluteWebUrl, string absoluteListUrl)
        {
            if (!absoluteListUrl.StartsWith(absoluteWebUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                return absoluteListUrl;
            }

            return absoluteListUrl.Substring(absoluteWebUrl.Length);
        }
    }
}
