// Stand-in for SharePoint's REST endpoints, written for this project: serves on loopback the calls
// the project makes over HTTP (list webhook subscriptions, the form digest, the tenant app catalog)
// for the webs of the in-memory SharePoint, and posts webhook notifications after item changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    internal class Subscription
    {
        public string Id, ClientState, NotificationUrl, Resource, SiteUrl;
        public Guid ListId, WebId;
        public DateTime ExpirationDateTime;
    }

    public static partial class InMemorySharePoint
    {
        internal static readonly List<Subscription> Subscriptions = new List<Subscription>();
        private static readonly HashSet<Subscription> dueNotifications = new HashSet<Subscription>();
        private static HttpListener listener;

        /// <summary>The tenant ID that webhook notifications carry (seed key "tenantId").</summary>
        public static string TenantId { get; set; }

        /// <summary>Milliseconds in which item changes of a list are gathered into one notification.</summary>
        private const int NotificationDelay = 200;

        /// <summary>
        /// Serves http://127.0.0.1:port{pathPrefix} for the webs of the in-memory SharePoint:
        /// POST {web}/_api/web/lists('{id}')/subscriptions, DELETE {web}/_api/web/lists('{id}')/subscriptions('{id}'),
        /// POST {web}/_api/contextinfo, GET/POST {web}/_api/web/tenantappcatalog/AvailableApps[/GetById('{id}')/Install].
        /// </summary>
        public static void StartRestService(int port, string pathPrefix = "/")
        {
            StopRestService();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/{pathPrefix.Trim('/')}{(pathPrefix.Trim('/').Length > 0 ? "/" : "")}");
            listener.Start();
            var current = listener;
            Task.Run(async () =>
            {
                while (current.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await current.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    var unused = Task.Run(() => Serve(context));
                }
            });
        }

        public static void StopRestService()
        {
            listener?.Close();
            listener = null;
        }

        private static void Serve(HttpListenerContext context)
        {
            // Requests are served without any authentication check, while SharePoint rejects
            // unauthenticated calls to these endpoints.
            var request = context.Request;
            int status;
            string body;
            try
            {
                string input;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    input = reader.ReadToEnd();
                }

                lock (Sync)
                {
                    (status, body) = Handle(request.HttpMethod, request.Url, input, request.Headers["Accept"] ?? "");
                }
            }
            catch (Exception ex)
            {
                (status, body) = (500, Error(ex.Message));
            }

            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static (int, string) Handle(string method, Uri url, string input, string accept)
        {
            var path = Uri.UnescapeDataString(url.AbsolutePath);
            var at = path.IndexOf("/_api/", StringComparison.OrdinalIgnoreCase);
            var web = at < 0 ? null : FindWeb(url.GetLeftPart(UriPartial.Authority) + path.Substring(0, at), true);
            if (web == null)
            {
                return (404, Error("404 NOT FOUND"));
            }

            var api = path.Substring(at + 6).TrimEnd('/');
            Match m;
            if ((m = Regex.Match(api, @"^web/lists\('([^']+)'\)/subscriptions(?:\('([^']+)'\))?$", RegexOptions.IgnoreCase)).Success)
            {
                var list = web.Lists.FirstOrDefault(l => Guid.TryParse(m.Groups[1].Value, out var id) && l.Id == id);
                if (list == null)
                {
                    return (404, Error("List does not exist."));
                }

                if (method == "POST" && !m.Groups[2].Success)
                {
                    var model = JObject.Parse(input);
                    var sub = new Subscription
                    {
                        Id = Guid.NewGuid().ToString(), ListId = list.Id, WebId = web.Id, SiteUrl = new Uri(web.SiteData.Url).AbsolutePath,
                        ClientState = (string)model["clientState"], NotificationUrl = (string)model["notificationUrl"], Resource = list.Id.ToString(),
                        ExpirationDateTime = (DateTime?)model["expirationDateTime"] ?? DateTime.UtcNow.AddMonths(6),
                    };
                    // A new subscription is stored as soon as the URL parses. SharePoint first
                    // posts a validation token to the notificationUrl and creates the subscription
                    // only if that token is echoed back, which this stub never does.
                    if (!Uri.TryCreate(sub.NotificationUrl, UriKind.Absolute, out _))
                    {
                        return (400, Error("The notificationUrl is not valid."));
                    }

                    Subscriptions.Add(sub);
                    return (201, Json(sub));
                }

                if (method == "DELETE" && m.Groups[2].Success)
                {
                    return Subscriptions.RemoveAll(s => s.ListId == list.Id && s.Id == m.Groups[2].Value) > 0 ? (204, "") : (404, Error("Subscription not found."));
                }
            }
            else if (method == "POST" && api.Equals("contextinfo", StringComparison.OrdinalIgnoreCase))
            {
                // Only FormDigestValue is returned, and nothing ever checks it. SharePoint's
                // contextinfo also gives the digest timeout and the site and web URLs.
                return (200, JsonConvert.SerializeObject(new { d = new { GetContextWebInformation = new { FormDigestValue = "0x" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "," + DateTime.UtcNow.ToString("R") } } }));
            }
            else if ((m = Regex.Match(api, @"^web/tenantappcatalog/AvailableApps(?:/GetById\('([^']+)'\)/Install)?$", RegexOptions.IgnoreCase)).Success)
            {
                if (m.Groups[1].Success && method == "POST")
                {
                    InstallApp(web.Url, Guid.Parse(m.Groups[1].Value));
                    return (200, "{}");
                }

                var apps = AppCatalog.Select(a => new { a.Id, a.Title }).ToList();
                return (200, accept.Contains("odata=verbose") ? JsonConvert.SerializeObject(new { d = new { results = apps } }) : JsonConvert.SerializeObject(new { value = apps }));
            }

            return (404, Error("Unsupported request " + method + " " + api));
        }

        /// <summary>Schedules a notification to every live subscription of the list.</summary>
        internal static void NotifySubscribers(ListData list)
        {
            foreach (var sub in Subscriptions.Where(s => s.ListId == list.Id && s.ExpirationDateTime > DateTime.UtcNow))
            {
                if (dueNotifications.Add(sub))
                {
                    Task.Delay(NotificationDelay).ContinueWith(_ => Notify(sub));
                }
            }
        }

        private static async Task Notify(Subscription sub)
        {
            lock (Sync)
            {
                dueNotifications.Remove(sub);
            }

            var payload = new
            {
                value = new[]
                {
                    new
                    {
                        subscriptionId = sub.Id, clientState = sub.ClientState, expirationDateTime = sub.ExpirationDateTime, resource = sub.Resource,
                        tenantId = TenantId, siteUrl = sub.SiteUrl, webId = sub.WebId.ToString(),
                    },
                },
            };
            try
            {
                using (var client = new HttpClient())
                {
                    await client.PostAsync(sub.NotificationUrl, new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"));
                }
            }
            catch (Exception ex)
            {
                // A failed delivery is only logged and never sent again, while SharePoint retries
                // failed webhook notifications.
                Console.Error.WriteLine("Webhook notification to " + sub.NotificationUrl + " failed: " + ex.Message);
            }
        }

        private static string Json(Subscription s) => JsonConvert.SerializeObject(new
        {
            id = s.Id, clientState = s.ClientState, expirationDateTime = s.ExpirationDateTime, notificationUrl = s.NotificationUrl, resource = s.Resource,
        });

        private static string Error(string message) => JsonConvert.SerializeObject(new { error = new { code = "-1, Microsoft.SharePoint.Client.ServerException", message = new { lang = "en-US", value = message } } });
    }
}
