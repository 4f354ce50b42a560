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
using System.Threading;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
using FarmHost;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy.Tests
{
    /// <summary>
    /// The host example started in-process on a free loopback port (its content seed: a team site with
    /// a "Tasks" list), called over HTTP as a REST client does.
    /// </summary>
    public class FarmHostTests : IClassFixture<FarmHostTests.Host>
    {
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
                Assert.Equal("EF6.Sqlite", System.Data.Entity.Database.DefaultConnectionFactory.GetType().Namespace);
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
                Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Get, Api + "register/", "admin:secret").StatusCode);
            }

            public void Dispose()
            {
                Farm.Stop();
            }
        }

        /// <summary>Calls the URL (with Basic credentials "user:password" when given); returns status and body.</summary>
        private static (HttpStatusCode StatusCode, string Body) Call(HttpMethod method, string url, string credentials = null, string body = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, url) { Content = method == HttpMethod.Get ? null : new StringContent(body ?? "") };
                if (credentials != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
                var response = client.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void Ping_AnswersASignedInUserWithTheServiceFacts_AndRefusesWrongCredentials()
        {
            var ping = Call(HttpMethod.Get, host.Api + "ping", "admin:secret");

            Assert.Equal(HttpStatusCode.OK, ping.StatusCode);
            Assert.Contains("'" + Farm.ApplicationName + "'", ping.Body);
            Assert.Equal(HttpStatusCode.Unauthorized, Call(HttpMethod.Get, host.Api + "ping", "admin:wrong").StatusCode);
        }

        [Fact]
        public void DoesSiteExist_AnswersForTheSeededSiteAndAMissingOne()
        {
            Assert.Equal("true", Call(HttpMethod.Get, host.Api + "sites/doesExist?siteUrl=" + Uri.EscapeDataString(host.Site), "admin:secret").Body);
            Assert.Equal("false", Call(HttpMethod.Get, host.Api + "sites/doesExist?siteUrl=" + Uri.EscapeDataString(host.Site + "-missing"), "admin:secret").Body);
        }

        [Fact]
        public void LicensedCall_AnswersWithTheLicenceErrorAndItsStatusCode()
        {
            var response = Call(HttpMethod.Post, host.Api + "metadata/configs", "admin:secret", "{\"key\":\"k\"}");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("valid MatchPoint License", response.Body);
        }

        [Fact]
        public void WebHooks_AreAnsweredAnonymouslyAsTheirActionsDo()
        {
            var metadata = Call(HttpMethod.Post, host.Api + "metadata/webhooks?validationtoken=abc123");
            var publishing = Call(HttpMethod.Post, host.Api + "governance/publishing/webhooks?validationtoken=abc123");

            Assert.Equal((HttpStatusCode.OK, "abc123"), metadata);
            Assert.Equal(HttpStatusCode.Forbidden, publishing.StatusCode);
        }

        [Fact]
        public void ListChange_IsNotifiedToTheWebHookEndpoint_WhoseJobTheHostsTimerRuns()
        {
            var app = Farm.Application;
            var definition = "{\"key\":\"tasks\",\"title\":\"Tasks\",\"source\":{\"sourceType\":\"Url\",\"url\":\"" + host.Site + "/Lists/Tasks\"}}";
            using (var f = new DbContextFactory(app.Database.DatabaseConnectionString, SPFarm.Local.Id.ToString()))
            {
                new AddMetadataConfigAction(Logger.Current, f.MetadataDb.Value, app.AuthenticationConfig, definition).Execute();
                new AddUrlAssignmentAction(Logger.Current, f.MetadataDb.Value, app.AuthenticationConfig, "tasks", "{\"url\":\"" + host.Site + "\"}").Execute();
            }

            var before = Jobs(app).Select(j => j.Id).DefaultIfEmpty().Max();
            InMemorySharePoint.AddItem(host.Site, "Tasks", new Dictionary<string, object> { { "Title", "changed" } });

            for (var i = 0; i < 100 && !Jobs(app).Any(j => j.Id > before && j.CompletedDate != null); i++)
                Thread.Sleep(200);
            Assert.Contains(Jobs(app), j => j.Id > before && j.CompletedDate != null);
        }

        private static List<BRAREREN.MatchPoint.Metadata.Core.Jobs.Job> Jobs(ApiServiceApplication app)
        {
            using (var f = new DbContextFactory(app.Database.DatabaseConnectionString, SPFarm.Local.Id.ToString()))
                return f.MetadataDb.Value.Jobs.Query.ToList();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
