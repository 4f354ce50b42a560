using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Tests
{
    /// <summary>
    /// The metadata actions, built and executed as ApiServiceApplication builds them, behind the
    /// licence check, on a site of the in-memory SharePoint with a "Source" and a "Target" list.
    /// </summary>
    [Collection("Farm")]
    public class MetadataActionTests
    {
        private static AuthenticationConfig Auth => TestFarm.App.AuthenticationConfig;

        /// <summary>
        /// Each test gets its own site because a site can hold only one config assignment. The URL
        /// is "sites/m" plus the first 8 hex digits of a new GUID, e.g. "sites/m1a2b3c4d".
        /// WebAppUrl must end in "/" for this concatenation.
        /// </summary>
        private static string NewSite()
        {
            var url = TestFarm.WebAppUrl + "sites/m" + Guid.NewGuid().ToString("N").Substring(0, 8);
            InMemorySharePoint.AddSite(url, "Metadata");
            InMemorySharePoint.AddList(url, "Source");
            InMemorySharePoint.AddList(url, "Target");
            return url;
        }

        /// <summary>
        /// The key doubles as the title, and the source is the site's "Source" list.
        /// </summary>
        private static string Definition(string key, string siteUrl) => JsonConvert.SerializeObject(new MetadataDefinition
        {
            Key = key,
            Title = key,
            Source = new SourceDefinition { SourceType = SourceType.Url, Url = siteUrl + "/Lists/Source" }
        });

        /// <summary>A new site assigned to a new config; returns the site URL.</summary>
        private static string AssignedSite(out string key)
        {
            var site = NewSite();
            key = "cfg-" + Guid.NewGuid().ToString("N");
            using (var f = TestFarm.Db())
            {
                // The config must exist before a URL can be assigned to it.
                new AddMetadataConfigAction(Logger.Current, f.MetadataDb.Value, Auth, Definition(key, site)).Execute();
                // The assignment is given the Target list URL, yet the returned Url is the site
                // itself, compared ignoring case.
                var assigned = new AddUrlAssignmentAction(Logger.Current, f.MetadataDb.Value, Auth, key, JsonConvert.SerializeObject(new { url = site + "/Lists/Target" })).Execute();
                Assert.Equal(key, assigned.ConfigKey);
                Assert.Equal(site, assigned.Url, StringComparer.OrdinalIgnoreCase);
            }

            return site;
        }

        [Fact]
        public void MetadataConfigs_AreAddedListedAndUpdated()
        {
            var key = "cfg-" + Guid.NewGuid().ToString("N");
            using (var f = TestFarm.Db())
            {
                var added = new AddMetadataConfigAction(Logger.Current, f.MetadataDb.Value, Auth, Definition(key, TestFarm.SiteUrl)).Execute();
                // The update is addressed by key and carries only a new title. Only the title is
                // checked afterwards.
                var updated = new UpdateMetadataConfigAction(Logger.Current, f.MetadataDb.Value, Auth, key,
                    JsonConvert.SerializeObject(new MetadataDefinition { Key = key, Title = "Renamed" })).Execute();
                var all = new GetMetadataConfigsAction(Logger.Current, f.MetadataDb.Value, Auth).Execute();

                Assert.Equal(SourceType.Url, added.Source.SourceType);
                Assert.Equal("Renamed", updated.Title);
                Assert.Equal("Renamed", all.Single(d => d.Key == key).Title);
                // Adding a key that already exists must fail.
                Assert.ThrowsAny<Exception>(() => new AddMetadataConfigAction(Logger.Current, f.MetadataDb.Value, Auth, Definition(key, TestFarm.SiteUrl)).Execute());
            }
        }

        [Fact]
        public void UrlAssignment_RegistersTheSiteItsResourceWebHookAndFirstJob()
        {
            var site = AssignedSite(out var key);
            using (var f = TestFarm.Db())
            {
                var db = f.MetadataDb.Value;
                // Assigning a URL also records the site, a resource with a web hook subscription,
                // and one queued job not yet completed.
                Assert.Contains(site, new GetUrlAssignmentsAction(Logger.Current, db, Auth, key).Execute(), StringComparer.OrdinalIgnoreCase);
                Assert.Contains(new GetSitesAction(Logger.Current, db, Auth).Execute(), s => JsonConvert.SerializeObject(s).Contains(key));
                Assert.Equal(key, new GetMetadataConfigForSiteAction(Logger.Current, db, Auth, site + "/Lists/Source").Execute().Key);
                var resource = new GetResourcesAction(Logger.Current, db, Auth, site).Execute().Single();
                Assert.False(string.IsNullOrEmpty(resource.WebHookSubscriptionId));
                var job = new GetJobsAction(Logger.Current, db, Auth, site).Execute().Single();
                Assert.Null(job.CompletedDate);

                // The stored job is tied to its MetadataTimerJob through JobId, so just that timer
                // job is run.
                var queued = TestFarm.WebApp.JobDefinitions.OfType<MetadataTimerJob>().Single(j => j.JobId == job.Id);
                TestFarm.RunJobs(TimeSpan.FromMinutes(1), queued.Id);
            }

            // A second context reads the job after the timer run.
            using (var f = TestFarm.Db())
            {
                var job = new GetJobsAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute().Single();
                Assert.NotNull(job.CompletedDate);
                Assert.NotNull(new GetJobResultAction(Logger.Current, f.MetadataDb.Value, Auth, job.Id).Execute());
            }
        }

        [Fact]
        public void WebHookSubscription_IsRenewedAndRemoved()
        {
            var site = AssignedSite(out _);
            using (var f = TestFarm.Db())
            {
                var db = f.MetadataDb.Value;
                var before = new GetResourcesAction(Logger.Current, db, Auth, site).Execute().Single();
                // Renewing must come first, because deleting clears the subscription id. Renewing
                // yields a new, non-empty id.
                var renewed = new UpdateWebHookSubscriptionAction(Logger.Current, db, Auth, before.Url).Execute();
                var removed = new DeleteWebHookSubscriptionAction(Logger.Current, db, Auth, before.Url).Execute();

                Assert.False(string.IsNullOrEmpty(renewed.WebHookSubscriptionId));
                Assert.NotEqual(before.WebHookSubscriptionId, renewed.WebHookSubscriptionId);
                Assert.True(string.IsNullOrEmpty(removed.WebHookSubscriptionId));
            }
        }

        [Fact]
        public void DeleteUrlAssignment_RemovesTheSiteFromItsConfig()
        {
            var site = AssignedSite(out var key);
            using (var f = TestFarm.Db())
            {
                // Deletion is given the site URL, not the list URL that was used when assigning.
                new DeleteUrlAssignmentAction(Logger.Current, f.MetadataDb.Value, Auth, key, JsonConvert.SerializeObject(new { url = site })).Execute();

                Assert.Empty(new GetUrlAssignmentsAction(Logger.Current, f.MetadataDb.Value, Auth, key).Execute());
            }
        }

        [Fact]
        public void RunMetadataJobNow_WaitsForTheTimerJobsResult()
        {
            var site = AssignedSite(out _);
            using (var runner = new CancellationTokenSource())
            using (var f = TestFarm.Db())
            {
                // Execute waits for the timer job's result, so this loop plays the timer service.
                // Every 200 ms it runs jobs due within the next minute until cancelled.
                var timer = Task.Run(() =>
                {
                    while (!runner.IsCancellationRequested)
                    {
                        SPTimerService.RunDueJobs(DateTime.Now.AddMinutes(1));
                        Thread.Sleep(200);
                    }
                });
                var result = new RunMetadataJobNowAction(Logger.Current, f.MetadataDb.Value, Auth, true, site, "optimized").Execute();
                // The loop is stopped and awaited so it does not keep running jobs after the test.
                runner.Cancel();
                timer.Wait();

                Assert.NotNull(result);
            }
        }

        [Fact]
        public void WebHookCallback_IsLicensed_AnswersTheHandshakeAndTurnsNotificationsIntoJobsTheTimerRuns()
        {
            var site = AssignedSite(out _);
            var app = TestFarm.App;
            // An identity with an empty name is unauthenticated. Ping refuses such a caller with
            // SecurityException, but the callback goes on to the licence check and fails there.
            Thread.CurrentPrincipal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(""), null);
            Assert.Throws<InvalidLicenseException>(() => ((IApiService)app).MetadataWebHookCallback("token-1", null));

            using (var f = TestFarm.Db())
            {
                var resource = f.MetadataDb.Value.Resources.Query.Single(r => r.UrlAssignment.ContainerUrl == site);
                // The notification is built from the stored resource (subscription id, resource
                // URL as client state, resource id), so the callback can match it to this site.
                var body = JsonConvert.SerializeObject(new
                {
                    value = new[] { new { subscriptionId = resource.WebHookSubscriptionId, clientState = resource.ResourceUrl, resource = resource.ResourceId, tenantId = TestFarm.TenantId, siteUrl = site } }
                });
                // The assignment already queued a job; recording its id lets the notification's
                // new job be picked out below.
                var jobsBefore = new GetJobsAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute().Select(j => j.Id).ToList();

                // Handshake: a validation token without a body is echoed back, while a body
                // without a token is answered with "".
                Assert.Equal("token-1", new MetadataWebHookCallbackAction(Logger.Current, f.MetadataDb.Value.ConnectionString, Auth, "token-1", null).Execute());
                Assert.Equal("", new MetadataWebHookCallbackAction(Logger.Current, f.MetadataDb.Value.ConnectionString, Auth, null, body).Execute());
                var job = new GetJobsAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute().Single(j => !jobsBefore.Contains(j.Id));
                TestFarm.RunJobs(TimeSpan.FromMinutes(1), TestFarm.WebApp.JobDefinitions.OfType<MetadataTimerJob>().Single(j => j.JobId == job.Id).Id);
            }

            using (var f = TestFarm.Db())
                Assert.All(new GetJobsAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute(), j => Assert.NotNull(j.CompletedDate));
        }

        [Fact]
        public void RefusedUrlAssignment_LeavesTheExistingAssignmentItsWebHookAndTheRefusal()
        {
            var site = AssignedSite(out var first);
            var second = "cfg-" + Guid.NewGuid().ToString("N");
            using (var f = TestFarm.Db())
            {
                var db = f.MetadataDb.Value;
                // A second config may use the same site as its source. Only assigning the site to
                // it is refused.
                new AddMetadataConfigAction(Logger.Current, db, Auth, Definition(second, site)).Execute();
                var subscription = new GetResourcesAction(Logger.Current, db, Auth, site).Execute().Single().WebHookSubscriptionId;

                // The messages are read from GetBaseException, since the action's exception may
                // wrap them.
                var refused = Assert.ThrowsAny<Exception>(() => new AddUrlAssignmentAction(Logger.Current, db, Auth, second, JsonConvert.SerializeObject(new { url = site })).Execute());
                var invalid = Assert.ThrowsAny<Exception>(() => new AddUrlAssignmentAction(Logger.Current, db, Auth, second, JsonConvert.SerializeObject(new { url = "notaurl" })).Execute());

                Assert.Contains("already assigned to '" + first + "'", refused.GetBaseException().Message);
                Assert.Contains("'notaurl' is an invalid URL", invalid.GetBaseException().Message);
                // The refusal must leave the first assignment and its web hook subscription as
                // they were.
                Assert.Contains(site, new GetUrlAssignmentsAction(Logger.Current, db, Auth, first).Execute(), StringComparer.OrdinalIgnoreCase);
                Assert.Equal(subscription, new GetResourcesAction(Logger.Current, db, Auth, site).Execute().Single().WebHookSubscriptionId);
            }
        }

        [Fact]
        public void JobResult_IsNullForAnUnknownAndAnUnfinishedJob()
        {
            var site = AssignedSite(out _);
            using (var f = TestFarm.Db())
            {
                var queued = new GetJobsAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute().Single();

                // The result is null both for a job that is only queued and for an id that does
                // not exist (int.MaxValue).
                Assert.Null(new GetJobResultAction(Logger.Current, f.MetadataDb.Value, Auth, queued.Id).Execute());
                Assert.Null(new GetJobResultAction(Logger.Current, f.MetadataDb.Value, Auth, int.MaxValue).Execute());
            }
        }

        [Fact]
        public void MaintenanceFeature_InstallsTheJobWhoseRunRenewsExpiringWebHooksAndIsListedWithItsLog()
        {
            var site = AssignedSite(out _);
            using (var f = TestFarm.Db())
            {
                var resource = f.MetadataDb.Value.Resources.Query.Single(r => r.UrlAssignment.ContainerUrl == site);
                // Setting the expiry two days out makes the hook expiring. After the maintenance
                // run it must lie more than ten days ahead.
                resource.WebHookExpirationDate = DateTime.UtcNow.AddDays(2);
                f.MetadataDb.Value.SaveChanges();
            }

            var featureId = Guid.NewGuid();
            TestFarm.WebApp.Features.Add(new Microsoft.SharePoint.SPFeatureDefinition(featureId, "Metadata maintenance",
                typeof(Features.BrareRen.MatchPoint.SharePoint.Metadata.MaintenanceJob.MetadataMaintenanceJobEventReceiver)));
            // A one-day horizon is needed to make the maintenance job due.
            TestFarm.RunJobs(TimeSpan.FromDays(1), TestFarm.WebApp.JobDefinitions.OfType<MetadataMaintenanceJobDefinition>().Single().Id);
            TestFarm.WebApp.Features.Remove(featureId);

            Assert.Empty(TestFarm.WebApp.JobDefinitions.OfType<MetadataMaintenanceJobDefinition>());
            using (var f = TestFarm.Db())
            {
                var run = new GetMaintenanceJobsAction(Logger.Current, f.MetadataDb.Value, Auth).Execute().First();
                Assert.True(run.ProcessedSuccessfully >= 1);
                Assert.True(new GetResourcesAction(Logger.Current, f.MetadataDb.Value, Auth, site).Execute().Single().WebHookExpirationDate > DateTime.UtcNow.AddDays(10));
                Assert.NotNull(new GetMaintenanceJobResultAction(Logger.Current, f.MetadataDb.Value, Auth, run.Id).Execute());
            }
        }

        [Fact]
        public void MetadataRoles_AreTheCallersRoles()
        {
            var admin = TestFarm.Principal(TestFarm.Admin);

            // Roles come from the caller: the administrator gets MetadataAdmin, and the plain user
            // gets none.
            Assert.Contains("MetadataAdmin", new GetMetadataRolesAction(Logger.Current, TestFarm.Roles(admin)).Execute());
            Assert.Empty(new GetMetadataRolesAction(Logger.Current, TestFarm.Roles(TestFarm.Principal(TestFarm.User))).Execute());

            // an administrator named by a group SID, and a caller without group claims
            var member = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "0#.w|contoso\\carol"), new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", "S-1-5-21-1004") }, "Windows");
            // A caller is an administrator when one of its group SID claims is in groupAdmins. A
            // caller without group claims has no roles.
            var outsider = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "0#.w|contoso\\dave") }, "Windows");
            var groupAdmins = new List<string> { "S-1-5-21-1004" };
            Assert.Contains("MetadataAdmin", new GetMetadataRolesAction(Logger.Current, new OnPremRoleService(new ClaimsPrincipal(member), groupAdmins, new OnPremSecurityGroupHandler(member))).Execute());
            Assert.Empty(new GetMetadataRolesAction(Logger.Current, new OnPremRoleService(new ClaimsPrincipal(outsider), groupAdmins, new OnPremSecurityGroupHandler(outsider))).Execute());
        }
    }
}
