/*
 * Makes sure that named add-ins from the tenant app catalog are installed on a SharePoint site,
 * and can wait until they report as installed. EnsureAppsInstalled picks one of two IAppManager
 * implementations: a cookie-based one for on-premises requests that have no credentials, or one
 * built on a ClientContext. It reads the catalog through that manager with retries, then checks
 * each requested title against the site's app instances before calling Install. Each
 * install-status check opens its own ClientContext from the factory, so the factory must be able
 * to produce more than one context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using OfficeDevPnP.Core;
using OfficeDevPnP.Core.ALM;
using OfficeDevPnP.Core.Enums;
using OfficeDevPnP.Core.Utilities;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    internal class AppService
    {
        /// <summary>
        /// Returns only the titles for which Install was called in this run, not every title that
        /// ends up installed.
        /// </summary>
        public static string[] EnsureAppsInstalled(string siteUrl, List<string> appTitles, string cookie, Func<ClientContext> clientContextFactoryFunc, bool isOnPrem)
        {
            using var ctx = clientContextFactoryFunc();
            IAppManager appManager;

            // Missing credentials on an on-premises context means the caller is authenticated by
            // the cookie, so the cookie-based manager is used.
            if (isOnPrem && ctx.Credentials == null)
                appManager = new AdfsAppManager(siteUrl, cookie);
            else
                appManager = new DefaultAppManager(ctx);


            // The catalog is read once, before the loop, and the same list serves every requested
            // title.
            var availableApps = GetAvailableAppsRetry(ctx, appManager);
            var installedAppTitles = new List<string>();

            // Distinct keeps a title listed twice from being installed twice in one run.
            foreach (var appTitle in appTitles.Distinct())
            {
                // Titles are compared with ==, which is exact and case-sensitive; if the catalog
                // holds two apps with the same title, the first one wins.
                var app = availableApps.FirstOrDefault(a => a.Title == appTitle);
                if (app != null)
                {
                    // A title that is in the catalog but already installed is skipped and left out
                    // of the result.
                    var appIsInstalled = AreAppsInstalled(clientContextFactoryFunc, appTitle);
                    if (!appIsInstalled && !app.SkipDeploymentFeature)
                    {
                        // The bool that Install returns is not checked, so the title is added to
                        // the result once Install returns without throwing.
                        appManager.Install(app.Id);
                        installedAppTitles.Add(app.Title);
                    }
                }
            }

            return installedAppTitles.ToArray();
        }

        /// <summary>
        /// Retries after any exception, waiting 4 seconds each time. Example: a catalog that keeps
        /// failing is tried with count 0 to 5, which is six attempts and five waits of 20 seconds
        /// in all, and then the last exception is rethrown.
        /// </summary>
        private static List<NewAppMetadata> GetAvailableAppsRetry(ClientContext ctx, IAppManager appManager, int count = 0)
        {
            try
            {
                return appManager.GetAvailable(ctx);
            }
            catch
            {
                if (count < 5)
                {
                    Thread.Sleep(4000);
                    return GetAvailableAppsRetry(ctx, appManager, count + 1);
                }

                throw;
            }
        }


        /// <summary>
        /// Catalog entry with one extra flag that Json.NET fills from a JSON property of the same
        /// name; when it is true, EnsureAppsInstalled will not install the app.
        /// </summary>
        private class NewAppMetadata : AppMetadata
        {
            public bool SkipDeploymentFeature { get; set; }
        }

        /// <summary>
        /// Checks every 2 seconds and has no timeout or cancellation, so the returned task finishes
        /// only once every title is installed.
        /// </summary>
        public static async Task PollAreAppsInstalled(Func<ClientContext> clientContextFactoryFunc, params string[] appTitles)
        {
            while (!AreAppsInstalled(clientContextFactoryFunc, appTitles))
            {
                await Task.Delay(2000);
            }
        }

        /// <summary>
        /// Returns true only when each title has an instance whose status is Installed; an instance
        /// that is still installing does not count. An empty title list returns true.
        /// </summary>
        private static bool AreAppsInstalled(Func<ClientContext> clientContextFactoryFunc, params string[] appTitles)
        {
            using var ctx = clientContextFactoryFunc();
            var appInstances = ctx.Web.GetAppInstances().Where(a => appTitles.Contains(a.Title)).ToArray();
            return appTitles.All(appTitle => appInstances.Any(app => app.Title == appTitle && app.Status == AppInstanceStatus.Installed));
        }

        /// <summary>
        /// Reads the catalog with its own REST call and installs through the PnP AppManager at
        /// tenant scope.
        /// </summary>
        private sealed class DefaultAppManager : IAppManager
        {

            private readonly AppManager appManager;

            public DefaultAppManager(ClientContext ctx)
            {
                appManager = new AppManager(ctx);
            }

            /// <summary>
            /// Runs the async read on the thread pool and blocks until it ends. If the response
            /// cannot be parsed, the result is null.
            /// </summary>
            public List<NewAppMetadata> GetAvailable(ClientContext ctx)
            {
                var scope = AppCatalogScope.Tenant;
                dynamic addins = Task.Run(() => BaseGetAvailableAsync(ctx, scope)).GetAwaiter().GetResult();
                return (List<NewAppMetadata>)addins;
            }

            /// <summary>
            /// The id and title parameters select one of three parse paths; GetAvailable passes
            /// neither, so the whole results array is returned.
            /// </summary>
            private async Task<object> BaseGetAvailableAsync(ClientContext ctx, AppCatalogScope scope, Guid id = new Guid(), string title = "")
            {
                object addins = null;
                var accessToken = ctx.GetAccessToken();

                using (var handler = new HttpClientHandler())
                {
                    ctx.Web.EnsureProperty(w => w.Url);

                    using (var httpClient = new PnPHttpProvider(handler))
                    {
                        // With a Guid the URL asks for one app by id. Otherwise it lists all apps,
                        // for example {web}/_api/web/tenantappcatalog/AvailableApps.
                        var apiCall = ctx.Web.Url + "/_api/web/" + (scope == AppCatalogScope.Tenant ? "tenant" : "sitecollection") + "appcatalog/AvailableApps";
                        if (Guid.Empty != id)
                        {
                            apiCall =
                                $"{ctx.Web.Url}/_api/web/{(scope == AppCatalogScope.Tenant ? "tenant" : "sitecollection")}appcatalog/AvailableApps/GetById('{id}')";
                        }

                        var request = new HttpRequestMessage(HttpMethod.Post, apiCall);
                        request.Headers.Add("accept", "application/json;odata=verbose");

                        // A bearer token is preferred; network credentials on the handler are used
                        // only when the context yields no token.
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        }
                        else if (ctx.Credentials is NetworkCredential networkCredential)
                        {
                            handler.Credentials = networkCredential;
                        }

                        // SharePoint rejects this POST unless it carries a form digest, so one is
                        // fetched from the context first.
                        request.Headers.Add("X-RequestDigest", await ctx.GetRequestDigest());

                        var response = await httpClient.SendAsync(request);
                        if (response.IsSuccessStatusCode)
                        {
                            var responseString = await response.Content.ReadAsStringAsync();
                            if (responseString != null)
                            {
                                try
                                {
                                    // With neither an id nor a title, the full list from d.results
                                    // is returned. A title filters that list to its first match,
                                    // and an id reads a single object from d. Parse errors are
                                    // swallowed, so addins stays null.
                                    if (Guid.Empty == id && string.IsNullOrEmpty(title))
                                    {
                                        var jArray = JObject.Parse(responseString)["d"]["results"] as JArray;
                                        addins = JsonConvert.DeserializeObject<List<NewAppMetadata>>(jArray.ToString());
                                    }
                                    else if (!string.IsNullOrEmpty(title))
                                    {
                                        var jArray = JObject.Parse(responseString)["d"]["results"] as JArray;
                                        var list = JsonConvert.DeserializeObject<List<NewAppMetadata>>(jArray.ToString());
                                        addins = list.Where(a => a.Title == title).FirstOrDefault();
                                    }
                                    else
                                    {
                                        var jToken = JObject.Parse(responseString)["d"];
                                        addins = JsonConvert.DeserializeObject<NewAppMetadata>(jToken.ToString());
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            // A failed status becomes an exception whose message is the response
                            // body, and GetAvailableAppsRetry retries it.
                            throw new Exception(await response.Content.ReadAsStringAsync());
                        }
                    }
                }

                return await Task.Run(() => { return addins; });
            }

            public bool Install(Guid guid)
            {
                try
                {
                    return appManager.Install(guid, AppCatalogScope.Tenant);
                }
                catch (Exception ex)
                {
                    // An app that is already installed at the site counts as a success; any other
                    // error is rethrown.
                    if (ex.Message.Contains("An instance of this App already exists at the specified location."))
                    {
                        return true;
                    }
                    else throw;
                }
            }
        }

        /// <summary>
        /// Works with raw HttpWebRequest calls that send the caller's cookie instead of
        /// credentials, for on-premises sites reached without a ClientContext login.
        /// </summary>
        private sealed class AdfsAppManager : IAppManager
        {
            private const string tenantAppsApiPath = "_api/Web/tenantappcatalog/AvailableApps";

            private readonly string siteUrl;
            private readonly string cookie;

            public AdfsAppManager(string siteUrl, string cookie)
            {
                this.siteUrl = siteUrl;
                this.cookie = cookie;
            }

            /// <summary>
            /// Asks for odata=nometadata JSON, whose top-level "value" array Json.NET maps onto
            /// AvailableApps.Value.
            /// </summary>
            public List<NewAppMetadata> GetAvailable(ClientContext ctx)
            {
                var urlGetApps = UrlUtility.Combine(this.siteUrl, tenantAppsApiPath);
                var ret = BaseGetRequest<AvailableApps>(urlGetApps, this.cookie);
                return ret.Value;
            }

            /// <summary>
            /// HttpWebRequest throws a WebException on an error status, so reaching the using block
            /// means the install call was accepted.
            /// </summary>
            public bool Install(Guid guid)
            {
                // call the api
                var webRequestInstall = (HttpWebRequest)WebRequest.Create(UrlUtility.Combine(this.siteUrl, tenantAppsApiPath, $"GetById('{guid}')/Install"));
                webRequestInstall.Headers.Clear();
                webRequestInstall.Method = "POST";
                webRequestInstall.ContentLength = 0;
                webRequestInstall.Accept = "application/json;odata=nometadata";
                webRequestInstall.Headers.Set("Cookie", this.cookie);
                // A fresh digest is fetched for every install, which costs one extra POST to
                // contextinfo each time.
                webRequestInstall.Headers.Set("X-RequestDigest", GetDigest(this.siteUrl, this.cookie));

                using (webRequestInstall.GetResponse())
                {
                    return true;
                }
            }

            /// <summary>
            /// Posts an empty body to _api/contextinfo with the cookie and reads
            /// d.GetContextWebInformation.FormDigestValue from the verbose JSON reply.
            /// </summary>
            private static string GetDigest(string siteUrl, string cookie)
            {
                var webRequestInfo = (HttpWebRequest)WebRequest.Create(UrlUtility.Combine(siteUrl, "_api/contextinfo"));
                webRequestInfo.Headers.Clear();
                webRequestInfo.Method = "POST";
                webRequestInfo.ContentLength = 0;
                webRequestInfo.Accept = "application/json;odata=verbose";
                webRequestInfo.Headers.Set("Cookie", cookie);

                using (var webResponseInfo = webRequestInfo.GetResponse())
                {
                    using (var webStreamInfo = webResponseInfo.GetResponseStream())
                    {
                        using (var responseReaderInfo = new System.IO.StreamReader(webStreamInfo))
                        {
                            dynamic json = JsonConvert.DeserializeObject(responseReaderInfo.ReadToEnd());
                            return json.d.GetContextWebInformation.FormDigestValue;
                        }
                    }
                }
            }

            /// <summary>
            /// Sends a GET with the cookie and deserializes the whole response body into T.
            /// </summary>
            private static T BaseGetRequest<T>(string url, string cookie)
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Headers.Clear();
                webRequest.Method = "GET";
                webRequest.Accept = "application/json;odata=nometadata";
                webRequest.Headers.Set("Cookie", cookie);

                using (var webResponse = webRequest.GetResponse())
                {
                    using (var webStream = webResponse.GetResponseStream())
                    {
                        using (var responseReader = new System.IO.StreamReader(webStream))
                        {
                            return JsonConvert.DeserializeObject<T>(responseReader.ReadToEnd());
                        }
                    }
                }
            }

            private class AvailableApps
            {
                public List<NewAppMetadata> Value { get; set; }
            }
        }

        /// <summary>
        /// The two operations that EnsureAppsInstalled needs from either access path.
        /// </summary>
        private interface IAppManager
        {
            List<NewAppMetadata> GetAvailable(ClientContext ctx);
            bool Install(Guid guid);
        }
    }
}
