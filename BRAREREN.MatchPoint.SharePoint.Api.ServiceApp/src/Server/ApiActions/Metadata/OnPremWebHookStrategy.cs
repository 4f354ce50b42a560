/*
 * Webhook strategy that sends one HTTP request per call, DELETE when isDelete is set and POST
 * otherwise, to the given REST URL with a JSON Accept header. The client context factory supplies
 * authentication: its credentials go on the handler, and its cookie header for the web goes on the
 * request when there is one. A success status returns the response body, and any other status
 * throws an Exception whose message is that body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Sends list webhook requests to SharePoint's REST API over HTTP, signed in with the farm's
    /// credentials, plus the federation cookie where the web's zone uses claims sign-in.
    /// </summary>
    public class OnPremWebHookStrategy : IWebHookStrategy
    {
        private readonly IClientContextFactory clientContextFactory;

        public OnPremWebHookStrategy(IClientContextFactory clientContextFactory)
        {
            this.clientContextFactory = clientContextFactory;
        }

        public async Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            var httpRequest = new HttpRequestMessage(isDelete ? HttpMethod.Delete : HttpMethod.Post, requestUrl);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The handler below sets UseCookies to false, so this manually added Cookie header is
            // sent as it is instead of being replaced by the handler's cookie container.
            var cookieHeader = clientContextFactory.GetCookieHeader(webUrl);
            if (!string.IsNullOrEmpty(cookieHeader))
            {
                httpRequest.Headers.Add("Cookie", cookieHeader);
            }

            // A null or empty body, as with a delete, sends the request with no content at all.
            if (!string.IsNullOrEmpty(body))
            {
                httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            using (var handler = new HttpClientHandler { Credentials = clientContextFactory.GetCredentials(), UseCookies = false })
            using (var httpClient = new HttpClient(handler))
            {
                var clientResponse = await httpClient.SendAsync(httpRequest);

                if (clientResponse.IsSuccessStatusCode)
                    return await clientResponse.Content.ReadAsStringAsync();

                throw new Exception(await clientResponse.Content.ReadAsStringAsync());
            }
        }
    }
}
