/*
 * Calls the service application either through IApiService or by building its action classes
 * against the databases that TestFarm.Db opens. The tests cover tenant registration, licensing,
 * caller checks, versioned hub and user configuration, and provisioning jobs. Every test goes
 * through TestFarm.App, which also makes the admin the current principal. The tests run one at a
 * time in the Farm collection because they share one application and its tenant. The farm's Id is
 * used as the tenant ID, and no licence is installed, so licensed calls are expected to be
 * refused.
 */
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Provisioning.Core;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Hub;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Provisioning;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Tests
{
    [Collection("Farm")]
    public class ServiceApplicationTests
    {
        private static IApiService Service => TestFarm.App;

        [Fact]
        public void Ping_AnswersWithTheServiceFactsThroughExecuteAction()
        {
            // The answer is a JSON object with exactly one property, whose string value holds the
            // facts; Single fails if any other property appears.
            var data = (string)JObject.Parse(Service.Ping()).Properties().Single().Value;

            Assert.Contains("'" + TestFarm.App.Name + "'", data);
            Assert.Contains(TestFarm.TenantId, data);
        }

        [Fact]
        public void EnsureTenant_RegistersTheFarmTenantThatTheTenantScopedDatabasesFind()
        {
            var result = JObject.Parse(Service.EnsureTenant());

            // Property names are matched ignoring case. WasAlreadyRegistered is true because App
            // already ran EnsureTenant when it built the application.
            Assert.Equal(TestFarm.TenantId, (string)result.Properties().First(p => p.Name.Equals("TenantId", StringComparison.OrdinalIgnoreCase)).Value);
            Assert.True((bool)result.Properties().First(p => p.Name.Equals("WasAlreadyRegistered", StringComparison.OrdinalIgnoreCase)).Value);
            // The metadata database, opened for the farm's tenant, must find that same tenant.
            using (var db = TestFarm.Db())
                Assert.Equal(TestFarm.TenantId, db.MetadataDb.Value.Tenant.TenantId);
        }

        [Fact]
        public void RegisteredTenant_HasTheDefaultGovernanceFeatures_WhichRegisteringAgainKeeps()
        {
            var app = TestFarm.App;
            // A newly named list on every run, so enabling publishing never finds a list that an
            // earlier run already enabled.
            var list = InMemorySharePoint.AddList(TestFarm.SiteUrl, "Pages " + Guid.NewGuid().ToString("N"), 101, null, true, true);
            var subscriber = new WebHookSubscriber(new OnPremWebHookStrategy(app.AuthenticationConfig),
                new PublishingWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider()));
            using (var f = TestFarm.Db())
            {
                // Enabling publishing with the admin's roles must leave the tenant with exactly
                // the default governance features, while the subscription call is still refused
                // because there is no licence.
                var enabled = new EnablePublishingAction(Logger.Current, TestFarm.Roles(TestFarm.Principal(TestFarm.Admin)), app.AuthenticationConfig,
                    new SharePointHelper(app.AuthenticationConfig), f.GovernanceDb.Value, subscriber, TestFarm.SiteUrl, list.ToString()).Execute();

                Assert.True(enabled.IsEnabled);
                Assert.Equal((int)FeatureFlags.GovernanceDefaultFeatures, f.GovernanceDb.Value.Tenant.Features);
                Assert.Throws<LicenseNotFoundException>(() => Service.GetGovernanceSubscription());
            }

            using (var f = TestFarm.Db())
            {
                // a tenant without features stays so
                f.GovernanceDb.Value.Tenant.Features = 0;
                f.GovernanceDb.Value.SaveChanges();
                // EnsureTenant is called after zero features were saved, to show that registering
                // again does not restore the defaults.
                Service.EnsureTenant();
            }

            using (var f = TestFarm.Db())
            {
                Assert.Equal(0, f.GovernanceDb.Value.Tenant.Features);
                // Puts the default features back so later tests find the tenant as it was before.
                f.GovernanceDb.Value.Tenant.Features = (int)FeatureFlags.GovernanceDefaultFeatures;
                f.GovernanceDb.Value.SaveChanges();
            }
        }

        [Fact]
        public void LicensedOperation_IsRefusedThroughExecuteAction()
        {
            // A licensed read fails with the invalid-licence exception, whose message names the
            // requested feature.
            var ex = Assert.Throws<InvalidLicenseException>(() => Service.GetMetadataConfigs());

            Assert.Contains("Requested feature: MatchPoint", ex.Message);
        }

        [Fact]
        public void AnonymousCaller_IsRefusedBeforeTheAction()
        {
            var app = TestFarm.App;
            // A GenericIdentity with an empty name is unauthenticated; the next read of
            // TestFarm.App restores the admin for later tests.
            System.Threading.Thread.CurrentPrincipal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(""), null);

            Assert.Throws<System.Security.SecurityException>(() => ((IApiService)app).Ping());
        }

        [Fact]
        public void HubConfig_IsStoredVersionedAndReadWithItsTokens()
        {
            var admin = TestFarm.Principal(TestFarm.Admin);
            var roles = TestFarm.Roles(admin);
            using (var f = TestFarm.Db())
            {
                // A unique key, so versions left by earlier runs are not counted.
                var key = "hub-" + Guid.NewGuid().ToString("N");
                var first = new AddOrUpdateHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key, "1", "{\"a\":1}", null).Execute();
                // Each write after the first must pass the change token of the version it
                // replaces.
                var second = new AddOrUpdateHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key, "2", "{\"a\":2}", first.ChangeToken).Execute();
                var versions = new GetHubConfigVersionsAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key).Execute();
                var read = new GetHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key, null, null).Execute();
                // Passing the current change token asks only for changes since that version; there
                // are none, so the result is null.
                var unchanged = new GetHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key, read.ChangeToken, null).Execute();

                Assert.Equal(new[] { 1, 2 }, new[] { first.VersionNumber, second.VersionNumber });
                Assert.Equal(2, versions.Count());
                Assert.Equal(2, read.VersionNumber);
                Assert.Null(unchanged);
                // Writing again with the first token, which the second version has made outdated,
                // is refused.
                Assert.Throws<OutdatedTokenException>(() =>
                    new AddOrUpdateHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, admin, key, "3", "{\"a\":3}", first.ChangeToken).Execute());
            }
        }

        [Fact]
        public void HubConfig_IsWrittenAndListedByAdministratorsOnly()
        {
            var user = TestFarm.Principal(TestFarm.User);
            using (var f = TestFarm.Db())
            {
                // A plain user may neither write hub config nor list its versions; both attempts
                // throw UnauthorizedAccessException.
                Assert.Throws<UnauthorizedAccessException>(() =>
                    new AddOrUpdateHubConfigAction(Logger.Current, TestFarm.Roles(user), f.ConfigDb, TestFarm.TenantId, user, "hub-user", "1", "{}", null).Execute());
                Assert.Throws<UnauthorizedAccessException>(() =>
                    new GetHubConfigVersionsAction(Logger.Current, TestFarm.Roles(user), f.ConfigDb, TestFarm.TenantId, user, "default_hub").Execute());
            }
        }

        [Fact]
        public void UserConfig_IsStoredForTheCallerAndReadWithTheHub()
        {
            var user = TestFarm.Principal(TestFarm.User);
            var roles = TestFarm.Roles(user);
            using (var f = TestFarm.Db())
            {
                // User config is stored under the caller's own name, and reading the default hub
                // returns it alongside with the same change token.
                var stored = new AddOrUpdateUserConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, user, TestFarm.User, "1", "{\"theme\":\"dark\"}", null).Execute();
                var hub = new GetHubConfigAction(Logger.Current, roles, f.ConfigDb, TestFarm.TenantId, user, "default_hub", null, null).Execute();

                Assert.False(string.IsNullOrEmpty(stored.ChangeToken));
                Assert.Equal(stored.ChangeToken, hub.UserConfig.ChangeToken);
            }
        }

        [Fact]
        public void ProvisionSite_QueuesAJobThatProvisioningTimerJobRuns()
        {
            // A unique target URL, so the job lookup finds only this run's job.
            var target = TestFarm.SiteUrl + "/" + Guid.NewGuid().ToString("N");
            ProvisioningJob job;
            using (var f = TestFarm.Db())
            {
                job = new ProvisionSiteAction(Logger.Current, f.ProvisioningDb, TestFarm.App.AuthenticationConfig, TestFarm.Admin, target, TestFarm.SiteUrl, "Templates", "site.xml").Execute();
                // Queuing the same target again returns the existing job instead of adding a
                // second one.
                var again = new ProvisionSiteAction(Logger.Current, f.ProvisioningDb, TestFarm.App.AuthenticationConfig, TestFarm.Admin, target, TestFarm.SiteUrl, "Templates", "site.xml").Execute();
                Assert.Equal(job.Id, again.Id);
            }

            // The job's Id links the queued timer job definition to its database entry.
            var queued = TestFarm.WebApp.JobDefinitions.OfType<ProvisioningTimerJob>().Single(j => j.ScheduledJobId == job.Id);
            // Moving the clock one minute ahead makes the queued job due.
            Microsoft.SharePoint.Administration.SPTimerService.RunDueJobs(DateTime.Now.AddMinutes(1));

            // After it runs, the one-off job definition is removed.
            Assert.DoesNotContain(TestFarm.WebApp.JobDefinitions, j => j.Id == queued.Id);
            using (var f = TestFarm.Db())
            {
                var ran = ProvisioningJobManager.GetProvisioningJob(f.ProvisioningDb.Value, target);
                Assert.NotNull(ran.FinishedDate);
                // The job must have finished with a recorded result; here that result is an error
                // that names the 'Templates' library.
                Assert.Equal(ProvisioningJobStatus.Error, ran.Status);
                Assert.Contains("'Templates'", ran.ProvisioningInformation);
            }
        }
    }
}
