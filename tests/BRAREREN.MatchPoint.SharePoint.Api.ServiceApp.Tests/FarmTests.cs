/*
 * Checks the parts that install the service at farm level against the shared TestFarm: removing
 * the farm feature, web application features that add and remove timer jobs, the instance install
 * cmdlet and the ping cmdlet. Each test first reads TestFarm.App, which rebuilds the application,
 * proxy and tenant if an earlier test removed them and sets the admin as the current principal.
 * The tests belong to the Farm collection so that they run one at a time against the one farm they
 * all change.
 */
using System;
using System.Linq;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client.Commands;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.MaintenanceJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.PublishingJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.RevisionsJob;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.Commands;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Tests
{
    /// <summary>
    /// The farm side: the features that install the service and the timer jobs, the jobs run by
    /// the stand-in's timer service, and the two cmdlets.
    /// </summary>
    [Collection("Farm")]
    public class FarmTests
    {
        [Fact]
        public void FarmFeature_InstallsAndRemovesTheServiceProxyInstancesAndApplications()
        {
            // Reading App here makes sure an application exists before the feature goes, so the
            // checks below can see it removed.
            var app = TestFarm.App;
            Assert.NotNull(SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>());
            Assert.NotNull(SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>());

            SPFarm.Local.Features.Remove(TestFarm.FarmFeatureId);

            Assert.Null(SPFarm.Local.Services.GetValue<ApiService>());
            Assert.Null(SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>());
            Assert.Null(SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>());
            // The application's proxy, named after the application, has to leave the default group
            // as well.
            Assert.DoesNotContain(SPServiceApplicationProxyGroup.Default.Proxies, p => p is ApiServiceApplicationProxy && p.Name == app.Name + " Proxy");
            // Reading App again builds a new application, so its Id differs; this also leaves a
            // working farm for later tests.
            Assert.NotEqual(app.Id, TestFarm.App.Id);
        }

        /// <summary>
        /// minutesAhead moves the clock far enough for the job to fall due: 2 minutes for
        /// publishing and revisions, and 60 * 24 = 1440 minutes, a full day, for maintenance.
        /// </summary>
        [Theory]
        [InlineData(typeof(GovernancePublishingJobEventReceiver), typeof(GovernancePublishingJobDefinition), 2)]
        [InlineData(typeof(GovernanceRevisionsJobEventReceiver), typeof(GovernanceRevisionsJobDefinition), 2)]
        [InlineData(typeof(GovernanceMaintenanceJobEventReceiver), typeof(GovernanceMaintenanceJobDefinition), 60 * 24)]
        public void WebApplicationFeature_InstallsItsTimerJobWhichRunsAndIsRemovedAgain(Type receiver, Type jobType, int minutesAhead)
        {
            var app = TestFarm.App;
            var featureId = Guid.NewGuid();
            // A new feature ID for each case, so each run activates and then removes its own
            // definition.
            TestFarm.WebApp.Features.Add(new SPFeatureDefinition(featureId, receiver.Name, receiver));
            // Single fails if activation added no job of this type, or more than one.
            var job = TestFarm.WebApp.JobDefinitions.Single(j => j.GetType() == jobType);

            // RunJobs fails the test unless this job ran without failing.
            TestFarm.RunJobs(TimeSpan.FromMinutes(minutesAhead), job.Id);
            TestFarm.WebApp.Features.Remove(featureId);

            Assert.DoesNotContain(TestFarm.WebApp.JobDefinitions, j => j.GetType() == jobType);
        }

        [Fact]
        public void InstallCmdlet_CreatesTheMissingServiceInstance_WhichProvisionStarts()
        {
            var app = TestFarm.App;
            // Removes any existing instance so the cmdlet has to create one; ?. covers the case
            // where there is none.
            SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>()?.Delete();

            var install = new InstallApiServiceInstanceCmd();
            install.Execute();
            // Without Provision, the new instance is created but left Disabled.
            Assert.Equal(SPObjectStatus.Disabled, SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>().Status);
            var provision = new InstallApiServiceInstanceCmd { Provision = true };
            provision.Execute();

            Assert.Empty(install.Errors.Concat(provision.Errors));
            Assert.Equal(SPObjectStatus.Online, SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>().Status);
        }

        [Fact]
        public void PingCmdlet_PingsTheServiceApplicationThroughItsProxyAndWcfHost()
        {
            var app = TestFarm.App;
            System.ServiceModel.ServiceHostBase host = null;
            // The host is opened on its own thread; the cmdlet's call reaches it through the
            // proxy.
            OwnThread.Run(() =>
            {
                host = new ApiServiceHostFactory().CreateServiceHost(string.Empty, new[] { app.Uri });
                host.Open();
            });
            try
            {
                // The cmdlet gets only the web application's URL, and its single output must name
                // the application.
                var cmdlet = new PingApiServiceCmd { WebApplication = new SPWebApplicationPipeBind(TestFarm.WebAppUrl) };
                cmdlet.Execute();

                Assert.Empty(cmdlet.Errors);
                Assert.Contains("'" + app.Name + "'", (string)cmdlet.Output.Single());
            }
            finally
            {
                // Closed in finally so that a failed assertion does not leave the host running for
                // later tests.
                OwnThread.Run(() => host.Close());
            }
        }
    }
}
