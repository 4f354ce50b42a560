/*
 * Sets up a fresh world for each metadata test: the constructor resets the static in-memory
 * SharePoint, seeds one site, creates a new SQLite database with the farm tenant, and wires the
 * activator, job adder and executor over that one database and context factory. Parallel test runs
 * are turned off for the assembly because every instance resets the same static SharePoint state.
 * The assignment and run helpers go through MetadataApiActions, so a job queued by the Adder is
 * run straight away by InProcessExecutor. Value and SetValue open their own ClientContext to check
 * or change item fields outside the code under test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint;
using BRAREREN.MatchPoint.Tests;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAREREN.MatchPoint.Metadata.Core.Tests
{
    /// <summary>Opens contexts on the in-memory SharePoint, as the farm's AuthenticationConfig does.</summary>
    public class ContextFactory : IClientContextFactory
    {
        /// <summary>
        /// Returns a bare ClientContext for the URL; the cookie, token and credential members
        /// return null, so no authentication data reaches the in-memory SharePoint.
        /// </summary>
        public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false) => new ClientContext(webUrl);
        public string GetCookieHeader(string webUrl) => null;
        public string GetAccessToken(string resource, string scope = null) => null;
        public NetworkCredential GetCredentials() => null;
    }

    /// <summary>Records the list webhook REST calls; a subscription is answered with an id, as SharePoint does.</summary>
    public class RecordingStrategy : IWebHookStrategy
    {
        public readonly List<string> Calls = new List<string>();

        public Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            // Only the verb and request URL are kept, not the body, so tests compare strings such
            // as "POST " plus the subscription URL.
            Calls.Add((isDelete ? "DELETE " : "POST ") + requestUrl);
            // A delete answers with an empty string; a subscription is handed to
            // MockWebHookStrategy as a non-delete call, which supplies the id.
            return isDelete ? Task.FromResult("") : new MockWebHookStrategy().Call(webUrl, requestUrl, body, false);
        }
    }

    /// <summary>Runs a stored job in-process through MetadataJob.Run, as the one-time timer job does.</summary>
    public class InProcessExecutor : IJobExecutor
    {
        private readonly MetadataTestBase t;
        public InProcessExecutor(MetadataTestBase t) { this.t = t; }
        /// <summary>
        /// The Job carries only the id. The fixture's Db, Contexts and Subscriber are read when Run
        /// is called, so the job sees the test's database and its recorded hooks.
        /// </summary>
        public Task Run(int jobId) => MetadataJob.Run(t.Db, t.Contexts, t.Subscriber, NullLogger.Instance, new Job { Id = jobId }, true);
    }

    public class ActivatorFactory : IMetadataActivatorFactory
    {
        private readonly Func<string, IMetadataActivator> create;
        public ActivatorFactory(Func<string, IMetadataActivator> create) { this.create = create; }
        /// <summary>
        /// Each tenant id goes to the delegate, so a test decides which activator a tenant gets.
        /// </summary>
        public IMetadataActivator Create(string tenantId) => create(tenantId);
    }

    /// <summary>
    /// A fresh SQLite database with the farm tenant and a seeded site: "Site Metadata" (the workspace source,
    /// Dept = HR), the library Docs (a.txt with Region = North, folder F1 holding b.txt) and the list Tasks.
    /// </summary>
    public abstract class MetadataTestBase
    {
        public const string Site = "http://contoso.local/sites/hr";
        public const string TenantId = "farm";
        public const string Config = "{Key:'hr', Source:{SourceType:'Workspace', Fields:[{FieldName:'Dept'}]}, Targets:[{Url:'Docs'}]}";

        /// <summary>
        /// Each test-class instance gets its own database from TestDatabase.Create, so rows never
        /// carry over between tests.
        /// </summary>
        public readonly string Conn = TestDatabase.Create();
        public readonly ContextFactory Contexts = new ContextFactory();
        public readonly RecordingStrategy Hooks = new RecordingStrategy();
        public readonly WebHookSubscriber Subscriber;
        public readonly SharePointHelper Sp;
        public readonly TenantScopedMetadataDb Db;
        public readonly MetadataActivator Activator;
        public readonly JobAdder Adder;
        public readonly InProcessExecutor Executor;

        protected MetadataTestBase()
        {
            // Reset must come before any seeding; otherwise sites and items from the previous test
            // would remain.
            InMemorySharePoint.Reset();
            AddSite(Site);
            InMemorySharePoint.AddList(Site, "Site Metadata");
            InMemorySharePoint.AddField(Site, "Site Metadata", TextField("Dept"));
            InMemorySharePoint.AddItem(Site, "Site Metadata", new Dictionary<string, object> { ["Dept"] = "HR" });
            InMemorySharePoint.AddList(Site, "Tasks");
            InMemorySharePoint.AddItem(Site, "Tasks", new Dictionary<string, object> { ["Title"] = "t1" });

            // Subscriber sends through Hooks, so every subscription the activator makes appears in
            // Hooks.Calls.
            Subscriber = new WebHookSubscriber(Hooks, null);
            Sp = new SharePointHelper(Contexts);
            var ctx = new MetadataDbContext(Conn);
            // The tenant row is ensured on the same context before the tenant-scoped database is
            // built over it.
            Tenant.EnsureTenant(ctx, TenantId, null);
            Db = new TenantScopedMetadataDb(ctx, new TenantInfo { TenantId = TenantId });
            Activator = CreateActivator(Db);
            Adder = new JobAdder(Sp, Db);
            // The executor keeps this instance and reads Db, Contexts and Subscriber only when it
            // runs; by then all of them are assigned.
            Executor = new InProcessExecutor(this);
        }

        /// <summary>
        /// For "Dept" this gives Name and StaticName "Dept" with DisplayName "Dept label".
        /// </summary>
        protected static string TextField(string name) => $"<Field Type='Text' Name='{name}' StaticName='{name}' DisplayName='{name} label'/>";

        /// <summary>A site whose library Docs holds a.txt (Region = North) and the folder F1 with b.txt.</summary>
        protected static void AddSite(string url)
        {
            InMemorySharePoint.AddSite(url);
            // 101 is SharePoint's document library template, so Docs holds files and folders.
            InMemorySharePoint.AddList(url, "Docs", 101);
            InMemorySharePoint.AddField(url, "Docs", TextField("Region"));
            InMemorySharePoint.AddItem(url, "Docs", new Dictionary<string, object> { ["Region"] = "North" }, "a.txt");
            InMemorySharePoint.AddItem(url, "Docs", null, "F1", isFolder: true);
            // The last argument places b.txt inside F1, so its site-relative path is
            // "Docs/F1/b.txt".
            InMemorySharePoint.AddItem(url, "Docs", null, "b.txt", "F1");
        }

        public MetadataActivator CreateActivator(TenantScopedMetadataDb db) =>
            new MetadataActivator(db, new SharePointMetadataHolderFactory(Contexts, true), Sp, Subscriber, NullLogger.Instance);

        protected Task<MetadataConfig> AddConfig(string json) =>
            new MetadataConfigService(Db, Sp).AddConfig(JsonConvert.DeserializeObject<MetadataDefinition>(json));

        protected Task<AddUrlAssignmentResult> Assign(string key, string url = Site) =>
            MetadataApiActions.AddUrlAssignment(Activator, Adder, Executor, key, new AddUrlAssignment { Url = url });

        protected Task<RunnerResult> RunNow(string url, bool isDryRun, JobMode mode) =>
            MetadataApiActions.RunJobAndGetResult(Db, url, isDryRun, mode, Adder, Executor);

        /// <summary>A field value of the item at the site-relative path, read back from SharePoint (null when unset).</summary>
        protected static object Value(string path, string field, string site = Site)
        {
            using (var ctx = new ClientContext(site))
            {
                var item = ctx.Web.GetListItem(site + "/" + path);
                ctx.Load(item);
                ctx.ExecuteQuery();
                // A field that is missing from FieldValues gives null rather than an exception.
                return item.FieldValues.TryGetValue(field, out var value) ? value : null;
            }
        }

        protected static void SetValue(string path, string field, object value)
        {
            // Unlike Value, this always writes on Site.
            using (var ctx = new ClientContext(Site))
            {
                var item = ctx.Web.GetListItem(Site + "/" + path);
                item[field] = value;
                item.Update();
                ctx.ExecuteQuery();
            }
        }
    }
}
