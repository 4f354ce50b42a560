using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Client;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Tests
{
    [CollectionDefinition("Farm", DisableParallelization = true)]
    public class FarmCollection
    {
    }

    /// <summary>
    /// The stand-in farm as a farm administrator sets it up: the farm feature activated, a web
    /// application, a service application with its database, proxy and registered tenant; the
    /// in-memory SharePoint serves a site with two lists on loopback.
    /// </summary>
    internal static class TestFarm
    {
        public const string Admin = "0#.w|contoso\\admin";
        public const string User = "0#.w|contoso\\user";
        public static readonly Guid FarmFeatureId = new Guid("e538ff84-0632-4ab6-8eb4-f30290752983");
        public static readonly int Port = FreePort();
        public static readonly string WebAppUrl = "http://127.0.0.1:" + Port + "/";
        public static readonly string SiteUrl = WebAppUrl + "sites/team";
        private static readonly object Sync = new object();

        static TestFarm()
        {
            Environment.SetEnvironmentVariable("SP_ServiceApplicationBaseUrl", "http://127.0.0.1:" + FreePort() + "/");
            InMemorySharePoint.Reset();
            InMemorySharePoint.StartRestService(Port);
            InMemorySharePoint.AddSite(SiteUrl, "Team");
            InMemorySharePoint.AddList(SiteUrl, "Source");
            InMemorySharePoint.AddList(SiteUrl, "Target");
            new SPWebApplication("Tests", new Uri(WebAppUrl)).Update();
        }

        public static string TenantId => SPFarm.Local.Id.ToString();

        public static SPWebApplication WebApp => SPWebApplication.Lookup(new Uri(WebAppUrl));

        /// <summary>The service application, set up anew when a test removed it; the caller is the admin.</summary>
        public static ApiServiceApplication App
        {
            get
            {
                lock (Sync)
                {
                    Thread.CurrentPrincipal = Principal(Admin);
                    var app = SPFarm.Local.Services.GetValue<ApiService>()?.Applications.OfType<ApiServiceApplication>().FirstOrDefault();
                    if (app != null)
                        return app;

                    if (SPFarm.Local.Features[FarmFeatureId] == null)
                        SPFarm.Local.Features.Add(new SPFeatureDefinition(FarmFeatureId, "MatchPoint Api Service", typeof(ApiServiceAppFeatureReceiver)));
                    app = ApiServiceApplicationCreator.Create("MatchPoint Api", SPFarm.Local.Services.GetValue<ApiService>(),
                        new SPIisWebServiceApplicationPool("MatchPoint"), SPDatabaseParameters.CreateParameters("MatchPointApi", SPDatabaseParameterOptions.GenerateUniqueName),
                        false, null, null, new List<string> { "i:" + Admin });
                    app.Provision();
                    var proxy = new ApiServiceApplicationProxy("MatchPoint Api Proxy", SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>(), app.Uri);
                    proxy.Provision();
                    SPServiceApplicationProxyGroup.Default.Add(proxy);
                    SPServiceApplicationProxyGroup.Default.Update(true);
                    ((IApiService)app).EnsureTenant();
                    return app;
                }
            }
        }

        public static DbContextFactory Db() => new DbContextFactory(App.Database.DatabaseConnectionString, TenantId);

        public static IPrincipal Principal(string name)
        {
            return new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, name),
                new Claim(SPClaimTypes.IsAuthenticated, "true")
            }, "Windows"));
        }

        public static OnPremRoleService Roles(IPrincipal principal)
        {
            return new OnPremRoleService(principal, App.Administrators, new OnPremSecurityGroupHandler((IClaimsIdentity)principal.Identity));
        }

        /// <summary>Runs the timer jobs due at the given time; fails unless the job ran and succeeded.</summary>
        public static void RunJobs(TimeSpan ahead, Guid jobId)
        {
            var run = SPTimerService.RunDueJobs(DateTime.Now + ahead).Single(h => h.JobDefinitionId == jobId);
            Assert.True(run.Status != SPRunningJobStatus.Failed, run.JobDefinitionTitle + ": " + run.ErrorMessage);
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

    internal static class OwnThread
    {
        /// <summary>
        /// Runs code on a thread of its own: opening or closing a WCF service host under Mono leaves
        /// an ambient TransactionScope on the calling thread, which EF6 then refuses to work in. Apart
        /// from TestFarm, so that the admin page's farm domain can use it without TestFarm's setup.
        /// </summary>
        public static void Run(Action action)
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
    }
}
