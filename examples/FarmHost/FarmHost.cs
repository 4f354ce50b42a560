// The host example: does SharePoint's part for the service application and its REST proxy, and no more. It sets the
// farm up as a farm administrator does (farm feature, Install-MPApiServiceInstance, the service application with its
// database and proxy as the admin page creates them, the web-application features that install the timer jobs), hosts
// the service application (ApiServiceHostFactory) on its internal loopback endpoint and the REST proxy
// (ApiServiceProxyServiceHostFactory) under _vti_bin of the web application and of each seeded site (behind RestFront,
// on the internal port), authenticates
// callers (HTTP Basic, users from the settings), runs the due timer jobs, and serves the in-memory SharePoint's REST calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.MaintenanceJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.PublishingJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.RevisionsJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BrareRen.MatchPoint.SharePoint.Metadata.MaintenanceJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.Commands;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using ProxyService = BRAREREN.MatchPoint.SharePoint.Api.Proxy.ApiService;
using ApiServiceProxyServiceHostFactory = BRAREREN.MatchPoint.SharePoint.Api.Proxy.ApiServiceProxyServiceHostFactory;

namespace FarmHost
{
    public static class Farm
    {
        public const string ApiPath = "_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/";
        public const string ApplicationName = "MatchPoint Api";

        private static readonly Type[] WebApplicationFeatures =
        {
            typeof(GovernancePublishingJobEventReceiver), typeof(GovernanceRevisionsJobEventReceiver),
            typeof(GovernanceMaintenanceJobEventReceiver), typeof(MetadataMaintenanceJobEventReceiver)
        };

        private static readonly List<ServiceHostBase> Hosts = new List<ServiceHostBase>();
        private static CancellationTokenSource timer;
        private static RestFront front;

        /// <summary>The web application's URL, e.g. http://127.0.0.1:8090/.</summary>
        public static Uri WebApplicationUrl { get; private set; }

        public static ApiServiceApplication Application =>
            SPFarm.Local.Services.GetValue<ApiService>()?.Applications.OfType<ApiServiceApplication>().FirstOrDefault(a => a.Name == ApplicationName);

        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => ConfigurationManager.AppSettings[k]);
            Start(settings);
            Console.WriteLine("REST proxy: " + new Uri(WebApplicationUrl, ApiPath) + " (stop with Ctrl+C)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            Stop();
        }

        /// <summary>Sets the farm up and starts the hosts; settings as in App.config (Port, ServiceApplicationBaseUrl,
        /// DatabaseFile, ContentSeed, Users, Administrators, TimerInterval).</summary>
        public static void Start(IDictionary<string, string> settings)
        {
            // The SharePoint stand-in reads its settings (DatabaseFile, ServiceApplicationBaseUrl, ...) from SP_<name>;
            // files are named relative to the host's folder.
            settings = new Dictionary<string, string>(settings);
            foreach (var file in new[] { "DatabaseFile", "FarmFile", "ContentSeed" }.Where(settings.ContainsKey).ToList())
                settings[file] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings[file]);
            foreach (var setting in settings)
                Environment.SetEnvironmentVariable("SP_" + setting.Key, setting.Value);
            WebApplicationUrl = new Uri("http://127.0.0.1:" + settings["Port"] + "/");

            var seed = Rebased(JObject.Parse(System.IO.File.ReadAllText(settings["ContentSeed"])));
            InMemorySharePoint.Reset();
            InMemorySharePoint.SeedJson(seed.ToString());
            InMemorySharePoint.TenantId = InMemorySharePoint.TenantId ?? SPFarm.Local.Id.ToString();

            var webApplication = SPWebApplication.Lookup(WebApplicationUrl);
            if (webApplication == null)
            {
                webApplication = new SPWebApplication("FarmHost", WebApplicationUrl);
                webApplication.Update();
            }

            Activate(SPFarm.Local.Features, typeof(ApiServiceAppFeatureReceiver));
            var install = new InstallApiServiceInstanceCmd { Provision = true };
            install.Execute();
            if (install.Errors.Any())
                throw install.Errors[0].Exception;

            var users = Users(settings["Users"]);
            var application = Application ?? CreateApplication(settings["Administrators"]);
            foreach (var feature in WebApplicationFeatures)
                Activate(webApplication.Features, feature);

            var hosts = new List<ServiceHostBase> { new ApiServiceHostFactory().CreateServiceHost(string.Empty, new[] { application.Uri }) };
            var internalBase = new Uri(settings["ServiceApplicationBaseUrl"]);
            var apis = new[] { WebApplicationUrl }.Concat(SeededWebs(seed)).Select(web => new Uri(web, ApiPath)).ToList();
            foreach (var api in apis)
            {
                var host = new ProxyHostFactory().Create(new Uri(internalBase, api.AbsolutePath));
                host.Description.Behaviors.Add(new ProxyHostBehavior(users));
                hosts.Add(host);
            }

            // Mono leaves an ambient transaction scope on the thread that opens a host, which EF6 must not meet later.
            OnOwnThread(() => hosts.ForEach(Open));
            front = new RestFront(apis, internalBase);
            front.Start();

            InMemorySharePoint.StartRestService(WebApplicationUrl.Port);
            var interval = TimeSpan.FromSeconds(double.Parse(settings.TryGetValue("TimerInterval", out var seconds) ? seconds : "5"));
            var running = timer = new CancellationTokenSource();
            new Thread(() =>
            {
                while (!running.Token.WaitHandle.WaitOne(interval))
                    SPTimerService.RunDueJobs();
            }) { IsBackground = true, Name = "Timer" }.Start();
        }

        public static void Stop()
        {
            timer?.Cancel();
            front?.Stop();
            InMemorySharePoint.StopRestService();
            OnOwnThread(() => Hosts.ForEach(h => h.Abort()));
            Hosts.Clear();
        }

        /// <summary>As the admin page creates it: the application with its database, its proxy in the default group.</summary>
        private static ApiServiceApplication CreateApplication(string administrators)
        {
            var application = ApiServiceApplicationCreator.Create(ApplicationName, SPFarm.Local.Services.GetValue<ApiService>(),
                new SPIisWebServiceApplicationPool("FarmHost"), SPDatabaseParameters.CreateParameters("MatchPointApi", SPDatabaseParameterOptions.None),
                false, new LicenseInformation(), new AuthenticationConfig(),
                administrators.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => "i:0#.w|" + a.Trim()).ToList());
            application.Provision();
            var proxy = new ApiServiceApplicationProxy(ApplicationName + " Proxy", SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>(), application.Uri);
            proxy.Provision();
            SPServiceApplicationProxyGroup.Default.Add(proxy);
            SPServiceApplicationProxyGroup.Default.Update(true);
            return application;
        }

        private static void Activate(SPFeatureCollection features, Type receiver)
        {
            if (features[receiver.GUID] == null)
                features.Add(new SPFeatureDefinition(receiver.GUID, receiver.Name, receiver));
        }

        private static void OnOwnThread(Action action)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        private static void Open(ServiceHostBase host)
        {
            host.Open();
            Hosts.Add(host);
        }

        /// <summary>The seed with its sites and webs moved to this host's web application (the seed names them at any port).</summary>
        private static JObject Rebased(JObject seed)
        {
            foreach (var url in seed.SelectTokens("$..url").OfType<JValue>().Where(u => ((string)u).StartsWith("http")).ToList())
                url.Value = new Uri(WebApplicationUrl, new Uri((string)url).AbsolutePath).ToString().TrimEnd('/');
            return seed;
        }

        /// <summary>The seeded sites and webs (_vti_bin is served under every web).</summary>
        private static IEnumerable<Uri> SeededWebs(JObject seed)
        {
            return seed.SelectTokens("$..url").Select(u => (string)u).Where(u => u.StartsWith("http")).Select(u => new Uri(u + "/"));
        }

        /// <summary>What Api.svc's activation does: the factory's host for the proxy's service type (Mono's
        /// ServiceHostFactory does not resolve a type name).</summary>
        private sealed class ProxyHostFactory : ApiServiceProxyServiceHostFactory
        {
            public ServiceHost Create(Uri baseAddress) => CreateServiceHost(typeof(ProxyService), new[] { baseAddress });
        }

        private static Dictionary<string, string> Users(string users)
        {
            return users.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Split(new[] { ':' }, 2))
                .ToDictionary(u => u[0].Trim(), u => u[1], StringComparer.OrdinalIgnoreCase);
        }
    }
}
