/*
 * Builds the SharePoint REST address of a list from the site URL and list id, then hands a target
 * URL and body to the strategy's Call. Adding also serializes a subscription and reads the reply
 * back into one.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    /// <summary>
    /// Adds and removes list webhook subscriptions through the SharePoint REST API
    /// (_api/web/lists('id')/subscriptions); the strategy sends the requests.
    /// </summary>
    public static class WebHookUtil
    {
        public static async Task<SubscriptionModel> AddListWebHookAsync(string clientState, string webUrl, string listId, IWebHookStrategy strategy, string notificationUrl, int validityInMonths)
        {
            // Expiry is counted from now in UTC. AddMonths keeps the day of the month where it
            // can, so the 31st of a month plus one month lands on the last day of a shorter month.
            var subscription = new SubscriptionModel
            {
                Resource = GetListApiUrl(webUrl, listId),
                NotificationUrl = notificationUrl,
                ExpirationDateTime = DateTime.UtcNow.AddMonths(validityInMonths),
                ClientState = clientState
            };

            var response = await strategy.Call(webUrl, $"{GetListApiUrl(webUrl, listId)}/subscriptions", JsonConvert.SerializeObject(subscription), false);
            return JsonConvert.DeserializeObject<SubscriptionModel>(response);
        }

        public static Task DeleteListWebHookAsync(string webUrl, string listId, string subscriptionId, IWebHookStrategy strategy)
        {
            // This is the same Call with no body and true as its last flag, where adding passes
            // false. The task is returned without being awaited.
            return strategy.Call(webUrl, $"{GetListApiUrl(webUrl, listId)}/subscriptions('{subscriptionId}')", null, true);
        }

        private static string GetListApiUrl(string webUrl, string listId)
        {
            // Trailing slashes are trimmed, so 'sites/a/' and 'sites/a' both give
            // 'sites/a/_api/web/lists('id')'.
            return $"{webUrl.TrimEnd('/')}/_api/web/lists('{listId}')";
        }
    }
}
