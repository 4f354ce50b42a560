/*
 * Integration tests that run the workspace API actions end to end against a fresh database per
 * test, the in-memory SharePoint with its REST service on a free loopback port, and an
 * HttpListener that records webhook and provisioning calls. The constructor seeds a tenant, resets
 * and fills the in-memory SharePoint with users, sites, a term and app catalog entries, then
 * starts both listeners, and Dispose stops them. Helpers build a workspace type config as JSON,
 * save it, assign roles and construct each action with a Caller as principal, role service and
 * security-group handler. Background work such as workspace jobs and approved requests is observed
 * by polling the database until it reaches a final state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.ApiActions;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BRAREREN.MatchPoint.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAREREN.MatchPoint.Workspaces.Core.Tests
{
    /// <summary>What ApiServiceApplication hands each action: contexts signed in with the service account's
    /// credentials (AuthenticationConfig), and the caller's principal, roles and security groups.</summary>
    internal class ServiceAccount : IClientContextFactory
    {
        /// <summary>
        /// Every call builds a new context carrying fresh credentials, and the caller owns and
        /// disposes it.
        /// </summary>
        public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false) => new ClientContext(webUrl) { Credentials = GetCredentials() };
        /// <summary>
        /// No forms-based cookie is ever offered, so contexts authenticate only through the network
        /// credentials.
        /// </summary>
        public string GetCookieHeader(string webUrl) => null;
        /// <summary>
        /// Any action that asks for an access token fails with NotSupportedException instead of
        /// reaching a token service.
        /// </summary>
        public string GetAccessToken(string resource, string scope = null) => throw new NotSupportedException();
        public NetworkCredential GetCredentials() => new NetworkCredential("svc", "secret", "contoso");
    }

    /// <summary>
    /// One object serves as both role service and security-group handler, which is why the helpers
    /// pass the same Caller twice to each action.
    /// </summary>
    internal class Caller : IRoleService, ISecurityGroupHandler
    {
        public readonly IPrincipal Principal;
        private readonly HashSet<string> roles;

        public Caller(string name, bool wsAdmin)
        {
            // The identity name is the claims-style login from Login, and the principal carries no
            // roles of its own; role checks go through IsUserInRole instead.
            Principal = new GenericPrincipal(new GenericIdentity(WorkspaceTests.Login(name)), new string[0]);
            // Only the admin flag grants MPAdmin and WSAdmin; every other caller starts with no
            // roles, so its rights come only from role assignments stored in the database.
            roles = new HashSet<string>(wsAdmin ? new[] { "MPAdmin", "WSAdmin" } : new string[0]);
        }

        public bool IsUserInRole(string roleName) => roles.Contains(roleName);
        public HashSet<string> GetRoles() => roles;
        /// <summary>
        /// No security groups are reported, so assignments can match a caller only through its own
        /// user identity.
        /// </summary>
        public Task<string[]> GetAllSecurityGroups(string objectId = null) => Task.FromResult(new string[0]);
    }

    public class WorkspaceTests : IDisposable
    {
        /// <summary>
        /// Matches the tenant row seeded in the constructor; Db() scopes every query to it.
        /// </summary>
        private const string TenantId = "farm-1";
        /// <summary>
        /// Path of the provisioning endpoint under a site; Serve answers any path ending in
        /// /provision with a Running status.
        /// </summary>
        private const string ServicePath = "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/provision";
        private static readonly ILogger Log = NullLogger.Instance;
        private static readonly IClientContextFactory Factory = new ServiceAccount();
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a database of its own.
        /// </summary>
        private readonly string db = TestDatabase.Create();
        private readonly HttpListener http = new HttpListener();
        /// <summary>
        /// Written by the Serve loop on a background task and read by the test thread, so both
        /// sides take the lock on this list.
        /// </summary>
        private readonly List<string> calls = new List<string>();
        private readonly int port;
        private readonly Guid parentTerm;
        /// <summary>
        /// Body returned to webhook requests; tests replace it with validationResults to make a
        /// hook object to an update or a delete.
        /// </summary>
        private string hookAnswer = "{}";
        private readonly Caller admin = new Caller("admin", true), alice = new Caller("alice", false),
            bob = new Caller("bob", false), carol = new Caller("carol", false);

        /// <summary>
        /// Caller, Assign and the tests share this helper so that assigned identities and principal
        /// names come from the same login format.
        /// </summary>
        public static string Login(string name) => "i:0#.f|membership|" + name + "@contoso.com";
        private string Root => "http://127.0.0.1:" + port;
        private string Site(string name) => Root + "/sites/" + name;

        public WorkspaceTests()
        {
            using (var ctx = new WorkspacesDbContext(db))
            {
                ctx.Tenants.Add(new Tenant { TenantId = TenantId });
                ctx.SaveChanges();
            }

            // Binding to port 0 lets the OS pick a free port; the listener is stopped right away
            // so the REST service and the HttpListener can both use that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Clears whatever an earlier test left in the shared in-memory state before seeding it
            // again.
            InMemorySharePoint.Reset();
            foreach (var n in new[] { "admin", "alice", "bob", "carol" })
                InMemorySharePoint.AddUser(Login(n), n + "@contoso.com", n);
            InMemorySharePoint.AddSite(Root, "Root", Login("admin"));
            InMemorySharePoint.AddSite(Site("plain"), "Plain site", Login("admin"));
            // Config writes this term's id as ParentTermId for every workspace type the tests
            // save.
            parentTerm = InMemorySharePoint.AddTerm(InMemorySharePoint.AddTermSet("Workspaces"), "Projects");
            // Every title in WorkspaceAppTitles gets a catalog entry with a fresh id.
            InMemorySharePoint.AppCatalog.AddRange(WorkspaceConstants.WorkspaceAppTitles.Select(t => new AppData { Id = Guid.NewGuid(), Title = t }));

            InMemorySharePoint.StartRestService(port);
            // The prefixes cover the webhook path and the _vti_bin folders of px and rq, the two
            // sites the tests create, so their provisioning calls land in Serve.
            foreach (var path in new[] { "/hook/", "/sites/px/_vti_bin/", "/sites/rq/_vti_bin/" })
                http.Prefixes.Add(Root + path);
            http.Start();
            // Runs in the background without being awaited; the loop ends once Dispose closes the
            // listener.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends Serve
            // through its catch.
            http.Close();
            InMemorySharePoint.StopRestService();
        }

        /// <summary>The workspace webhook receiver and the service's provisioning endpoint, on loopback beside
        /// the in-memory SharePoint's REST service.</summary>
        private async Task Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                // A closed listener throws here, and the loop exits quietly instead of faulting
                // the task.
                try { c = await http.GetContextAsync(); } catch { return; }
                string body;
                using (var reader = new StreamReader(c.Request.InputStream)) body = reader.ReadToEnd();
                // Each request is stored as method, URL-decoded path with query, and body, so
                // tests can search for plain text such as templateName=project.xml or an eventType
                // value.
                lock (calls) calls.Add(c.Request.HttpMethod + " " + WebUtility.UrlDecode(c.Request.Url.PathAndQuery) + " " + body);
                // Provisioning calls get a fixed Running status, which GetWorkspaceStatus later
                // reports; every other request gets the current hookAnswer.
                var answer = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath.EndsWith("/provision") ? "{\"Status\":\"Running\"}" : hookAnswer);
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Copies the matching entries under the lock, so the result is a snapshot that the Serve
        /// loop can no longer change.
        /// </summary>
        private string[] Calls(string part) { lock (calls) return calls.Where(c => c.Contains(part)).ToArray(); }

        /// <summary>
        /// Each call yields a new, not yet opened context wrapped for the test tenant, so every
        /// action works on its own database context.
        /// </summary>
        private Lazy<TenantScopedWorkspacesDb> Db() => new Lazy<TenantScopedWorkspacesDb>(() => new TenantScopedWorkspacesDb(new WorkspacesDbContext(db), TenantId));

        private static SharePointMailService Mail() => new SharePointMailService(null, Factory);

        /// <summary>
        /// Builds the workspace type config as an anonymous object that is serialized to JSON
        /// before saving. Labels and descriptions are keyed by LCID 1033, and the label falls back
        /// to the key. Category is left out unless given, which the category sort test relies on.
        /// Title is mandatory on Create and Dept is readonly on Edit, which drive the validation
        /// messages in the create and update tests.
        /// </summary>
        private object Config(string key, bool approval = false, string label = null, bool hooks = false, bool provisioning = false, string category = null) => new
        {
            TypeKey = key,
            Label = new Dictionary<int, string> { { 1033, label ?? key } },
            Description = new Dictionary<int, string> { { 1033, "About " + key } },
            Category = category == null ? null : new Dictionary<int, string> { { 1033, category } },
            ParentTermId = parentTerm.ToString(),
            CreationOptions = new { BaseTemplate = "STS#0", UrlGeneration = new { Mode = "User" } },
            Fields = new object[]
            {
                new { Id = "Title", Type = "String", Mandatory = "Create" },
                new { Id = "Description", Type = "String" },
                new { Id = "Dept", Type = "String", Readonly = "Edit" },
                new { Id = "Lead", Type = "Person" },
            },
            ApprovalWorkflow = new { IsEnabled = approval },
            Webhooks = hooks ? new { Url = Root + "/hook/" } : null,
            ProvisioningConfig = provisioning ? new { TemplateWebUrl = Root, TemplateContainer = "Templates", TemplateNames = new Dictionary<string, string[]> { { "STS#0", new[] { "project.xml" } } } } : null,
        };

        /// <summary>
        /// The caller is passed as principal, role service and security-group handler, so the
        /// permission check uses only that caller's roles and assignments.
        /// </summary>
        private ConfigDTO SaveConfig(Caller c, string key, object config) =>
            new AddOrUpdateWorkspaceConfigAction(Log, c, Db(), c.Principal, c, key, JsonConvert.SerializeObject(config), true).Execute();

        /// <summary>
        /// Tuples are grouped by role, so each role yields one RoleAssignment holding all its
        /// users; ("WorkspaceUser", "alice"), ("WorkspaceEditor", "carol") becomes two assignments
        /// with one identity each.
        /// </summary>
        private ConfigDTO Assign(Caller c, string key, params (string role, string user)[] assignments) =>
            new AddOrUpdateRoleAssignmentsAction(Log, c, Db(), c.Principal, c, key, JsonConvert.SerializeObject(assignments.GroupBy(a => a.role).Select(g => new RoleAssignment
            {
                RoleKey = g.Key,
                Identities = g.Select(a => new IdentityDTO { Key = Login(a.user), Name = a.user, Type = IdentityType.User }).ToArray(),
            })), true).Execute();

        /// <summary>
        /// Search runs with LCID 1033, so label, category and query matching use the English texts
        /// set by Config.
        /// </summary>
        private PagingResult<ConfigDTO> Search(Caller c, int skip = 0, int take = 0, string query = null, OrderByKey? orderBy = null, SortDirection? direction = null) =>
            new SearchWorkspaceConfigsAction(Log, c, Db(), c, c.Principal, true, skip: skip, take: take, lcid: 1033, query: query, orderBy: orderBy, sortDirection: direction).Execute();

        private static string Payload(string eventType, string key, string tenantUrl, object values) =>
            JsonConvert.SerializeObject(new { EventType = eventType, TenantUrl = tenantUrl, WorkspaceTypeKey = key, Values = values, Lcid = 1033 });

        private CreateOrUpdateWorkspaceResult CreateOrUpdate(Caller c, string url, string payload) =>
            new CreateOrUpdateWorkspaceAction(Log, c, db, Db(), url, Factory, c, payload, new WebHeaderCollection(), c.Principal, Mail(), true).Execute();

        /// <summary>
        /// Polls up to 300 times with 100 ms sleeps between tries, about 30 seconds, and returns
        /// the first value that passes done; otherwise it throws TimeoutException.
        /// </summary>
        private T Wait<T>(Func<T> read, Func<T, bool> done)
        {
            for (var i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var value = read();
                if (done(value)) return value;
            }

            throw new TimeoutException();
        }

        /// <summary>
        /// Returns the newest job for the URL, or null when none was ever queued, which tests use
        /// to prove that a refused call left no job behind.
        /// </summary>
        private WorkspaceJob Job(string url) => Db().Value.WorkspaceJobs.Query.Where(j => j.WorkspaceUrl == url).OrderByDescending(j => j.CreatedDate).FirstOrDefault();

        /// <summary>
        /// Status is a flags value, so the wait stops on either Done or Error, and callers then
        /// check Done to tell success from failure.
        /// </summary>
        private WorkspaceJob WaitForJob(string url) => Wait(() => Job(url),
            j => j != null && (j.Status.HasFlag(WorkspaceJobStatus.Done) || j.Status.HasFlag(WorkspaceJobStatus.Error)));

        /// <summary>Alice creates the workspace "px" of type "project" (open to everyone, webhooks and provisioning on).</summary>
        private string CreateProject()
        {
            SaveConfig(admin, "project", Config("project", hooks: true, provisioning: true));
            var url = Site("px");
            var result = CreateOrUpdate(alice, url, Payload("Create", "project", Root, new { Title = "Project X", Description = "First", Dept = "IT", Lead = "bob@contoso.com" }));
            // The action answers with the target URL at once, while the site itself is built by a
            // background job.
            Assert.Equal(url, result.WorkspaceUrl);
            var job = WaitForJob(url);
            // On failure the assertion message shows the job's WorkspaceInformation.
            Assert.True(job.Status.HasFlag(WorkspaceJobStatus.Done), job.WorkspaceInformation);
            return url;
        }

        /// <summary>
        /// Read as alice, who created the workspace in CreateProject and so may load it.
        /// </summary>
        private Dictionary<string, object> Values(string url) =>
            new GetWorkspaceAction(Log, alice, Db(), url, Factory, alice, alice.Principal, true).Execute().FieldValues;

        /// <summary>
        /// Returns the thrown exception so tests can check its ErrorId.
        /// </summary>
        private static MPWorkspaceException Fails(Action action) => Assert.Throws<MPWorkspaceException>(action);

        [Fact]
        public void UICapabilities_FollowTheCallersAssignments()
        {
            SaveConfig(admin, "team", Config("team"));
            Assign(admin, "team", ("WorkspaceUser", "alice"), ("WorkspaceEditor", "carol"));

            UICapabilities Of(Caller c) => new GetUICapabilitiesAction(Log, c, Db(), c, c.Principal, true).Execute();
            // The admin gets all three capabilities through WSAdmin, alice gets Create as
            // WorkspaceUser, carol gets Manage as WorkspaceEditor, and bob, who has no assignment,
            // gets None.
            Assert.Equal(UICapabilities.Create | UICapabilities.Manage | UICapabilities.PendingRequests, Of(admin));
            Assert.Equal(UICapabilities.Create, Of(alice));
            Assert.Equal(UICapabilities.Manage, Of(carol));
            Assert.Equal(UICapabilities.None, Of(bob));
        }

        [Fact]
        public void SearchConfigs_FiltersOrdersAndPages()
        {
            SaveConfig(admin, "b", Config("b", label: "Beta", category: "Y"));
            SaveConfig(admin, "a", Config("a", label: "Alpha"));
            SaveConfig(admin, "c", Config("c", label: "Gamma", category: "X"));

            // Labels Gamma, Beta, Alpha sorted descending give c, b, a; taking 2 returns c and b,
            // and HasMore is true because 3 configs match.
            var first = Search(alice, take: 2, orderBy: OrderByKey.Label, direction: SortDirection.Desc);
            Assert.Equal(new[] { "c", "b" }, first.Result.Select(r => r.Config.TypeKey));
            Assert.True(first.HasMore);
            Assert.Equal(3, first.TotalResults);
            // Skipping 2 leaves only a, so nothing follows and HasMore is false.
            var last = Search(alice, skip: 2, take: 2, orderBy: OrderByKey.Label, direction: SortDirection.Desc);
            Assert.Equal(new[] { "a" }, last.Result.Select(r => r.Config.TypeKey));
            Assert.False(last.HasMore);
            // configs without a category come last, whatever the direction
            Assert.Equal(new[] { "b", "c", "a" }, Search(alice, orderBy: OrderByKey.Category, direction: SortDirection.Desc).Result.Select(r => r.Config.TypeKey));
            // GAM matches the label Gamma regardless of case, so only c is found.
            var found = Search(alice, query: "GAM");
            Assert.Equal(1, found.TotalResults);
            Assert.Equal("c", found.Result.Single().Config.TypeKey);
        }

        [Fact]
        public void SearchConfigs_MatchesConfigsWithoutADescription()
        {
            SaveConfig(admin, "alpha", Config("alpha"));
            // The config is turned into a JObject so the Description property can be removed
            // before it is saved.
            var bare = JObject.FromObject(Config("bare"));
            bare.Remove("Description");
            SaveConfig(admin, "bare", bare);
            var german = JObject.FromObject(Config("german"));
            // This config has a description only for LCID 1031, so an English search finds no
            // description on it.
            german["Description"] = new JObject { ["1031"] = "Deutsch" };
            SaveConfig(admin, "german", german);

            // ABOUT matches only the English description of alpha; the configs without one are
            // skipped rather than causing an error.
            Assert.Equal(new[] { "alpha" }, Search(alice, query: "ABOUT").Result.Select(r => r.Config.TypeKey));
            // bar matches the key and label of the config that has no Description at all.
            Assert.Equal(new[] { "bare" }, Search(alice, query: "bar").Result.Select(r => r.Config.TypeKey));
        }

        [Fact]
        public void GetWorkspaceConfigs_ReturnsAllOrTheOneKey()
        {
            SaveConfig(admin, "a", Config("a"));
            SaveConfig(admin, "b", Config("b"));

            // bob has no roles or assignments yet still lists both configs; the optional key
            // argument narrows the result to that one type.
            Assert.Equal(2, new GetWorkspaceConfigsAction(Log, bob, Db(), bob, bob.Principal, true).Execute().Length);
            Assert.Equal("b", new GetWorkspaceConfigsAction(Log, bob, Db(), bob, bob.Principal, true, "b").Execute().Single().Config.TypeKey);
        }

        [Fact]
        public void AddOrUpdateConfig_VersionsRealChangesOnly()
        {
            var added = SaveConfig(admin, "team", Config("team", label: "Team"));
            Assert.Equal("Team", added.Config.Label[1033]);
            SaveConfig(admin, "team", Config("team", label: "Team"));
            var updated = SaveConfig(admin, "team", Config("team", label: "Teams"));

            Assert.Equal("Teams", updated.Config.Label[1033]);
            // The first save sets version 1, the identical second save keeps it, and only the
            // changed label raises it to 2.
            Assert.Equal(2, Db().Value.WorkspaceTypeConfigs.Query.Single().Version);
        }

        [Fact]
        public void AddOrUpdateConfig_RejectsStrangersAndBadPayloads()
        {
            // A caller without a workspace role cannot create a new type.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => SaveConfig(alice, "team", Config("team"))).ErrorId);
            SaveConfig(admin, "team", Config("team"));
            // Once the type exists, alice still cannot edit it until she is assigned
            // WorkspaceEditor on it.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => SaveConfig(alice, "team", Config("team", label: "Mine"))).ErrorId);
            Assign(admin, "team", ("WorkspaceEditor", "alice"));
            Assert.Equal("Mine", SaveConfig(alice, "team", Config("team", label: "Mine")).Config.Label[1033]);

            // The key given to the action, other, differs from the TypeKey in the body, team, and
            // the save is refused.
            Assert.Equal(nameof(ErrorCode.FailedToUpdateConfigs), Fails(() => SaveConfig(admin, "other", Config("team"))).ErrorId);
            var twice = JsonConvert.SerializeObject(new { TypeKey = "team", Fields = new[] { new { Id = "X" }, new { Id = "X" } } });
            // Two fields with the same Id make the config invalid.
            Fails(() => new AddOrUpdateWorkspaceConfigAction(Log, admin, Db(), admin.Principal, admin, "team", twice, true).Execute());
        }

        [Fact]
        public void DeleteConfig_OnlyByWorkspaceAdmin()
        {
            SaveConfig(admin, "team", Config("team"));
            Assign(admin, "team", ("WorkspaceUser", "alice"));

            // Being WorkspaceUser on the type is not enough to delete it.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => new DeleteWorkspaceConfigAction(Log, alice, Db(), alice, alice.Principal, "team", true).Execute()).ErrorId);
            Assert.True(new DeleteWorkspaceConfigAction(Log, admin, Db(), admin, admin.Principal, "team", true).Execute());
            // The second delete finds nothing and returns false instead of throwing.
            Assert.False(new DeleteWorkspaceConfigAction(Log, admin, Db(), admin, admin.Principal, "team", true).Execute());
            // Deleting the type also removed its role assignments and their identities.
            Assert.Empty(Db().Value.Assignments.Query);
            Assert.Empty(Db().Value.Identities.Query);
        }

        [Fact]
        public void GetWorkspaceRoles_ListsTheCallersRoles()
        {
            // The roles come straight from the Caller's set, and they are sorted because a HashSet
            // has no fixed order.
            Assert.Equal(new[] { "MPAdmin", "WSAdmin" }, new GetWorkspaceRolesAction(Log, admin).Execute().OrderBy(r => r));
        }

        [Fact]
        public void RoleAssignments_FollowTheApprovalSetting()
        {
            SaveConfig(admin, "team", Config("team"));
            var dto = Assign(admin, "team", ("WorkspaceUser", "alice"), ("WorkspaceUserManager", "carol"));
            // The stored identity key is the email address, not the claims login that Assign
            // passed in.
            Assert.Equal("alice@contoso.com", dto.RoleAssignments.Single(r => r.RoleKey == "WorkspaceUser").Identities.Single().Key);
            // WorkspaceRequestor cannot be assigned while the type has approval switched off.
            Fails(() => Assign(admin, "team", ("WorkspaceRequestor", "bob")));
            // a user manager may assign creators, but not other managers
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => Assign(carol, "team", ("WorkspaceUserManager", "bob"))).ErrorId);
            // Assigning WorkspaceUser replaces the current holders of that role, so alice is
            // dropped and only bob remains.
            Assign(carol, "team", ("WorkspaceUser", "bob"));
            Assert.Equal(new[] { "bob@contoso.com" }, Db().Value.Assignments.Query.Where(a => a.Role.RoleKey == "WorkspaceUser").Select(a => a.Identity.Key));

            // switching approval on turns creators into requestors
            var approving = SaveConfig(admin, "team", Config("team", approval: true));
            Assert.Equal("bob@contoso.com", approving.RoleAssignments.Single(r => r.RoleKey == "WorkspaceRequestor").Identities.Single().Key);
            Assert.DoesNotContain(approving.RoleAssignments, r => r.RoleKey == "WorkspaceUser");
            // WorkspaceUser cannot be assigned any more once approval is on.
            Fails(() => Assign(admin, "team", ("WorkspaceUser", "alice")));
        }

        [Fact]
        public void Permissions_FollowTheApprovalSetting()
        {
            // Reads CurrentUserPermissions from the caller's search result, and gives None when
            // the type isn't listed for that caller.
            PermissionMask Of(Caller c, string key) => Search(c).Result.SingleOrDefault(r => r.Config.TypeKey == key)?.CurrentUserPermissions ?? PermissionMask.None;
            SaveConfig(admin, "open", Config("open"));
            SaveConfig(admin, "closed", Config("closed"));
            Assign(admin, "closed", ("WorkspaceUser", "alice"));
            SaveConfig(admin, "review", Config("review", approval: true));
            Assign(admin, "review", ("WorkspaceApprover", "carol"));
            SaveConfig(admin, "invite", Config("invite", approval: true));
            Assign(admin, "invite", ("WorkspaceRequestor", "alice"));

            // without approval: anyone creates on an open type, only creators on a closed one
            Assert.Equal(PermissionMask.Create, Of(bob, "open"));
            Assert.Equal(PermissionMask.None, Of(bob, "closed"));
            Assert.Equal(PermissionMask.Create, Of(alice, "closed"));
            // with approval: anyone requests unless requestors are named; approvers approve but do not request
            Assert.Equal(PermissionMask.Request, Of(bob, "review"));
            Assert.Equal(PermissionMask.Approve, Of(carol, "review"));
            Assert.Equal(PermissionMask.None, Of(bob, "invite"));
            Assert.Equal(PermissionMask.Request, Of(alice, "invite"));

            // bob may neither create on the closed type nor request on the invite type.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => CreateOrUpdate(bob, Site("nope"), Payload("Create", "closed", Root, new { Title = "No" }))).ErrorId);
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => new RequestWorkspaceAction(Log, bob, Db(), Site("nope"), Factory, bob, bob.Principal, Payload("Create", "invite", Root, new { Title = "No" }), Mail(), true).Execute()).ErrorId);
            // The refused calls queued no job for the target URL.
            Assert.Null(Job(Site("nope")));
        }

        [Fact]
        public void CreateWorkspace_CreatesTheSiteWritesMetadataAndCallsHooksAndProvisioning()
        {
            var url = CreateProject();

            // The job built the site and gave it the title from the payload.
            Assert.True(DoesSiteExistAction.Exists(Factory, url));
            using (var ctx = Factory.Create(url))
            {
                ctx.Load(ctx.Web, w => w.Title);
                ctx.ExecuteQuery();
                Assert.Equal("Project X", ctx.Web.Title);
                // The workspace item holding the metadata exists in the new site.
                Assert.NotNull(WorkspaceHelper.GetWorkspaceItem(ctx));
            }

            // The recorded hook bodies use camelCase names, and each hook ran exactly once.
            Assert.Single(Calls("\"eventType\":\"BeforeCreate\""));
            Assert.Single(Calls("\"eventType\":\"AfterCreate\""));
            // Provisioning was called once, on the new site's service path, with the mapped
            // template name and the field values sent with a field_ prefix.
            var provision = Assert.Single(Calls("POST /sites/px" + ServicePath));
            Assert.Contains("templateName=project.xml", provision);
            Assert.Contains("\"field_Dept\":\"IT\"", provision);
        }

        [Fact]
        public void CreateWorkspace_ValidatesThePayload()
        {
            SaveConfig(admin, "project", Config("project"));

            // A missing mandatory Title comes back as a validation message instead of an
            // exception.
            var missing = CreateOrUpdate(alice, Site("v1"), Payload("Create", "project", Root, new { Description = "x" }));
            Assert.Equal("Field is mandatory.", missing.ValidationResults["Title"]);
            // A relative target URL is refused.
            Assert.Equal(nameof(ErrorCode.FailedToCreateWorkspace), Fails(() => CreateOrUpdate(alice, "sites/v2", Payload("Create", "project", Root, new { Title = "V" }))).ErrorId);
            // An unknown workspace type is refused.
            Assert.Equal(nameof(ErrorCode.FailedToCreateWorkspace), Fails(() => CreateOrUpdate(alice, Site("v3"), Payload("Create", "nosuchtype", Root, new { Title = "V" }))).ErrorId);
            // The failed validation created no site.
            Assert.False(DoesSiteExistAction.Exists(Factory, Site("v1")));
        }

        [Fact]
        public void GetWorkspace_ReturnsConfigAndValuesToOwnersOnly()
        {
            var url = CreateProject();

            var workspace = new GetWorkspaceAction(Log, alice, Db(), url, Factory, alice, alice.Principal, true).Execute();
            Assert.Equal("project", workspace.Config.TypeKey);
            Assert.Equal("Project X", workspace.FieldValues["Title"]);
            Assert.Equal("IT", workspace.FieldValues["Dept"]);
            // Lead was given as an email address and comes back in the claims login form.
            Assert.Equal(Login("bob"), workspace.FieldValues["Lead"]);
            // bob is not the owner of the workspace, so loading it is refused.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => new GetWorkspaceAction(Log, bob, Db(), url, Factory, bob, bob.Principal, true).Execute()).ErrorId);
        }

        [Fact]
        public void GetWorkspaceFieldValues_PairsValuesWithFieldTypes()
        {
            var url = CreateProject();

            // bob may read the field values even though GetWorkspace refuses him; the keys follow
            // the order of the config's fields.
            var values = new GetWorkspaceFieldValuesAction(Log, bob, Db(), url, Factory, bob, bob.Principal, true).Execute();
            Assert.Equal(new[] { "Title", "Description", "Dept", "Lead" }, values.Keys);
            // StringEnumConverter writes the field type by name, so the serialized Lead entry
            // shows Person.
            Assert.Contains("\"Type\":\"Person\"", JsonConvert.SerializeObject(values["Lead"], new Newtonsoft.Json.Converters.StringEnumConverter()));
            // A site without workspace metadata has no values to load.
            Assert.Equal(nameof(ErrorCode.FailedToLoadFieldValues), Fails(() => new GetWorkspaceFieldValuesAction(Log, bob, Db(), Site("plain"), Factory, bob, bob.Principal, true).Execute()).ErrorId);
        }

        [Fact]
        public void GetWorkspaceStatus_TellsWorkspacesFromPlainSites()
        {
            var url = CreateProject();

            // The status combines the workspace job and the provisioning job, whose Running state
            // is the listener's fixed reply.
            WorkspaceStatus Status(string u) => new GetWorkspaceStatusAction(Log, bob, bob.Principal, Db(), u, Factory, bob, new WebHeaderCollection(), true).Execute();
            var workspace = Status(url);
            Assert.True(workspace.IsWorkspace);
            Assert.True(workspace.WorkspaceJob.Status.HasFlag(WorkspaceJobStatus.Done));
            Assert.Equal(Common.Provisioning.ProvisioningJobStatus.Running, workspace.ProvisioningJob.Status);
            var plain = Status(Site("plain"));
            Assert.False(plain.IsWorkspace);
            // For a plain site the status still carries basic web info such as the title.
            Assert.Equal("Plain site", plain.BasicWebInfo["Title"]);
        }

        [Fact]
        public void UpdateWorkspace_WritesValuesForOwnersAndKeepsReadonlyFields()
        {
            var url = CreateProject();

            var result = CreateOrUpdate(alice, url, Payload("Update", "project", Root, new { Title = "Project Y", Lead = "carol@contoso.com" }));
            // A successful update returns no validation results.
            Assert.Null(result.ValidationResults);
            Assert.Equal("Project Y", Values(url)["Title"]);
            Assert.Equal(Login("carol"), Values(url)["Lead"]);
            Assert.Single(Calls("\"eventType\":\"AfterUpdate\""));

            // Dept is readonly on Edit, so changing it yields a validation message.
            Assert.Equal("Field is readonly.", CreateOrUpdate(alice, url, Payload("Update", "project", Root, new { Dept = "HR" })).ValidationResults["Dept"]);
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => CreateOrUpdate(bob, url, Payload("Update", "project", Root, new { Title = "Mine" }))).ErrorId);
            // The webhook now objects to the update through validationResults, and the update is
            // not written.
            hookAnswer = "{\"validationResults\":{\"Title\":\"Taken\"}}";
            Assert.Equal("Taken", CreateOrUpdate(alice, url, Payload("Update", "project", Root, new { Title = "Project Z" })).ValidationResults["Title"]);
            // The blocked update left the earlier title in place.
            Assert.Equal("Project Y", Values(url)["Title"]);
        }

        [Fact]
        public void DeleteWorkspace_RemovesTheMetadataUnlessTheHookObjects()
        {
            var url = CreateProject();
            // Runs as alice, the owner, with LCID 1033.
            DeleteWorkspaceResult Delete() => new DeleteWorkspaceAction(Log, alice, Db(), url, 1033, new WebHeaderCollection(), Factory, alice, true, alice.Principal).Execute();

            // A hook answer with validationResults stops the delete and leaves the metadata in
            // place.
            hookAnswer = "{\"validationResults\":{\"Title\":\"Still in use\"}}";
            Assert.False(Delete().SuccessState);
            Assert.Equal("Project X", Values(url)["Title"]);
            hookAnswer = "{}";
            Assert.True(Delete().SuccessState);
            Assert.Single(Calls("\"eventType\":\"AfterDelete\""));
            // Deleting the workspace removes its metadata item but keeps the site itself.
            using (var ctx = Factory.Create(url)) Assert.Null(WorkspaceHelper.GetWorkspaceItem(ctx));
            Assert.True(DoesSiteExistAction.Exists(Factory, url));
        }

        /// <summary>
        /// Saves an approval type with carol as approver, has alice request the site rq, and
        /// returns alice's only request.
        /// </summary>
        private WorkspaceRequestDTO RequestReview()
        {
            SaveConfig(admin, "review", Config("review", approval: true));
            Assign(admin, "review", ("WorkspaceApprover", "carol"));
            new RequestWorkspaceAction(Log, alice, Db(), Site("rq"), Factory, alice, alice.Principal,
                Payload("Create", "review", Root, new { Title = "Requested" }), Mail(), true).Execute();
            return new GetMyRequestsAction(Log, alice, Db(), alice, alice.Principal, 1033, true).Execute().Result.Single();
        }

        /// <summary>
        /// The review comment is sent to the action as a JSON body.
        /// </summary>
        private WorkspaceRequestReviewResult Review(Caller c, Guid request, ApprovalState state, string comment) =>
            new WorkspaceRequestReviewAction(Log, c, db, Db(), Factory, c, new WebHeaderCollection(), c.Principal, request, state,
                JsonConvert.SerializeObject(new { Comment = comment }), Mail(), true).Execute();

        [Fact]
        public void RequestWorkspace_StoresTheRequestAndMailsTheApprovers()
        {
            var mine = RequestReview();

            // The request waits for review, and carol, the only approver, is listed by her email
            // address.
            Assert.Equal(ApprovalState.Pending, mine.ApprovalState);
            Assert.Equal(Site("rq"), mine.WorkspaceUrl);
            Assert.Equal("carol@contoso.com", mine.Approvers.Single().Key);
            // The request sent one mail, addressed to the approver.
            var mail = InMemorySharePoint.Outbox.Single();
            Assert.Equal("New Website to Approve", mail.Subject);
            Assert.Equal(new[] { "carol@contoso.com" }, mail.To);
            // No site is built before the request is approved.
            Assert.False(DoesSiteExistAction.Exists(Factory, Site("rq")));
        }

        [Fact]
        public void PendingRequests_AreListedForApproversOnly()
        {
            RequestReview();

            PagingResult<WorkspaceRequestDTO> Pending(Caller c) => new GetApproverRequestsAction(Log, c, Db(), c, c.Principal, 1033, true).Execute();
            Assert.Equal(Site("rq"), Pending(carol).Result.Single().WorkspaceUrl);
            // The admin sees the pending request too, although it names only carol as approver.
            Assert.Single(Pending(admin).Result);
            Assert.Empty(Pending(bob).Result);
            // bob neither approves nor has requested anything, so both of his lists are empty.
            Assert.Empty(new GetMyRequestsAction(Log, bob, Db(), bob, bob.Principal, 1033, true).Execute().Result);
        }

        [Fact]
        public void ApproveRequest_CreatesTheSiteAndMailsTheRequestor()
        {
            var request = RequestReview();

            // The requester cannot approve her own request.
            Assert.Equal(nameof(ErrorCode.MissingPermissions), Fails(() => Review(alice, request.Guid, ApprovalState.Approved, null)).ErrorId);
            Assert.Equal(ApprovalState.Approved, Review(carol, request.Guid, ApprovalState.Approved, "ok").approvalState);
            // Approval returns Approved at once, then a background step moves the request to
            // Created, so the test polls for that state.
            var done = Wait(() => Db().Value.WorkspaceRequests.Query.Single(), r => r.ApprovalState == ApprovalState.Created);
            Assert.Equal("carol", done.Reviewer.Name);
            Assert.True(DoesSiteExistAction.Exists(Factory, Site("rq")));
            // The newest mail in the outbox is the one sent to the requester.
            var mail = InMemorySharePoint.Outbox.Last();
            Assert.Equal("Website Approved", mail.Subject);
            Assert.Equal(new[] { "alice@contoso.com" }, mail.To);
        }

        [Fact]
        public void RejectRequest_MailsTheRequestorWithTheReason()
        {
            var request = RequestReview();

            // The rejection is stored and mailed to the requester with the comment in the body.
            Review(carol, request.Guid, ApprovalState.Rejected, "Use the existing site");
            Assert.Equal(ApprovalState.Rejected, Db().Value.WorkspaceRequests.Query.Single().ApprovalState);
            var mail = InMemorySharePoint.Outbox.Last();
            Assert.Equal("Website Rejected", mail.Subject);
            Assert.Equal(new[] { "alice@contoso.com" }, mail.To);
            Assert.Contains("Use the existing site", mail.Body);
            Assert.False(DoesSiteExistAction.Exists(Factory, Site("rq")));
        }

        [Fact]
        public void ReviewRequest_OnlyWhilePending()
        {
            var request = RequestReview();
            Review(carol, request.Guid, ApprovalState.Rejected, "No");

            // A request that is no longer pending cannot be reviewed again, whether the new
            // decision approves or rejects it.
            Assert.Equal(nameof(ErrorCode.FailedToReviewWorkspace), Fails(() => Review(carol, request.Guid, ApprovalState.Approved, "Yes")).ErrorId);
            Assert.Equal(nameof(ErrorCode.FailedToReviewWorkspace), Fails(() => Review(carol, request.Guid, ApprovalState.Rejected, "Again")).ErrorId);
            Assert.Equal(ApprovalState.Rejected, Db().Value.WorkspaceRequests.Query.Single().ApprovalState);
            // The repeated reviews sent no further rejection mail and queued no job.
            Assert.Single(InMemorySharePoint.Outbox, m => m.Subject == "Website Rejected");
            Assert.Null(Job(Site("rq")));
            Assert.False(DoesSiteExistAction.Exists(Factory, Site("rq")));
        }

        [Fact]
        public void EnsureList_KeepsTheListWhenReadingTheItemFails()
        {
            // The metadata list and an item already exist, so EnsureList should find them rather
            // than create them.
            InMemorySharePoint.AddList(Site("plain"), WorkspaceConstants.WorkspaceListName);
            InMemorySharePoint.AddItem(Site("plain"), WorkspaceConstants.WorkspaceListName, new Dictionary<string, object> { { "Title", "Kept" } });

            using (var ctx = Factory.Create(Site("plain")))
            {
                var queries = 0;
                // the second query, which reads the root item, times out
                ctx.ExecutingWebRequest += (s, e) => { if (++queries == 2) throw new WebException("The operation has timed out."); };
                // The WebException reaches the caller, and EnsureList does not recreate the list.
                Assert.Throws<WebException>(() => WorkspaceHelper.EnsureList(ctx, new WorkspaceTypeConfigDTO { CreationOptions = new CreationOptions() }));
            }

            // A new context still reads the original item, so the failed read left the list and
            // its data intact.
            using (var ctx = Factory.Create(Site("plain")))
                Assert.Equal("Kept", WorkspaceHelper.GetWorkspaceItem(ctx)["Title"]);
        }

        [Fact]
        public void DoesSiteExist_ChecksTheWeb()
        {
            // Checks a site that the constructor created and one that was never added.
            Assert.True(new DoesSiteExistAction(Log, Factory, Site("plain")).Execute());
            Assert.False(new DoesSiteExistAction(Log, Factory, Site("missing")).Execute());
        }
    }
}
