/*
 * Builds the webhook callback URL by using UrlUtil.Combine to append the service's Api.svc path
 * under _vti_bin to the given web URL.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    public class OnPremWebHookCallbackBaseUrlProvider : IWebHookCallbackUrlProvider
    {
        public string GetWebHookCallbackUrl(string webUrl)
        {
            return UrlUtil.Combine(webUrl, "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/");
        }
    }
}
