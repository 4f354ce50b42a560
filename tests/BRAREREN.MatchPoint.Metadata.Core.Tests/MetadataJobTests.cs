/*
 * Runs each metadata job through the core classes that the service actions call. These are config
 * storage, URL assignment with its webhook subscriptions, full and incremental runs with dry-run,
 * webhook callback dispatch and maintenance renewal. MetadataTestBase supplies an in-memory
 * SharePoint site with Docs and a Site Metadata list, the Db and Sp handles, an Activator, and
 * Hooks, which records webhook requests. It also provides the AddConfig, Assign, RunNow, Value and
 * SetValue helpers. With the "hr" config, Assign registers the site and runs a first job that
 * writes Dept = HR into Docs.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

namespace BRAREREN.MatchPoint.Metadata.Core.Tests
{
    /// <summary>One test per metadata job, through the core classes the service actions call.</summary>
    public class MetadataJobTests : MetadataTestBase
    {
        [Fact]
        public async Task Configs_AreAddedListedUpdatedAndFoundForTheirSite()
        {
            var service = new MetadataConfigService(Db, Sp);
            await AddConfig(Config);
            // A config that has been added but not assigned to any URL resolves to nothing for the
            // site.
            Assert.Null(await service.GetConfigForSite(Site));

            // Updating under the old key "hr" with a definition keyed "hr2" renames the config, so
            // the assignment that follows uses "hr2".
            await service.UpdateConfig("hr", JsonConvert.DeserializeObject<MetadataDefinition>("{Key:'hr2', Title:'HR sites'}"));
            await Activator.AddUrlAssignment(Site + "/Docs", "hr2");

            Assert.Equal("HR sites", (await service.GetConfigs()).Single().ToDefinition().Title);
            // A file URL below the assigned Docs URL resolves to that assignment's config.
            Assert.Equal("hr2", (await service.GetConfigForSite(Site + "/Docs/a.txt")).Key);
        }

        [Fact]
        public async Task UrlAssignment_RegistersResourcesRunsTheFirstJobAndIsDeletedOnlyByItsKey()
        {
            await AddConfig(Config);

            // The value is already HR immediately afterwards, showing that assigning runs the
            // first job.
            var result = await Assign("hr");

            Assert.Equal(Site, result.Url);
            Assert.Equal("HR", Value("Docs/a.txt", "Dept"));
            Assert.Equal(new[] { Site }, await Activator.GetUrlAssignments("hr"));
            Assert.Equal("hr", (await MetadataApiActions.GetApiSites(Db)).Single().ConfigKey);
            var resources = await MetadataApiActions.GetApiResources(Sp, Db, Site);
            // Two resources are registered, with lower-cased URLs: the site metadata list as
            // Source and Docs as Target, each with a subscription.
            Assert.Equal(new[] { Site + "/lists/site metadata", Site + "/docs" }, resources.Select(r => r.Url));
            Assert.Equal("Source,Target", string.Join(",", resources.Select(r => r.ResourceType)));
            Assert.All(resources, r => Assert.NotNull(r.WebHookSubscriptionId));

            // Deleting under a key that does not own the assignment leaves it in place and sends
            // no DELETE request.
            await Activator.DeleteUrlAssignment("other", Site);
            Assert.Equal(new[] { Site }, await Activator.GetUrlAssignments("hr"));
            Assert.DoesNotContain(Hooks.Calls, c => c.StartsWith("DELETE"));

            await Activator.DeleteUrlAssignment("hr", Site);

            Assert.Empty(await Activator.GetUrlAssignments("hr"));
            Assert.Empty(await MetadataApiActions.GetApiSites(Db));
            // Deleting under the owning key removes the site and sends one DELETE for each of the
            // two subscriptions.
            Assert.Equal(2, Hooks.Calls.Count(c => c.StartsWith("DELETE")));
        }

        [Fact]
        public async Task WebHookSubscription_IsDeletedAndRenewed()
        {
            await AddConfig(Config);
            await Activator.AddUrlAssignment(Site, "hr");
            // AsNoTracking reads the stored id rather than an entity cached in Db.
            var first = Db.Resources.Query.AsNoTracking().Single(r => r.ResourceType == ResourceType.Target).WebHookSubscriptionId;

            var removed = ApiResource.FromResource(await Activator.UnsubscribeWebHook(Site + "/Docs"));
            var renewed = ApiResource.FromResource(await Activator.SubscribeWebHook(Site + "/Docs"));

            Assert.Null(removed.WebHookSubscriptionId);
            Assert.NotNull(renewed.WebHookSubscriptionId);
            Assert.NotEqual(first, renewed.WebHookSubscriptionId);
            // The DELETE carries the Docs list id and the old subscription id. The final request
            // to /subscriptions is the new subscription.
            Assert.Contains($"DELETE {Site}/_api/web/lists('{Db.Resources.Query.First(r => r.ResourceType == ResourceType.Target).ResourceId}')/subscriptions('{first}')", Hooks.Calls);
            Assert.EndsWith("/subscriptions", Hooks.Calls.Last());
        }

        [Fact]
        public async Task FullJob_DryRunWritesNothing_RealRunWritesTheTargets()
        {
            await AddConfig(Config);
            await Activator.AddUrlAssignment(Site, "hr");

            // The dry run reports the source value it would write but leaves Docs untouched.
            var dry = await RunNow(Site, true, JobMode.Full);
            Assert.False(dry.HasException, dry.Message);
            Assert.Equal(new[] { "Dept (String): HR" }, dry.SourceValues);
            Assert.Null(Value("Docs/a.txt", "Dept"));

            var real = await RunNow(Site, false, JobMode.Full);
            Assert.False(real.HasException, real.Message);
            // The real run writes the file, the folder and the file inside the folder alike.
            Assert.Equal(new object[] { "HR", "HR", "HR" }, new[] { "Docs/a.txt", "Docs/F1", "Docs/F1/b.txt" }.Select(p => Value(p, "Dept")));
            Assert.Equal("Dept", real.Log.Children.Single().EnsuredFields);

            var jobs = await MetadataApiActions.GetApiJobs(Db, Sp, Site);
            // Jobs are listed newest first, and the dry run keeps its flag in the stored runner
            // result.
            Assert.Equal(new[] { real.Id, dry.Id }, jobs.Select(j => j.Id));
            Assert.True((await MetadataApiActions.GetRunnerResult(Db, dry.Id)).IsDryRun);
        }

        [Fact]
        public async Task IncrementalJob_DryRunWritesNothing_RealRunWritesOnlyChangedItems()
        {
            await AddConfig(Config);
            await Assign("hr");
            // After the first job, the source value changes to IT and a new file c.txt appears.
            SetValue("Lists/Site Metadata/1_.000", "Dept", "IT");
            InMemorySharePoint.AddItem(Site, "Docs", null, "c.txt");

            var dry = await RunNow(Site + "/Docs", true, JobMode.Incremental);
            Assert.Null(Value("Docs/c.txt", "Dept"));

            var real = await RunNow(Site + "/Docs", false, JobMode.Incremental);
            Assert.False(real.HasException, real.Message);
            // The dry and real runs report the same message.
            Assert.Equal(dry.Message, real.Message);
            Assert.Equal("IT", Value("Docs/c.txt", "Dept"));
            // The incremental run writes only the new c.txt. The unchanged a.txt keeps HR.
            Assert.Equal("HR", Value("Docs/a.txt", "Dept"));
        }

        [Fact]
        public async Task WebHookCallback_AnswersTheHandshake_ThenNotificationsBecomeJobs()
        {
            await AddConfig(Config);
            await Assign("hr");
            SetValue("Lists/Site Metadata/1_.000", "Dept", "IT");
            InMemorySharePoint.AddItem(Site, "Docs", null, "c.txt");
            var resources = Db.Resources.Query.AsNoTracking().ToArray();

            // The callback path uses a context that is not tenant scoped, and the dispatcher gets
            // Sp from its factory.
            using (var unscoped = new MetadataDbContext(Conn))
            {
                var dispatcher = new JobDispatcher(unscoped, _ => Sp, new WebHookProcessor(unscoped));
                // A request with a validation token gets the token echoed back as the handshake.
                Assert.Equal("token", await MetadataApiActions.HandleWebHookCallback(dispatcher, Executor, "token", null));

                // One notification is built per resource, with ClientState set to its unique id so
                // it can be matched.
                var body = JsonConvert.SerializeObject(new ResponseModel<NotificationModel>
                {
                    Value = resources.Select(r => new NotificationModel { ClientState = r.ResourceUniqueId, Resource = r.ResourceId, TenantId = TenantId }).ToList()
                });
                // A notification body gets an empty response.
                Assert.Equal("", await MetadataApiActions.HandleWebHookCallback(dispatcher, Executor, null, body));
            }

            var jobs = (await MetadataApiActions.GetApiJobs(Db, Sp, null)).Take(2).ToArray();
            // The Docs notification became an incremental job on Docs, and the source-list
            // notification became a full job on the site. That full job then carried IT into a.txt
            // too.
            Assert.Equal("Incremental,Full", string.Join(",", jobs.Select(j => j.JobMode)));
            Assert.Equal(new[] { Site + "/docs", Site }, jobs.Select(j => j.TargetUrl));
            Assert.All(jobs, j => Assert.False(j.HasException));
            Assert.Equal(new object[] { "IT", "IT" }, new[] { "Docs/a.txt", "Docs/c.txt" }.Select(p => Value(p, "Dept")));
            // Every trigger the notifications created has been marked processed.
            Assert.Empty(Db.ResourceTriggers.Query.AsNoTracking().Where(t => t.ProcessedOn == null));
        }

        [Fact]
        public async Task MaintenanceRunner_RenewsExpiringSubscriptions()
        {
            await AddConfig(Config);
            await Activator.AddUrlAssignment(Site, "hr");
            var docs = Db.Resources.Query.Single(r => r.ResourceType == ResourceType.Target);
            var first = docs.WebHookSubscriptionId;
            // An expiry two days out puts Docs inside the runner's renewal window.
            docs.WebHookExpirationDate = DateTime.UtcNow.AddDays(2);
            Db.SaveChanges();

            using (var ctx = new MetadataDbContext(Conn))
            {
                // The factory builds a tenant-scoped activator for each tenant id the runner
                // meets.
                var runner = new MetadataMaintenanceJobRunner(NullLogger.Instance, ctx,
                    new ActivatorFactory(t => CreateActivator(new TenantScopedMetadataDb(ctx, new TenantInfo { TenantId = t }))));
                Assert.Equal(1, (await runner.Run()).Single().ItemsProcessed);
            }

            var job = (await MetadataApiActions.GetMaintenanceApiJobs(Db)).Single();
            Assert.Equal((1, 0), (job.ProcessedSuccessfully, job.ProcessedWithErrors));
            // The stored maintenance job counts one success and no errors, and it lists Docs as
            // updated with a new subscription id.
            Assert.Equal(new[] { Site + "/docs" }, (await MetadataApiActions.GetMaintenanceApiJobLog(Db, job.Id)).UpdatedResources);
            Assert.NotEqual(first, Db.Resources.Query.AsNoTracking().Single(r => r.Id == docs.Id).WebHookSubscriptionId);
        }
    }
}
