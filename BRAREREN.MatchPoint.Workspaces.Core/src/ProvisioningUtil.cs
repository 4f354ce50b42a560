/*
 * Builds an HttpWebRequest aimed at a provisioning API endpoint. It copies the caller's Cookie and
 * Authorization headers and sets credentials from the client context factory; the caller must set
 * the method and body.
 */
using OfficeDevPnP.Core.Utilities;
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.SharePoint.Client;
using System.Net;
using BRAREREN.MatchPoint.Common;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public static class ProvisioningUtil
    {
        public static HttpWebRequest CreateBasicProvisioningRequest(string workspaceUrl, string apiUrl, WebHeaderCollection currentHeaders, IClientContextFactory clientContextFactory, ITokenResolver tokenResolver = null, string onlineProvisioningApiUrl = null)
        {
            var url = UrlUtility.Combine(GetProvisioningUrl(onlineProvisioningApiUrl, workspaceUrl), apiUrl);
            var request = WebRequest.Create(url) as HttpWebRequest;

            request.Headers.Clear();
            request.Headers.Set("Cookie", currentHeaders.Get("Cookie"));
            // A resolver can swap the incoming Authorization value for a provisioning token; with
            // no resolver, or a null token, the original header is passed on.
            request.Headers.Set("Authorization", tokenResolver?.GetProvisioningToken(currentHeaders.Get("Authorization")) ?? currentHeaders.Get("Authorization"));

            request.Credentials = clientContextFactory.GetCredentials();
            return request;
        }

        private static string GetProvisioningUrl(string onlineProvisioningApiUrl, string workspaceUrl)
        {
            return onlineProvisioningApiUrl ?? workspaceUrl + "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/";
        }
    }
}
