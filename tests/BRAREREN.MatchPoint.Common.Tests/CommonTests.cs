/*
 * Unit tests of the common library's helpers: each test arranges its inputs, calls one unit and
 * checks either the result or what its test doubles recorded. RecordingStrategy takes the place of
 * the web hook transport and RecordingLogger the place of logging; both are public and
 * SharePointTests uses them too. The tenant-wrapper test is the only one that uses a database: it
 * creates one with TestDatabase.Create and reads it through TestDb, an EF6 context whose
 * tenant-scoped table is MetadataConfig. The private classes close generic parameters or make a
 * chosen path fail.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Common.Serializers;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Tests;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRAREREN.MatchPoint.Common.Tests
{
    public class CommonTests
    {
        [Fact]
        public void UrlUtil_NormalizesCombinesAndSplitsUrls()
        {
            // Normalize is expected to lowercase, to decode %20 into a space and to drop the
            // trailing slash. GetServerRelativeUrl keeps the case, while GetListNameFromUrl gives
            // the last segment in lowercase.
            Assert.Equal("https://host/sites/a b/lists/docs", UrlUtil.Normalize("https://Host/Sites/A%20B/Lists/Docs/"));
            // A trailing slash on the base and a leading backslash on the part must give a single
            // slash between them.
            Assert.Equal("https://host/sites/a/b", UrlUtil.Combine("https://host/sites/a/", "\\b"));
            Assert.Equal("/sites/a/Lists/Docs", UrlUtil.GetServerRelativeUrl("https://host/sites/a/Lists/Docs"));
            Assert.Equal("docs", UrlUtil.GetListNameFromUrl("https://host/sites/a/Lists/Docs/"));
        }

        [Fact]
        public void GuidUtil_ShortStringIsUrlSafeAndRoundTrips()
        {
            var guid = new Guid("fbfffbff-ffff-ffff-ffff-ffffffffffff");

            var shortString = GuidUtil.ToShortString(guid);

            // A GUID is 16 bytes, which Base64 writes as 24 characters ending in two padding
            // signs. A length of 22 means the padding is dropped, and the next two asserts expect
            // the URL-unsafe Base64 characters to be replaced.
            Assert.Equal(22, shortString.Length);
            Assert.DoesNotContain('/', shortString);
            Assert.DoesNotContain('+', shortString);
            Assert.Equal(guid, GuidUtil.FromShortString(shortString));
        }

        [Fact]
        public void ExceptionUtil_MapsApiErrorsToStatusCodes()
        {
            Assert.Equal(HttpStatusCode.Conflict, ExceptionUtil.GetStatusCode(new OutdatedTokenException("t")));
            Assert.Equal(HttpStatusCode.NotFound, ExceptionUtil.GetStatusCode(new ConfigNotFoundException("k")));
            // GetStatusCode also takes a type's full name instead of an instance, and the license
            // exception found by that name gives 403.
            Assert.Equal(HttpStatusCode.Forbidden, ExceptionUtil.GetStatusCode(typeof(InvalidLicenseException).FullName));
            // An exception with no mapping is expected to give 500.
            Assert.Equal(HttpStatusCode.InternalServerError, ExceptionUtil.GetStatusCode(new UnauthorizedAccessException()));
        }

        [Fact]
        public async Task Job_RunsEveryActionAndLogsFailures()
        {
            var logger = new RecordingLogger();
            var ran = new List<string>();

            // The first action throws inside Execute before any task is returned, so Job.Run must
            // catch synchronous throws and still start the next action.
            await Job.Run(logger, new IAction[]
            {
                new TestAction(() => throw new InvalidOperationException("boom")),
                new TestAction(() => ran.Add("second"))
            });

            Assert.Equal(new[] { "second" }, ran);
            // Exactly one error entry is logged, and it carries the thrown exception itself.
            Assert.Equal("boom", logger.Errors.Single().Exception.Message);
        }

        [Fact]
        public void ApiAction_RefusesUsersWithoutPermissionAndLogsUnderTheActionsEventId()
        {
            var logger = new RecordingLogger();

            // A global admin passes even without permissions and gets ExecuteInternal's result.
            Assert.Equal("done", new GetWorkspaceRolesAction(logger, admin: true, permitted: false).Execute());
            Assert.Throws<UnauthorizedAccessException>(() => new GetWorkspaceRolesAction(logger, admin: false, permitted: false).Execute());
            // The refusal is logged once, under event id 17, and Single also shows that the
            // admin's successful call logged no error.
            Assert.Equal(17, logger.Errors.Single().EventId.Id);
        }

        [Fact]
        public void Serializer_CamelCasesPropertiesButKeepsDictionaryKeys()
        {
            var json = JObject.Parse(Serializer.SerializeObject(new
            {
                FieldType = FieldType.MultiPerson,
                Label = new Dictionary<string, string> { { "GroupId", "x" } }
            }));

            // The enum is written by its name and the anonymous type's properties are camel-cased
            // (fieldType, label), but the dictionary key GroupId keeps its case.
            Assert.Equal("MultiPerson", (string)json["fieldType"]);
            Assert.Equal("x", (string)json["label"]["GroupId"]);
        }

        [Fact]
        public async Task WebHookSubscriber_AddsAndDeletesListSubscriptionsThroughTheStrategy()
        {
            var strategy = new RecordingStrategy();
            var subscriber = new WebHookSubscriber(strategy, new CallbackProvider());

            // The web URL ends in a slash here, and that slash must not be doubled in the request
            // URL checked below.
            var subscription = await subscriber.Subscribe("https://host/sites/a/", "list-id", "state-1");
            await subscriber.Unsubscribe("https://host/sites/a/", "list-id", subscription.Id);

            // Calls[0] is the subscribe request; its body is deserialized to check what was sent.
            var (url, body, isDelete) = strategy.Calls[0];
            var sent = JsonConvert.DeserializeObject<SubscriptionModel>(body);
            Assert.Equal("https://host/sites/a/_api/web/lists('list-id')/subscriptions", url);
            Assert.False(isDelete);
            Assert.Equal("https://host/sites/a/_api/web/lists('list-id')", sent.Resource);
            Assert.Equal("https://host/sites/a/_vti_bin/callback", sent.NotificationUrl);
            Assert.Equal("state-1", sent.ClientState);
            // The expiration is expected about three months from now, inside a one-minute window
            // that ends at a time read after Subscribe returned.
            Assert.InRange(sent.ExpirationDateTime, DateTime.UtcNow.AddMonths(3).AddMinutes(-1), DateTime.UtcNow.AddMonths(3));
            // RecordingStrategy answered with Id sub-1 because its list held one call when it
            // built the reply.
            Assert.Equal("sub-1", subscription.Id);
            // Unsubscribe sends a delete to the subscription's own URL with a null body.
            Assert.Equal(("https://host/sites/a/_api/web/lists('list-id')/subscriptions('sub-1')", (string)null, true), strategy.Calls[1]);
        }

        [Fact]
        public async Task MockWebHookSubscriber_AnswersWithANewSubscriptionId()
        {
            // The mock makes no call: it answers with a fresh GUID as the id, echoes the client
            // state and leaves NotificationUrl null.
            var subscription = await new MockWebHookSubscriber().Subscribe("https://host/sites/a", "list-id", "state-1");

            Assert.True(Guid.TryParse(subscription.Id, out _));
            Assert.Equal("state-1", subscription.ClientState);
            Assert.Null(subscription.NotificationUrl);
        }

        [Fact]
        public void TenantScopedEntityWrapper_UpdateKeepsTheRowInItsTenant()
        {
            // The connection string is used by two TestDb contexts in turn, so the second one
            // reads only what the first saved.
            var connectionString = TestDatabase.Create();
            int ownId, configId;
            using (var db = new TestDb(connectionString))
            {
                var own = Tenant.EnsureTenant(db, "own", null);
                var other = Tenant.EnsureTenant(db, "other", null);
                var configs = new TenantScopedEntityWrapper<MetadataConfig, TestDb>(db, db.MetadataConfigs, own, null);
                ownId = own.Id;
                // The Id comes from AddOrUpdate's result and is used for both updates below.
                configId = configs.AddOrUpdate(new MetadataConfig { Key = "k1", Value = "v1" }).Id;

                configs.AddOrUpdate(new MetadataConfig { Id = configId, Key = "k1", Value = "v2" });
                // Naming another tenant on the same Id must throw. xUnit's Assert.Throws needs the
                // exact type, so the wrapper must throw System.Exception itself and not a
                // subclass.
                Assert.Throws<Exception>(() => configs.AddOrUpdate(new MetadataConfig { Id = configId, TenantId = other.Id, Key = "k1", Value = "v3" }));
                // SaveChanges runs after the refused update, so the second context shows whether
                // that update left anything behind to be saved.
                db.SaveChanges();
            }

            using (var db = new TestDb(connectionString))
            {
                var stored = db.MetadataConfigs.Single(c => c.Id == configId);
                // The row stays in its own tenant, although the first add set no TenantId, and
                // holds v2: the first update took effect and the refused one did not.
                Assert.Equal((ownId, "v2"), (stored.TenantId, stored.Value));
            }
        }

        [Fact]
        public async Task ResourceMaintainer_RecordsAFailedRenewalWhenTheErrorCannotBeStored()
        {
            var logger = new RecordingLogger();
            var log = new TenantMaintenanceJobLog();
            // The subscriber fails every renewal and the database fails every access, so the
            // maintainer can only fall back to recording the failure in the job log.
            var maintainer = new ResourceMaintainer<MaintainedResource, MaintenanceError, MaintenanceJob, TenantMaintenanceJob>(
                logger, new FailingSubscriber(), new UnavailableMaintenanceDb(), log);

            await maintainer.ProcessResource(new MaintainedResource { ResourceUrl = "https://host/sites/a/docs" });

            Assert.Equal("https://host/sites/a/docs", log.FailedResources.Single().ResourceUrl);
            // The renewal error itself must still be logged, although storing it fails.
            Assert.Contains(logger.Errors, e => e.Exception.Message == "renewal failed");
        }

        /// <summary>
        /// Runs the given delegate inside Execute and then returns a completed task, so an
        /// exception leaves Execute directly instead of faulting a task.
        /// </summary>
        private class TestAction : IAction
        {
            private readonly Action action;

            public TestAction(Action action) => this.action = action;

            public Task Execute()
            {
                action();
                return Task.CompletedTask;
            }
        }

        // Named after a known action so that its event id resolves.
        private class GetWorkspaceRolesAction : BaseApiAction<string>
        {
            /// <summary>
            /// These feed IsGlobalAdmin and HasPermissions, so each case of the test picks one
            /// branch of the base class's permission check.
            /// </summary>
            private readonly bool admin;
            private readonly bool permitted;

            public GetWorkspaceRolesAction(ILogger logger, bool admin, bool permitted) : base(logger)
            {
                this.admin = admin;
                this.permitted = permitted;
            }

            public override LicenseFeature RequiredLicense => LicenseFeature.Basic;
            protected override string ExecuteInternal() => "done";
            protected override bool IsGlobalAdmin() => admin;
            protected override bool HasPermissions() => permitted;
        }

        private class CallbackProvider : IWebHookCallbackUrlProvider
        {
            public string GetWebHookCallbackUrl(string webUrl) => UrlUtil.Combine(webUrl, "_vti_bin/callback");
        }

        /// <summary>
        /// These empty subclasses only close the generic parameters of ResourceMaintainer; they add
        /// no members.
        /// </summary>
        private class MaintainedResource : BaseResource
        {
        }

        private class MaintenanceError : BaseResourceMaintenanceError<MaintainedResource>
        {
        }

        private class MaintenanceJob : BaseMaintenanceJob
        {
        }

        private class TenantMaintenanceJob : BaseTenantMaintenanceJob<MaintenanceJob>
        {
        }

        private class FailingSubscriber : ISubscribeWebHook<MaintainedResource>
        {
            /// <summary>
            /// The message renewal failed is what the maintainer test looks for among the logged
            /// errors.
            /// </summary>
            public Task<MaintainedResource> SubscribeWebHook(string resourceUrl) => throw new InvalidOperationException("renewal failed");
        }

        // The database is unavailable: storing a maintenance error throws.
        private class UnavailableMaintenanceDb : ITenantScopedMaintenanceJobsDb<MaintainedResource, MaintenanceError, MaintenanceJob, TenantMaintenanceJob>
        {
            /// <summary>
            /// Only Resources gives an answer, null. Reading MaintenanceErrors and opening the
            /// maintenance context throw as well.
            /// </summary>
            public ITenantScopedEntityWrapper<MaintainedResource> Resources => null;
            public IQueryable<MaintenanceError> MaintenanceErrors => throw new InvalidOperationException("database unavailable");
            public IMaintenanceJobsDbContext<MaintenanceJob, TenantMaintenanceJob> GetMaintenanceDbContext() => throw new InvalidOperationException("database unavailable");
            public void AddOrUpdateMaintenanceError(MaintenanceError resourceMaintenanceError) => throw new InvalidOperationException("database unavailable");
        }
    }

    /// <summary>
    /// Records every call as (request URL, body, isDelete) and drops the web URL argument.
    /// </summary>
    public class RecordingStrategy : IWebHookStrategy
    {
        public readonly List<(string Url, string Body, bool IsDelete)> Calls = new List<(string, string, bool)>();

        public Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            Calls.Add((requestUrl, body, isDelete));
            if (isDelete)
            {
                // Deletes get an empty answer.
                return Task.FromResult("");
            }

            var model = JsonConvert.DeserializeObject<SubscriptionModel>(body);
            // The id counts the calls made so far, this one included: a first call gives sub-1,
            // and a subscribe made after a subscribe and a delete gives sub-3.
            model.Id = "sub-" + Calls.Count;
            return Task.FromResult(JsonConvert.SerializeObject(model));
        }
    }

    public class RecordingLogger : ILogger
    {
        /// <summary>
        /// Only entries at error level are kept, each as its event id and exception; messages and
        /// entries at other levels are dropped.
        /// </summary>
        public readonly List<(EventId EventId, Exception Exception)> Errors = new List<(EventId, Exception)>();

        /// <summary>
        /// No scope object is returned, and IsEnabled reports every level as on.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel == LogLevel.Error)
            {
                Errors.Add((eventId, exception));
            }
        }
    }

    // An EF6 context over the tables of the test database, as the parts' contexts map them.
    public class TestDb : DbContext, ITenantScopedDbContext
    {
        /// <summary>
        /// The string goes to EF's DbContext constructor, which accepts either a connection name or
        /// a connection string.
        /// </summary>
        public TestDb(string connectionString) : base(connectionString)
        {
        }

        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<MetadataConfig> MetadataConfigs { get; set; }

        protected override void OnModelCreating(DbModelBuilder builder)
        {
            // Tenant.Features is stored in the column GovernanceFeatures; without this mapping EF
            // would look for a column named Features.
            builder.Entity<Tenant>().Property(t => t.Features).HasColumnName("GovernanceFeatures");
        }
    }

    /// <summary>
    /// A row of the tenant-scoped test table. TenantId is the foreign key that the wrapper fills in
    /// and guards, and Id is the key by EF's naming convention.
    /// </summary>
    public class MetadataConfig : ITenantScopedEntity
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
