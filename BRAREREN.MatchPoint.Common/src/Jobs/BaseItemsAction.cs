using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    /// <summary>
    ///     This class executes a routine to get SharePoint (SP) items from the database (per list), check if
    ///     they
    ///     exist in SharePoint and process them.
    /// </summary>
    /// <typeparam name="TItem">Item type, must implement IBaseItem</typeparam>
    public abstract class BaseItemsAction<TItem, TResource, TFeatures> : IAction
        where TItem : class, IBaseItem<TResource>
        where TResource : BaseResource
        where TFeatures : struct
    {
        /// <summary>
        ///     The database context that to query against
        /// </summary>
        private readonly DbContext db;

        /// <summary>
        ///     The object used to access item's lists in SharePoint
        /// </summary>
        private readonly IClientContextFactoryFactory clientContextFactoryFactory;

        /// <summary>
        ///     A optional logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        ///     The base constructor
        /// </summary>
        /// <param name="db">The database context</param>
        /// <param name="clientContextFactoryFactory">Creates client context factories per tenant</param>
        /// <param name="logger">A optional logger</param>
        protected BaseItemsAction(
            DbContext db,
            IClientContextFactoryFactory clientContextFactoryFactory,
            ILogger logger)
        {
            this.db = db;
            this.clientContextFactoryFactory = clientContextFactoryFactory;
            // Without a logger nothing is logged; the static helpers then get NullLogger.Instance.
            this.logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        ///     Specify the required tenant features to process the action
        /// </summary>
        protected abstract TFeatures RequiredFeatures { get; }

        public async Task Execute()
        {
            Log("Getting items from the database...");
            // The returned query is not run here; it executes when GroupItemsByList enumerates it.
            IQueryable<TItem> query = this.GetItemsQueryable(db.Set<TItem>());
            Log("Got items from the database...");

            // Gets the resource items
            ItemsByList<TItem, TResource, TFeatures>[] itemsByList  = GroupItemsByList(query, logger);
            // Converting the query to a string gives the generated SQL text, not the results.
            Log("Query for items retrieval: " + query);

            foreach (ItemsByList<TItem, TResource, TFeatures> info in itemsByList)
            {
                //Process only if the requeired feature is enabled for the tenant
                if (!((Enum)(object)info.TenantFeatures).HasFlag((Enum)(object)RequiredFeatures))
                {
                    Log(string.Format("Skipping list {0} as tenant {1} doesn't have the required features enabled.", info.ListUrl, info.TenantId));
                    continue;
                }

                // Lists are processed one after another; an exception that escapes ProcessList
                // stops the remaining lists and reaches the caller.
                await ProcessList(info);
            }
        }

        /// <summary>
        /// Action for items processed. Can contain any additional logic for processing remaining items.
        /// </summary>
        /// <param name="dbItem"></param>
        /// <param name="spItem"></param>
        public abstract void ProcessItem(TItem dbItem, ListItem spItem);

        /// <summary>
        ///     Gets an IQueryable of TItem with the predicates to search for the items to process
        /// </summary>
        public abstract IQueryable<TItem> GetItemsQueryable(DbSet<TItem> dbSet);

        /// <summary>
        ///     Process all the library items for a given library
        /// </summary>
        /// <param name="info">Metadata containing reslted items, tenant and list info</param>
        private async Task ProcessList(ItemsByList<TItem, TResource, TFeatures> info)
        {
            Log("Started processing items from list'" + info.ListUrl + "'");

            // Gets the library items
            Log("Processing items from list '" + info.ListUrl + "'");
            // CreateClientContext returns null when it fails; GetListItems checks for that null,
            // and disposing a null reference in a using block does nothing.
            using (ClientContext ctx = CreateClientContext(info.TenantId, info.ListUrl))
            {
                ListItemCollection spItems = await GetListItems(info, ctx, logger);

                // Null means the context could not be created, the list ID was not found on the
                // web or the items could not be loaded.
                if (spItems == null)
                {
                    Log("No items found in SharePoint list '" + info.ListUrl +"', List in SP may be deleted.");
                    return;
                }

                // A difference in counts is only logged; the items that were returned are still
                // processed.
                if (spItems.Count != info.Items.Length)
                {
                    Log(string.Format(
                        "{0} items found in SharePoint list '{1}', {2} in DB. There might be a mismatch between the DB and SP.",
                        spItems.Count, info.ListUrl, info.Items.Length));
                }




                foreach (ListItem spItem in spItems)
                {
                    try
                    {
                        Log("Processing item with ID '" + spItem.Id + "'");


                        // First throws when SharePoint returns an item with no matching database
                        // item, and that failure is caught below so that only this item is
                        // skipped. When IDs repeat, only the first database item with that ID is
                        // used.
                        TItem item = info.Items.First(i => i.ItemId == spItem.Id);

                        // Processes the item
                        ProcessItem(item, spItem);
                    }
                    catch (Exception ex)
                    {
                        // Per-item failures are logged and processing moves on to the next item.
                        Log("Failed to process item with ID " + spItem.Id + " from List " + info.ListUrl, ex);
                    }
                }
            }
        }

        /// <summary>
        ///     Retrieve a SharePoint client context for a given tenant
        /// </summary>
        /// <param name="tenantId">The tenant ID</param>
        /// <returns>The client context</returns>
        private ClientContext CreateClientContext(string tenantId, string listUrl)
        {
            ClientContext result = null;
            Log("Creating client context for list " + listUrl);

            try
            {
                Log("Creating client context factory for list " + listUrl);
                IClientContextFactory contextFactory = this.clientContextFactoryFactory.Create(tenantId);
                Log("Created client context factory for list " + listUrl);

                // The web URL for which to open the client context
                ISharePointHelper sharePointHelper = new SharePointHelper(contextFactory);
                Log("Getting the web url for list " + listUrl);
                // If the web URL lookup fails, the context is still created with an empty URL, and
                // any failure there is caught by the outer handler.
                string webUrl = "";
                try
                {
                    webUrl = sharePointHelper.GetWebUrl(listUrl);
                    Log("Got the web url for list " + listUrl);
                }
                catch (Exception ex)
                {
                    Log("Error getting the web url for list " + listUrl);
                    Log(ex.Message);
                }

                // Opens a client context for the given tenant
                result = contextFactory.Create(webUrl, false);

            }

            catch (Exception ex)
            {
                Log("Error creating client context for list " + listUrl);
                Log(ex.Message);
            }

            // This message is logged even when creation failed and the result is null.
            Log("Succesfully Created client context for list " + listUrl);
            return result;
        }

        /// <summary>
        /// Gets all items for a SP list
        /// </summary>
        /// <param name="info"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private static async Task<ListItemCollection> GetListItems(ItemsByList<TItem, TResource, TFeatures> info, ClientContext ctx, ILogger logger)
        {
            logger.LogTrace("Action: Checking if list" + info.ListUrl + "with ID " + info.ListId + " exists...");
            // Opens the list item
            if (ctx == null || ctx.Web == null || !ctx.Web.ListExists(Guid.Parse(info.ListId)))
            {
                logger.LogTrace("Action: List " + info.ListUrl + " " + info.ListId + " does not exist!");
                return null;
            }

            logger.LogTrace("Action: List " + info.ListUrl + " " + info.ListId + " exists!");
            logger.LogTrace("Action: Getting the list " + info.ListUrl + " by ID " + info.ListId);
            List docLibrary = null;
            try
            {
                // If this fails, docLibrary stays null and the GetItems call below throws into its
                // own catch, leaving spItems null.
                docLibrary = ctx.Web.Lists.GetById(Guid.Parse(info.ListId));
                logger.LogTrace("Action: Succesfully got list " + info.ListUrl + " by ID");
                logger.LogTrace("Action: Loading the list " + info.ListUrl + " in the context");
                ctx.Load(docLibrary);
            }
            catch (Exception ex)
            {
                logger.LogTrace("Action: Failed to get list " + info.ListUrl);
                logger.LogError(ex.Message);
            }

            logger.LogTrace("Action: Getting List item Ids from List " + info.ListUrl + " " + info.ListId);
            // The query only asks SharePoint for the IDs that are stored in the database.
            string[] spItemIds = info.Items.Select(item => Convert.ToString(item.ItemId)).ToArray();

            // Gets target items from SharePoint
            logger.LogTrace("Action: Getting items from SharePoint for List " + info.ListUrl + " " + info.ListId);
            ListItemCollection spItems = null;
            try
            {
                spItems = docLibrary.GetItems(SharePointHelper.CreateGetItemsByIdQuery(spItemIds));
                logger.LogTrace("Action: Succesfully got the items " + info.ListUrl);
                logger.LogTrace("Action: Loading the items in the list context " + info.ListUrl);
                docLibrary.Context.Load(spItems);
                logger.LogTrace("Action: Succesfully loaded the items in the list context " + info.ListUrl);
            }
            catch (Exception ex)
            {
                logger.LogTrace("Action: Failed to get items for list " + info.ListUrl);
                logger.LogError("Action Error: " + ex.Message);
            }

            try
            {
                logger.LogTrace("Action: Executing async query to get the SharePoint items from the list " + info.ListUrl);
                // Load calls only queue work; nothing is fetched until ExecuteQueryAsync runs. If
                // it fails, null is returned instead of the unloaded collection.
                await docLibrary.Context.ExecuteQueryAsync();
                logger.LogTrace("Action: Succesfully executed the async query to get the SharePoint items from the list " + info.ListUrl);
            }
            catch (Exception ex)
            {
                logger.LogTrace("Action: Failed to execute query to get the SharePoint items from the list " + info.ListUrl);
                logger.LogError("Action Error: " + ex.Message);
                spItems = null;
            }

            return spItems;
        }

        /// <summary>
        ///     Groups resources by ResourceUrl and TenantId
        /// </summary>
        /// <param name="queryable">Queryable items</param>
        /// <returns>Library info</returns>
        private static ItemsByList<TItem, TResource, TFeatures>[] GroupItemsByList(IQueryable<TItem> queryable, ILogger logger)
        {
            logger.LogTrace("Action: Starting the items grouping");

            // The grouping key includes Features so that each group carries its tenant's feature
            // set. ToList runs the query in the database, and the projection that follows runs in
            // memory because ToEnum cannot be translated to SQL.
            ItemsByList<TItem, TResource, TFeatures>[] groupedItems = queryable
                .GroupBy(r => new
                {
                    r.Tenant.TenantId,
                    r.Resource.ResourceUrl,
                    r.Resource.ResourceId,
                    r.Tenant.Features
                })
                .ToList()
                .Select(g => new ItemsByList<TItem, TResource, TFeatures>
                    {
                        TenantId = g.Key.TenantId,
                        TenantFeatures = g.Key.Features.ToEnum<TFeatures>(),
                        ListUrl = g.Key.ResourceUrl,
                        ListId = g.Key.ResourceId,
                        Items = g.ToArray()
                    })
                .Where(g => g.Items.Any()).ToArray();

            foreach (ItemsByList<TItem, TResource, TFeatures> itemInfo in groupedItems)
            {
                logger.LogTrace("Action: List Url " + itemInfo.ListUrl + "List Id " + itemInfo.ListId);
            }

            return groupedItems;
        }

        /// <summary>
        ///     Log messages or exceptions using the configured loger
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="ex">The exception to log</param>
        private void Log(string message, Exception ex = null)
        {
            // Prefixing the concrete subclass name shows which action wrote each entry.
            string logMessage = GetType().Name + ": " + message;

            if (ex == null)
            {
                // The constructor replaces a missing logger with NullLogger.Instance, which the
                // static helpers also call directly.
                this.logger?.LogInformation(logMessage);
            }
            else
            {
                this.logger?.LogError(ex, logMessage);
            }
        }
    }

    public class ItemsByList<TItem, TResource, TFeatures>
        where TItem : IBaseItem<TResource>
        where TResource : BaseResource
        where TFeatures : struct
    {
        /// <summary>
        ///     The items array
        /// </summary>
        public TItem[] Items { get; set; } = new TItem[] { };

        /// <summary>
        ///     The SP library url
        /// </summary>
        public string ListUrl { get; set; }

        /// <summary>
        ///     The tenant ID
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        ///     Features that are enabled in the tenant
        /// </summary>
        public TFeatures TenantFeatures { get; set; }

        /// <summary>
        ///     The list ID
        /// </summary>
        public string ListId { get; set; }
    }
}
