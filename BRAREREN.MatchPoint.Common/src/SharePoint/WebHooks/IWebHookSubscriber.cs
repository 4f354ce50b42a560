using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    /// <summary>
    /// SharePoint WebHookSubscriber interface. Used to register web hooks within SharePoint.
    /// </summary>
    public interface IWebHookSubscriber
    {

        /// <summary>
        /// Subscribe the web hook.
        /// </summary>
        Task<SubscriptionModel> Subscribe(string webUrl, string listId, string clientState);


        /// <summary>
        /// Unsubscribe from and web hook.
        /// </summary>
        Task Unsubscribe(string webUrl, string listId, string subscriptionId);
    }
}
