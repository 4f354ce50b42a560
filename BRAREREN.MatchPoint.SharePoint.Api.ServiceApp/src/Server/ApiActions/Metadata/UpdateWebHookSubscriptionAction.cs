/*
 * Metadata API action that has the base class's activator subscribe the resource at a URL to its
 * webhook again. It returns the resulting resource as an API payload and waits synchronously for
 * the subscription.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Registers the webhook subscription of a resource anew.
    /// </summary>
    public class UpdateWebHookSubscriptionAction : BaseMetadataAction<ApiResource>
    {
        private readonly string url;

        public UpdateWebHookSubscriptionAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string url) : base(logger, db, authConfig)
        {
            this.url = url;
        }

        protected override ApiResource ExecuteInternal()
        {
            // Counterpart of DeleteWebHookSubscriptionAction; both turn the activator's resource
            // into the payload through ApiResource.FromResource.
            return ApiResource.FromResource(CreateActivator().SubscribeWebHook(url).GetAwaiter().GetResult());
        }
    }
}
