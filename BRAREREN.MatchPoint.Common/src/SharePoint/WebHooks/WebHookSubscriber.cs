/*
 * Subscribes and unsubscribes list webhooks through WebHookUtil. It passes along the injected
 * strategy, which makes the actual call, and a callback URL obtained for the web.
 */
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class WebHookSubscriber : IWebHookSubscriber
    {
        private readonly IWebHookStrategy webHookStrategy;
        private readonly IWebHookCallbackUrlProvider callbackUrlProvider;

        public WebHookSubscriber(IWebHookStrategy webHookStrategy, IWebHookCallbackUrlProvider callbackUrlProvider)
        {
            this.webHookStrategy = webHookStrategy;
            this.callbackUrlProvider = callbackUrlProvider;
        }

        public Task<SubscriptionModel> Subscribe(string webUrl, string listId, string clientState)
        {
            // A missing callback provider yields a null callback URL rather than an error;
            // clientState goes first in WebHookUtil's argument order.
            return WebHookUtil.AddListWebHookAsync(clientState, webUrl, listId, webHookStrategy, callbackUrlProvider?.GetWebHookCallbackUrl(webUrl), 3);
        }

        public async Task Unsubscribe(string webUrl, string listId, string subscriptionId)
        {
            await WebHookUtil.DeleteListWebHookAsync(webUrl, listId, subscriptionId, webHookStrategy);
        }
    }
}
