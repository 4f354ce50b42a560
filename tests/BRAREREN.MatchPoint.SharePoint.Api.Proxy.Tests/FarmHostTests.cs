/*
 * Starts the FarmHost example once per test class through IClassFixture. It runs on a free
 * loopback port with a temporary SQLite file, the content seed, and one Basic-authenticated
 * administrator, and it is stopped when the fixture is disposed. Each test calls the REST API over
 * HttpClient with or without credentials. The tests check sign-in, site lookup, licence refusals
 * on licensed and webhook routes, that PATCH and DELETE deliver their bodies, and that the proxy
 * only forwards URLs inside the farm.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using FarmHost;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy.Tests
{
    /// <summary>
    /// The host example started in-process on a free loopback port (its content seed: a team site with
    /// a "Tasks" list), called over HTTP as a REST client does.
    /// </summary>
    public class FarmHostTests : IClassFixture<FarmHostTests.Host>
    {
        /// <summary>
        /// This account is configured both as a user, with password "secret", and as an
        /// administrator.
        /// </summary>
        private const string Admin = "farmhost\\admin";
        private readonly Host host;

        public FarmHostTests(Host host)
        {
            this.host = host;
        }

        public sealed class Host : IDisposable
        {
            public readonly string Site;
            public readonly string Api;

            public Host()
            {
                // Under Mono in xunit's application domain, configuration first read on a host's thread misses this
                // domain's App.config (the EF6.Sqlite provider and factory); read it here first.
                DbProviderFactories.GetFactoryClasses();
                // Fails at once if App.config was not applied, since the default connection
                // factory must come from EF6.Sqlite.
                Assert.Equal("EF6.Sqlite", System.Data.Entity.Database.DefaultConnectionFactory.GetType().Namespace);
                // The site is served on this port; the service application base URL gets a second
                // free port.
                var port = FreePort();
                Farm.Start(new Dictionary<string, string>
                {
                    ["Port"] = port.ToString(),
                    ["ServiceApplicationBaseUrl"] = "http://127.0.0.1:" + FreePort() + "/",
                    ["DatabaseFile"] = Path.Combine(Path.GetTempPath(), "farmhost-" + Guid.NewGuid().ToString("N") + ".db"),
                    ["ContentSeed"] = "content.json",
                    ["Users"] = Admin + ":secret",
                    ["Administrators"] = Admin,
                    ["TimerInterval"] = "1"
                });
                Site = "http://127.0.0.1:" + port + "/sites/team";
                Api = "http://127.0.0.1:" + port + "/" + Farm.ApiPath;
                // Registration must succeed before any test runs; if it fails, the fixture fails
                // to construct.
                Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Get, Api + "register/", "admin:secret").StatusCode);
            }

            public void Dispose()
            {
                Farm.Stop();
            }
        }

        /// <summary>Calls the URL (with Basic credentials "user:password" when given); returns status, body and content
        /// disposition.</summary>
        private static (HttpStatusCode StatusCode, string Body, string Disposition) Call(HttpMethod method, string url, string credentials = null, string body = null)
        {
            using (var client = new HttpClient())
            {
                // GET sends no content. Every other method sends the body, or an empty string, so
                // a DELETE can carry a payload.
                var request = new HttpRequestMessage(method, url) { Content = method == HttpMethod.Get ? null : new StringContent(body ?? "") };
                if (credentials != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
                // The request is awaited synchronously with Result; each call uses its own
                // HttpClient.
                var response = client.SendAsync(request).Result;
                // The disposition is null when the response has no Content-Disposition header.
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result, response.Content.Headers.ContentDisposition?.DispositionType);
            }
        }

        [Fact]
        public void Ping_AnswersASignedInUserWithTheServiceFacts_AndRefusesWrongCredentials()
        {
            var ping = Call(HttpMethod.Get, host.Api + "ping", "admin:secret");

            Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
            // The answer names the application in single quotes.
            Assert.Contains("'" + Farm.ApplicationName + "'", ping.Body);
            // The same user with a wrong password gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Call(HttpMethod.Get, host.Api + "ping", "admin:wrong").StatusCode);
        }

        [Fact]
        public void DoesSiteExist_AnswersForTheSeededSiteAndAMissingOne()
        {
            // The site URL is escaped into the query, and the body is the bare text "true" or
            // "false".
            Assert.Equal("true", Call(HttpMethod.Get, host.Api + "sites/doesExist?siteUrl=" + Uri.EscapeDataString(host.Site), "admin:secret").Body);
            Assert.Equal("false", Call(HttpMethod.Get, host.Api + "sites/doesExist?siteUrl=" + Uri.EscapeDataString(host.Site + "-missing"), "admin:secret").Body);
        }

        [Fact]
        public void LicensedCall_AnswersWithTheLicenceErrorAndItsStatusCode()
        {
            // Creating a config needs a licence, which the host lacks, so it is refused with 403
            // and the licence message.
            var response = Call(HttpMethod.Post, host.Api + "metadata/configs", "admin:secret", "{\"key\":\"k\"}");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("valid MatchPoint License", response.Body);
        }

        [Fact]
        public void WebHooks_AnswerAnonymousHandshakesAndNotificationsWithTheLicenceError()
        {
            // The notification uses random subscription and resource ids, so it reaches the
            // licence check without matching any stored subscription.
            var notification = "{\"value\":[{\"subscriptionId\":\"" + Guid.NewGuid() + "\",\"resource\":\"" + Guid.NewGuid() + "\",\"siteUrl\":\"" + host.Site + "\"}]}";
            // The webhook routes are called without credentials: two handshakes with a validation
            // token, plus one notification.
            var metadata = Call(HttpMethod.Post, host.Api + "metadata/webhooks?validationtoken=abc123");
            var metadataNotification = Call(HttpMethod.Post, host.Api + "metadata/webhooks", null, notification);
            var publishing = Call(HttpMethod.Post, host.Api + "governance/publishing/webhooks?validationtoken=abc123");

            Assert.All(new[] { metadata, metadataNotification, publishing }, answer =>
            {
                Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
                Assert.Contains("valid MatchPoint License", answer.Body);
            });
        }

        [Fact]
        public void PatchAndDeleteWithABody_ReachTheirOperations()
        {
            // PATCH is built from its name, and both calls carry a JSON body.
            var patch = Call(new HttpMethod("PATCH"), host.Api + "metadata/configs/k1", "admin:secret", "{\"key\":\"k1\"}");
            var delete = Call(HttpMethod.Delete, host.Api + "metadata/configs/k1/url_assignments", "admin:secret", "{\"url\":\"" + host.Site + "\"}");

            Assert.All(new[] { patch, delete }, answer =>
            {
                Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
                // The requested feature appears in the answer, which shows the routes reached
                // their operations rather than failing earlier.
                Assert.Contains("Requested feature: MatchPoint", answer.Body);
            });
        }

        [Fact]
        public void Proxy_HandsOnAFarmUrlForDownload_AndRefusesAnAddressOutsideTheFarm()
        {
            // A URL inside the farm is fetched and handed back as an attachment.
            var inFarm = Call(HttpMethod.Get, host.Api + "proxy?url=" + Uri.EscapeDataString(host.Site + "/_api/web/tenantappcatalog/AvailableApps"), "admin:secret");
            // A new free loopback port lies outside the farm, so the proxy refuses it with 403.
            var outside = Call(HttpMethod.Get, host.Api + "proxy?url=" + Uri.EscapeDataString("http://127.0.0.1:" + FreePort() + "/"), "admin:secret");

            Assert.Equal(HttpStatusCode.OK, inFarm.StatusCode);
            Assert.Equal("attachment", inFarm.Disposition);
            Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port; stopping the listener releases
            // it for the host to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
