/*
 * Sends a webhook request directly to the given URL with a bearer token obtained for the web, and
 * returns the response body as text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class CloudWebHookStrategy : IWebHookStrategy
    {
        private readonly ISharePointHelper spHelper;

        public CloudWebHookStrategy(ISharePointHelper spHelper)
        {
            this.spHelper = spHelper;
        }

        public async Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            // isDelete selects DELETE; every other call is a POST.
            var httpRequest = new HttpRequestMessage(isDelete ? HttpMethod.Delete : HttpMethod.Post, requestUrl);

            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", spHelper.GetAccessToken(webUrl));

            // A null or empty body sends the request with no content and no content type.
            if (!string.IsNullOrEmpty(body))
            {
                httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using (var httpClient = new HttpClient())
            {
                var clientResponse = await httpClient.SendAsync(httpRequest);

                if (clientResponse.IsSuccessStatusCode)
                    return await clientResponse.Content.ReadAsStringAsync();

                // Any non-success status throws a plain Exception whose message is the response
                // body, so callers see the server's error text.
                throw new Exception(await clientResponse.Content.ReadAsStringAsync());

            }
        }
    }
}
