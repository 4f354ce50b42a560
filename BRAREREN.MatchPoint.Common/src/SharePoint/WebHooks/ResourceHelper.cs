/*
 * Keeps a stored resource tied to a live list webhook subscription. EnsureResource either returns
 * the resource untouched or rebuilds its subscription. It unsubscribes an existing resource, or
 * creates a new one from the list, and then subscribes and saves once. Subscribe and Unsubscribe
 * write to the database only when updateDb is true, so EnsureResource passes false and persists at
 * the end.
 */
using System;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public static class ResourceHelper
    {
        public static async Task<T> EnsureResource<T>(ILogger logger, IWebHookSubscriber webHookSubscriber, ISharePointHelper spHelper, ITenantScopedEntityWrapper<T> resources, T resource, Func<T> createNewResource, string url, bool reRegisterWebHook = false) where T : BaseResource
        {
            // With a resource and no re-registration request, nothing is called or saved.
            if (resource != null && !reRegisterWebHook)
            {
                return resource;
            }

            var listUrl = UrlUtil.Normalize(url);
            var webUrl = spHelper.GetWebUrl(listUrl);

            if (resource != null)
            {
                // Unsubscribe failures are only logged, so re-registration continues and the old
                // subscription id and expiry are cleared either way.
                resource = await UnsubscribeWebHook(logger, webHookSubscriber, resources, resource, webUrl, false);
            }
            else
            {
                // A new resource takes the list id as ResourceId and the normalized URL as
                // ResourceUrl; the subscribe call below uses ResourceId.
                var listId = await spHelper.GetListId(listUrl);
                
                resource = createNewResource();
                resource.ResourceId = listId.ToString();
                resource.ResourceUrl = listUrl;
            }

            resource = await SubscribeWebHook(webHookSubscriber, resources, resource, webUrl, false);

            return resources.AddOrUpdate(resource);
        }
        
        public static async Task<T> SubscribeWebHook<T>(IWebHookSubscriber webHookSubscriber, ITenantScopedEntityWrapper<T> resources, T resource, string webUrl, bool updateDb) where T: BaseResource
        {
            // ResourceUniqueId is sent as the client state of the subscription.
            var result = await webHookSubscriber.Subscribe(webUrl, resource.ResourceId, resource.ResourceUniqueId);

            resource.WebHookSubscriptionId = result.Id;
            resource.WebHookExpirationDate = result.ExpirationDateTime;

            return updateDb ? resources.AddOrUpdate(resource) : resource;
        }
        
        public static async Task<T> UnsubscribeWebHook<T>(ILogger logger, IWebHookSubscriber webHookSubscriber, ITenantScopedEntityWrapper<T> resources, T resource, string webUrl, bool updateDb) where T : BaseResource
        {
            try
            {
                await webHookSubscriber.Unsubscribe(webUrl, resource.ResourceId, resource.WebHookSubscriptionId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to unsubscribe webhook with id {resource.WebHookSubscriptionId} from URL {resource.ResourceUrl}: {ex.Message}");
            }
            
            // Invalidate the web hook managed properties
            resource.WebHookSubscriptionId = null;
            resource.WebHookExpirationDate = null;

            return updateDb ? resources.AddOrUpdate(resource) : resource;
        }
    }
}
