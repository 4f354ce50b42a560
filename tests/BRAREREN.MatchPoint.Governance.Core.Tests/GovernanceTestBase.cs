/*
 * Shared fixture for the governance tests. Each test rebuilds the process-wide in-memory
 * SharePoint with two users, one site and a versioned library holding a draft and a published
 * file, then creates a SQLite database holding the farm tenant. Minimal implementations cover the
 * client-context factory, callback URL provider, role service and webhook REST strategy; the
 * strategy records every call so tests can assert on subscription traffic. Helpers read and write
 * list items, store resources with a subscription id and expiry, build notifications matching a
 * stored resource, and poll for background work to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Tests;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

// The in-memory SharePoint is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAREREN.MatchPoint.Governance.Core.Tests
{
    // The wiring below repeats the few lines part 007 supplies (OnPremClientContextFactoryFactory,
    // OnPremWebHookCallbackBaseUrlProvider, the role service); 007 is not referenced here.
    public class TestContextFactory : IClientContextFactory, IClientContextFactoryFactory
    {
        /// <summary>
        /// Every context is a plain ClientContext for the URL; the auth helpers below all return
        /// null, so no cookie, token or credential is supplied.
        /// </summary>
        public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false) => new ClientContext(webUrl);
        public string GetCookieHeader(string webUrl) => null;
        public string GetAccessToken(string resource, string scope = null) => null;
        public NetworkCredential GetCredentials() => null;
        /// <summary>
        /// Every tenant id gets this same factory.
        /// </summary>
        IClientContextFactory IClientContextFactoryFactory.Create(string tenantId) => this;
    }

    public class CallbackBaseUrl : IWebHookCallbackUrlProvider
    {
        /// <summary>
        /// Callback URLs are the web URL plus the service endpoint path; the publishing provider
        /// adds its own route, which PublishingTests checks for.
        /// </summary>
        public string GetWebHookCallbackUrl(string webUrl) => UrlUtil.Combine(webUrl, "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/");
    }

    /// <summary>Records the subscription REST calls and answers a POST as SharePoint does, with the subscription and its id.</summary>
    public class RecordingWebHookStrategy : IWebHookStrategy
    {
        /// <summary>
        /// Each entry is the verb, request URL and body joined by spaces; a DELETE with an empty
        /// body ends in a trailing space.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            // The lock keeps the list consistent if calls arrive from more than one thread.
            lock (Calls) Calls.Add((isDelete ? "DELETE " : "POST ") + requestUrl + " " + body);
            if (isDelete) return Task.FromResult("");
            var subscription = JsonConvert.DeserializeObject<SubscriptionModel>(body);
            // Ids count all calls recorded so far, deletes included: a first POST gets sub-1, and
            // a POST after one DELETE gets sub-2, which the renewal test relies on.
            subscription.Id = "sub-" + Calls.Count;
            return Task.FromResult(JsonConvert.SerializeObject(subscription));
        }
    }

    public class GovernanceAdmin : IRoleService
    {
        /// <summary>
        /// Answers yes only for GovernanceAdmin.
        /// </summary>
        public bool IsUserInRole(string roleName) => roleName == KnownRoles.GovernanceAdmin;
        public HashSet<string> GetRoles() => new HashSet<string> { KnownRoles.GovernanceAdmin };
    }

    /// <summary>Per test: a fresh SQLite database with the farm's tenant, and a site with a versioned library
    /// holding a draft (0.1) and a published (1.0) file.</summary>
    public abstract class GovernanceTestBase : IDisposable
    {
        protected const string WebUrl = "http://sp.test/sites/gov";
        protected const string ListUrl = "http://sp.test/sites/gov/docs";
        /// <summary>
        /// Static, so all tests share one farm id; each per-test database still receives its own
        /// tenant row for it.
        /// </summary>
        protected static readonly Guid FarmId = Guid.NewGuid();
        protected readonly ILogger Log = NullLogger.Instance;
        protected readonly TestContextFactory Factory = new TestContextFactory();
        protected readonly RecordingWebHookStrategy Strategy = new RecordingWebHookStrategy();
        protected readonly IRoleService Roles = new GovernanceAdmin();
        /// <summary>
        /// A new database per test instance; Context, Fresh and the tenant seed all open it by this
        /// string.
        /// </summary>
        protected readonly string ConnectionString = TestDatabase.Create();
        protected readonly GovernanceDbContext Context;
        protected readonly TenantScopedGovernanceDb Db;
        protected readonly Guid ListId;
        /// <summary>
        /// List item ids of the draft and the published file.
        /// </summary>
        protected readonly int Draft, Published;

        protected GovernanceTestBase()
        {
            // Reset first: the in-memory SharePoint is static, so the previous test's sites and
            // items would otherwise remain.
            InMemorySharePoint.Reset();
            InMemorySharePoint.AddUser("editor");
            InMemorySharePoint.AddUser("reader");
            InMemorySharePoint.AddSite(WebUrl, "Gov");
            InMemorySharePoint.Grant(WebUrl, "editor", RoleType.Editor);
            InMemorySharePoint.Grant(WebUrl, "reader", RoleType.Reader);
            ListId = InMemorySharePoint.AddList(WebUrl, "Docs", 101, "Docs", true, true);
            Draft = InMemorySharePoint.AddItem(WebUrl, "Docs", null, "draft.docx");
            Published = InMemorySharePoint.AddItem(WebUrl, "Docs", null, "published.docx");
            var item = Item(Published);
            // Publishing the second file gives it a major version, while the first stays a minor
            // draft.
            item.File.Publish("");
            item.Context.ExecuteQuery();

            // The tenant is seeded on a short-lived context with the default governance features;
            // a test needing fewer features changes Db.Tenant.Features.
            using (var db = new GovernanceDbContext(ConnectionString))
                Tenant.EnsureTenant(db, FarmId.ToString(), null, (int)FeatureFlags.GovernanceDefaultFeatures);

            Context = new GovernanceDbContext(ConnectionString);
            Db = new TenantScopedGovernanceDb(Context, new TenantInfo { TenantId = FarmId.ToString() });
        }

        public void Dispose() => Context.Dispose();

        /// <summary>The governance columns, as Enable* adds them.</summary>
        protected void AddGovernanceFields()
        {
            // Four date columns, then the published flag and the revision interval number.
            foreach (var name in new[] { Constants.PublishDateFieldInternalName, Constants.UnpublishDateFieldInternalName, Constants.LastRevisionDateFieldInternalName, Constants.NextRevisionDateFieldInternalName })
                InMemorySharePoint.AddField(WebUrl, "Docs", $"<Field Type='DateTime' Name='{name}' />");
            InMemorySharePoint.AddField(WebUrl, "Docs", $"<Field Type='Boolean' Name='{Constants.IsPublishedFieldInternalName}' />");
            InMemorySharePoint.AddField(WebUrl, "Docs", $"<Field Type='Number' Name='{Constants.RevisionIntervalFieldInternalName}' />");
        }

        protected ListItem Item(int id)
        {
            // A new context per read, so each call sees current state rather than an item loaded
            // earlier.
            var ctx = new ClientContext(WebUrl);
            var item = ctx.Web.Lists.GetById(ListId).GetItemById(id);
            ctx.Load(item);
            ctx.ExecuteQuery();
            return item;
        }

        protected void SetFields(int id, params (string Name, object Value)[] values)
        {
            var item = Item(id);
            foreach (var v in values) item[v.Name] = v.Value;
            // SystemUpdate writes the values without adding a version, so the draft and published
            // versions set up by the constructor stay as they are.
            item.SystemUpdate();
            item.Context.ExecuteQuery();
        }

        /// <summary>
        /// Points the resource at the test library with subscription id sub-0 and an expiry
        /// expiresInDays from now; Disable expects sub-0 in its DELETE, and the maintenance test
        /// passes 2 days.
        /// </summary>
        protected T Store<T>(ITenantScopedEntityWrapper<T> resources, T resource, string url = ListUrl, int expiresInDays = 90) where T : BaseResource
        {
            resource.ResourceUrl = url;
            resource.ResourceId = ListId.ToString();
            resource.WebHookSubscriptionId = "sub-0";
            resource.WebHookExpirationDate = DateTime.UtcNow.AddDays(expiresInDays);
            return resources.AddOrUpdate(resource);
        }

        /// <summary>
        /// A separate context over the same database, so assertions read what was saved rather than
        /// what Context still tracks.
        /// </summary>
        protected GovernanceDbContext Fresh() => new GovernanceDbContext(ConnectionString);

        protected IWebHookSubscriber Subscriber(GovernanceWebHookCallbackUrlProvider provider) => new WebHookSubscriber(Strategy, provider);

        /// <summary>
        /// The notification matches the stored resource by subscription id, by client state set to
        /// its unique id, and by the library id.
        /// </summary>
        protected string Notification(BaseResource resource) => JsonConvert.SerializeObject(new ResponseModel<NotificationModel>
        {
            Value = new List<NotificationModel> { new NotificationModel { SubscriptionId = resource.WebHookSubscriptionId, ClientState = resource.ResourceUniqueId, Resource = ListId.ToString(), TenantId = "sp-tenant", SiteUrl = "/sites/gov" } }
        });

        /// <summary>The Enable* actions sync the list in a background task; waits for its result.</summary>
        protected static void WaitFor(Func<bool> done)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, then asserts once more so a
            // timeout fails the test.
            for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }
    }
}
