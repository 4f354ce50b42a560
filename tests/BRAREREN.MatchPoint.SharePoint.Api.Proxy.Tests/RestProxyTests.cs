using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Xunit;
using FarmApiService = BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiService;

namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy.Tests
{
    /// <summary>
    /// The REST proxy of _vti_bin and the service application, both hosted in-process on loopback
    /// through their host factories, called over HTTP as a REST client does. The service
    /// application allows anonymous access, so the calls reach their actions without a sign-in.
    /// </summary>
    public class RestProxyTests : IClassFixture<RestProxyTests.Hosts>
    {
        private readonly Hosts hosts;

        public RestProxyTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        public sealed class Hosts : IDisposable
        {
            public readonly string WebUrl;
            public readonly string ApiUrl;
            private readonly List<ServiceHostBase> opened = new List<ServiceHostBase>();

            public Hosts()
            {
                Environment.SetEnvironmentVariable("SP_ServiceApplicationBaseUrl", "http://127.0.0.1:" + FreePort() + "/");
                var port = FreePort();
                WebUrl = "http://127.0.0.1:" + port + "/sites/team";
                ApiUrl = WebUrl + "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc";
                InMemorySharePoint.Reset();
                InMemorySharePoint.AddSite(WebUrl, "Team");
                new SPWebApplication("Rest", new Uri(WebUrl)).Update();

                SPFarm.Local.Features.Add(new SPFeatureDefinition(Guid.NewGuid(), "MatchPoint Api Service", typeof(ApiServiceAppFeatureReceiver)));
                var app = ApiServiceApplicationCreator.Create("MatchPoint Api", SPFarm.Local.Services.GetValue<FarmApiService>(), new SPIisWebServiceApplicationPool("MatchPoint"),
                    SPDatabaseParameters.CreateParameters("MatchPointApi", SPDatabaseParameterOptions.GenerateUniqueName), true);
                app.Provision();
                var proxy = new ApiServiceApplicationProxy("MatchPoint Api Proxy", SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>(), app.Uri);
                proxy.Provision();
                SPServiceApplicationProxyGroup.Default.Add(proxy);
                SPServiceApplicationProxyGroup.Default.Update(true);

                // Opening a WCF host under Mono leaves an ambient TransactionScope on the thread.
                var thread = new Thread(() =>
                {
                    opened.Add(new ApiServiceHostFactory().CreateServiceHost(string.Empty, new[] { app.Uri }));
                    opened.Add(new RestHostFactory().Create(new Uri(ApiUrl)));
                    opened.ForEach(h => h.Open());
                });
                thread.Start();
                thread.Join();

                using (var client = new HttpClient())
                    client.GetAsync(ApiUrl + "/register/").Result.EnsureSuccessStatusCode();
            }

            public void Dispose()
            {
                var thread = new Thread(() => opened.ForEach(h => h.Close()));
                thread.Start();
                thread.Join();
            }
        }

        private sealed class RestHostFactory : ApiServiceProxyServiceHostFactory
        {
            public ServiceHost Create(Uri address) => CreateServiceHost(typeof(ApiService), new[] { address });
        }

        private HttpResponseMessage Send(HttpMethod method, string relativeUrl)
        {
            using (var client = new HttpClient())
                return client.SendAsync(new HttpRequestMessage(method, hosts.ApiUrl + relativeUrl) { Content = method == HttpMethod.Get ? null : new StringContent("") }).Result;
        }

        [Fact]
        public void Ping_AnswersWithTheServiceFacts()
        {
            var response = Send(HttpMethod.Get, "/ping");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("MatchPoint Api", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DoesSiteExist_AnswersForASeededAndAMissingSite()
        {
            Assert.Equal("true", Send(HttpMethod.Get, "/sites/doesExist?siteUrl=" + Uri.EscapeDataString(hosts.WebUrl)).Content.ReadAsStringAsync().Result);
            Assert.Equal("false", Send(HttpMethod.Get, "/sites/doesExist?siteUrl=" + Uri.EscapeDataString(hosts.WebUrl + "-missing")).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void LicensedCall_AnswersWithTheLicenceErrorAndItsStatusCode()
        {
            var response = Send(HttpMethod.Get, "/metadata/configs");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("valid MatchPoint License", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void WebHookEndpoint_AnswersTheValidationHandshake()
        {
            var response = Send(HttpMethod.Post, "/metadata/webhooks?validationtoken=abc123");

            Assert.Equal("abc123", response.Content.ReadAsStringAsync().Result);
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
