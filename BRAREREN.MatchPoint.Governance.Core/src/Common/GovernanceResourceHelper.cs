/*
 * Shared steps for governance resources, each a SharePoint list tracked in the database by its
 * normalized absolute URL. ProcessWebHookNotification finds the resource named by a notification
 * and reads the list changes since the stored change token. It hands each non-folder item to a
 * caller-supplied sync function, then saves the new token and the processing time. The lookup
 * helpers match resources by list URL. Async helpers are awaited by blocking on Result.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using List = Microsoft.SharePoint.Client.List;

namespace BRAREREN.MatchPoint.Governance.Core.Common;

public static class GovernanceResourceHelper
{

    /// <summary>
    /// syncFunc receives a tenant-scoped database, the resource, the loaded item (null for
    /// deletions), the item ID and that item's change types. It returns the item stored in the
    /// result.
    /// </summary>
    public static SimulateWebHook<TItem, TResource> ProcessWebHookNotification<TItem, TResource>(
        GovernanceDbContext db,
        DbSet<TResource> dbResources,
        IClientContextFactory clientContextFactory,
        Func<TenantScopedGovernanceDb, TResource, ListItem, int, List<ChangeType>, TItem> syncFunc,
        NotificationModel notification,
        ILogger logger
    )
        where TResource : BaseResource
        where TItem : IBaseItem<TResource>
    {
        // The client state must equal ResourceUniqueId within the notification's tenant, so a
        // notification only matches a resource of its own tenant.
        var resource = dbResources.FirstOrDefault(r =>
            r.Tenant.TenantId == notification.TenantId &&
            r.ResourceUniqueId == notification.ClientState
        );

        if(resource == null)
            throw new Exception("No resource available.");

        var result = new SimulateWebHook<TItem, TResource>();
        
        // get changes on list
        var csomHelper = new SharePointHelper(clientContextFactory);
        // Changes since the stored ChangeToken come back keyed by list item ID, each with its list
        // of change types.
        var changedItems = new ChangeDetector(clientContextFactory, csomHelper)
            .GetChangedItems(resource.ResourceUrl, resource.ChangeToken).Result;

        var hasError = false;
        
        if (changedItems.Count > 0)
        {
            // Load only queues the list, so the list is fetched together with the first item's
            // ExecuteQuery.
            using var listContext = clientContextFactory.Create(csomHelper.GetWebUrl(resource.ResourceUrl), false);
            var list = listContext.Web.Lists.GetById(Guid.Parse(resource.ResourceId));
            
            listContext.Load(list);

            foreach (var changedItem in changedItems)
            {
                try
                {
                    ListItem item = null;
                    // Only the last change type counts. For example, [Add, DeleteObject] skips
                    // loading and passes a null item, while [DeleteObject, Add] loads the item.
                    // Items whose FSObjType is "1" are folders and are skipped.
                    if (changedItem.Value.Last() != ChangeType.DeleteObject)
                    {
                        item = list.GetItemById(changedItem.Key);
                        listContext.Load(item);
                        listContext.ExecuteQuery();
                    }

                    // Are we syncing a folder?
                    if (item?.FieldValues["FSObjType"].ToString() == "1")
                        continue;
                    
                    var processedItem = syncFunc(
                        new TenantScopedGovernanceDb(db, new TenantInfo()
                        {
                            TenantId = notification.TenantId
                        }),
                        resource,
                        item,
                        changedItem.Key,
                        changedItem.Value);
                    result.ProcessedItems[changedItem.Key] = processedItem;
                           
                }
                catch (Exception ex)
                {
                    // A failed item is logged and the loop continues, so one bad item does not
                    // stop the rest.
                    hasError = true;
                    logger.LogError(ex,
                        "Failed to process WebHook for Tenant: " + notification.TenantId +
                        ", ResourceUrl: " + resource.ResourceUrl +
                        ", ItemId: " + changedItem.Key);
                }
            }

            // The token stays put after a failed item, so its change is read again next time.
            if (!hasError)
                resource.ChangeToken = ChangeDetector.GetChangeToken(list).Result;

        }

        // This timestamp is saved even when items failed, together with any changes tracked by db.
        // The exception below comes only after the save.
        resource.LastProcessedOn = DateTime.UtcNow;
        
        db.SaveChanges();

        if(hasError)
            throw new Exception("Failed to process WebHook for Tenant: " + notification.TenantId + ", ResourceUrl: " + resource.ResourceUrl);

        return result;
    }
    

    /// <summary>
    /// Hands the URL lookup result, possibly null, to ResourceHelper.EnsureResource with a factory
    /// that defaults to new T().
    /// </summary>
    public static T EnsureResource<T>(ILogger logger, ITenantScopedEntityWrapper<T> dbResources,
        IWebHookSubscriber webHookSubscriber, ISharePointHelper spHelper, List list, Func<T>? createNewResource = null)
        where T : BaseResource, new()
    {
        var absoluteListUrl = UrlUtil.Normalize(UrlUtil.GetAbsoluteListUrl(list));
        
        var resource = dbResources.Query.FirstOrDefault(r => r.ResourceUrl == absoluteListUrl);
        return ResourceHelper.EnsureResource(logger, webHookSubscriber, spHelper, dbResources, resource,
            createNewResource ?? (() => new T()),
            absoluteListUrl, true).Result;
    }

    /// <summary>
    /// Matches only if ResourceUrl was stored in the same normalized absolute form. Returns null
    /// when no resource matches.
    /// </summary>
    public static T? GetResourceFromList<T>(ITenantScopedEntityWrapper<T> dbResources, List list)
        where T : BaseResource
    {
        var url = UrlUtil.Normalize(UrlUtil.GetAbsoluteListUrl(list));
        return dbResources.Query.FirstOrDefault(r => r.ResourceUrl == url);
    }

    /// <summary>
    /// Same lookup, but the list is first resolved on ctx by the listId GUID.
    /// </summary>
    public static T? GetResourceFromList<T>(ClientContext ctx, ITenantScopedEntityWrapper<T> dbResources, string listId)
        where T : BaseResource
    {
        var list = ctx.Web.GetListById(Guid.Parse(listId));
        var url = UrlUtil.Normalize(UrlUtil.GetAbsoluteListUrl(list));
                        
        return dbResources.Query.FirstOrDefault(r => r.ResourceUrl == url);
    }

    /// <summary>
    /// Checks if the resource is available and has a web hook subscription.
    /// </summary>
    public static bool IsResourceEnabled<T>(T? resource) where T : BaseResource
    {
        // Returns false for a null resource, or for a null or empty subscription ID.
        return resource != null
               && !string.IsNullOrEmpty(resource.WebHookSubscriptionId);
    }
}
