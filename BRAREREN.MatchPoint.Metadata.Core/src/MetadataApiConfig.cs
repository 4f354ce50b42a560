/*
 * Holds the metadata API's settings: Azure AD settings, named connection strings, the app
 * registration certificate, the web hook callback base URL and a mocks switch.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core
{
    public class MetadataApiConfig : IAppConfig<AzureAdSettings>, IWebHookCallbackUrlProvider
    {
        public AzureAdSettings AzureAd { get; set; }

        public Dictionary<string, string> ConnectionStrings { get; set; }

        public Certificate AppRegistrationCertificate { get; set; }

        public string WebHookCallbackBaseUrl { get; set; }

        public bool UseMocks { get; set; }

        /// <summary>
        /// Builds the callback URL from WebHookCallbackBaseUrl and the fixed path /api/webhooks,
        /// giving the same result for every webUrl.
        /// </summary>
        public string GetWebHookCallbackUrl(string webUrl)
        {
            return UrlUtil.Combine(WebHookCallbackBaseUrl, "/api/webhooks");
        }
    }
}
