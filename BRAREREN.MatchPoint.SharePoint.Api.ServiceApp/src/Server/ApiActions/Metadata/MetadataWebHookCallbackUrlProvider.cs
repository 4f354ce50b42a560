/*
 * Decorator over another callback URL provider: it takes the base address that provider gives for
 * a web URL and appends the metadata webhook path, so metadata subscriptions get an endpoint of
 * their own.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Callback address of the metadata list webhooks: the service's base address plus
    /// "metadata/webhooks".
    /// </summary>
    public class MetadataWebHookCallbackUrlProvider : IWebHookCallbackUrlProvider
    {
        private readonly IWebHookCallbackUrlProvider baseCallbackUrlProvider;

        public MetadataWebHookCallbackUrlProvider(IWebHookCallbackUrlProvider baseCallbackUrlProvider)
        {
            this.baseCallbackUrlProvider = baseCallbackUrlProvider;
        }

        public string GetWebHookCallbackUrl(string webUrl)
        {
            // The web URL is only forwarded to the base provider; this class does not inspect it.
            return UrlUtil.Combine(baseCallbackUrlProvider.GetWebHookCallbackUrl(webUrl), "metadata/webhooks");
        }
    }
}
