/*
 * Metadata API action that asks the activator from the base class to unsubscribe the webhook of
 * the resource at a URL. It returns the resource that call yields, as an API payload, and blocks
 * until the asynchronous call finishes.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Removes the webhook subscription of a resource.
    /// </summary>
    public class DeleteWebHookSubscriptionAction : BaseMetadataAction<ApiResource>
    {
        private readonly string url;

        public DeleteWebHookSubscriptionAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string url) : base(logger, db, authConfig)
        {
            this.url = url;
        }

        protected override ApiResource ExecuteInternal()
        {
            // GetAwaiter().GetResult() blocks the request thread, and an exception from the
            // unsubscribe call is rethrown as it is, not wrapped in an AggregateException.
            return ApiResource.FromResource(CreateActivator().UnsubscribeWebHook(url).GetAwaiter().GetResult());
        }
    }
}
