/*
 * Integration tests of the SharePoint helpers, run against the in-memory SharePoint. Each test
 * puts webs, lists, fields and items in place through InMemorySharePoint, acts through
 * ClientContexts from a factory, and checks the results directly or through a new context. The
 * constructor adds the user and a site under a GUID-based URL before every test. ContextFactory
 * opens plain contexts, InterruptingFactory runs a callback partway through a context's requests
 * to force a failure, and Store and TouchAction keep their state in memory instead of a database.
 * The web hook tests use RecordingStrategy from CommonTests, and one of them starts the REST
 * listener on a free local port.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;
using Xunit;
using FieldType = BRAREREN.MatchPoint.Common.FieldType;

namespace BRAREREN.MatchPoint.Common.Tests
{
    // Each test works on a site collection of its own in the in-memory SharePoint of the CSOM stand-in.
    public class SharePointTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and N formats the GUID as 32 hex digits
        /// without hyphens, so each test's site URL is new and is one path segment long.
        /// </summary>
        private readonly string site = "https://intranet.contoso.local/sites/t" + Guid.NewGuid().ToString("N");
        private readonly ContextFactory factory = new ContextFactory();

        public SharePointTests()
        {
            // The same user is added again for each test; FieldHelper_WritesTypedValues resolves
            // this login as a person value.
            InMemorySharePoint.AddUser("contoso\\anna", "anna@contoso.local", "Anna");
            InMemorySharePoint.AddSite(site, "Team", "contoso\\admin");
        }

        [Fact]
        public async Task SharePointHelper_ResolvesWebAndListFromAUrl()
        {
            // The list sits in a subweb, so resolving the web from a URL must give /projects and
            // not the site root.
            var web = site + "/projects";
            InMemorySharePoint.AddWeb(web, "Projects");
            var listId = InMemorySharePoint.AddList(web, "Documents", 101, "Shared Documents");
            var helper = new SharePointHelper(factory);

            // The page URL lies deep inside the library. The result may end in a slash, so it is
            // trimmed before the comparison.
            Assert.Equal(web, helper.GetWebUrl(web + "/Shared Documents/Forms/AllItems.aspx").TrimEnd('/'));
            // The list URL is percent-encoded here, while the list was created as Shared
            // Documents, so GetListId must decode it.
            Assert.Equal(listId, await helper.GetListId(web + "/Shared%20Documents"));
        }

        [Fact]
        public async Task ChangeDetector_GroupsChangesByItemSinceTheToken()
        {
            InMemorySharePoint.AddList(site, "Tasks");
            var before = InMemorySharePoint.AddItem(site, "Tasks", new Dictionary<string, object> { { "Title", "old" } });
            string token;
            using (var ctx = factory.Create(site))
            {
                // The token marks the state after the first item was added, so that item counts as
                // unchanged.
                token = await ChangeDetector.GetChangeToken(ctx.Web.Lists.GetByTitle("Tasks"));
            }

            // This item is added and then updated after the token, which gives two changes to one
            // item.
            var added = InMemorySharePoint.AddItem(site, "Tasks", new Dictionary<string, object> { { "Title", "new" } });
            using (var ctx = factory.Create(site))
            {
                var item = ctx.Web.Lists.GetByTitle("Tasks").GetItemById(added);
                item["Title"] = "changed";
                item.Update();
                ctx.ExecuteQuery();
            }

            var detector = new ChangeDetector(factory, new SharePointHelper(factory));
            var changes = await detector.GetChangedItems(site + "/Lists/Tasks", token);
            var fromFallback = await detector.GetChangedItems(site + "/Lists/Tasks", "not-a-token");

            // Only the added item appears, with its changes in the order they happened: Add, then
            // Update.
            Assert.Equal(new[] { added }, changes.Keys);
            Assert.Equal(new List<ChangeType> { ChangeType.Add, ChangeType.Update }, changes[added]);
            // A string that is not a token makes the detector fall back to listing every item, old
            // and new.
            Assert.Equal(new[] { before, added }, fromFallback.Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task ChangeDetector_StopsAtTheFirstEmptyPage()
        {
            // The list is empty, so the first page of changes after the token is empty.
            InMemorySharePoint.AddList(site, "Notes");
            string token;
            using (var ctx = factory.Create(site))
            {
                token = await ChangeDetector.GetChangeToken(ctx.Web.Lists.GetByTitle("Notes"));
            }

            var detector = new ChangeDetector(factory, new SharePointHelper(factory));
            // The call runs on the thread pool with a 30-second wait, so a paging loop that never
            // ends fails the test instead of hanging it.
            var run = Task.Run(() => detector.GetChangedItems(site + "/Lists/Notes", token));

            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "GetChangedItems did not return");
            Assert.Empty(run.Result);
        }

        [Fact]
        public async Task FieldHelper_EnsuresFieldsFromSpecsOnce()
        {
            var termSetId = InMemorySharePoint.AddTermSet("Departments");
            InMemorySharePoint.AddList(site, "Projects");
            using (var ctx = factory.Create(site))
            {
                var fields = ctx.Web.Lists.GetByTitle("Projects").Fields;
                ctx.Load(fields);
                ctx.ExecuteQuery();

                // Three specs, one per type: a multiline string, a choice with two values and a
                // taxonomy field bound to the term set.
                FieldHelper.EnsureField(fields, new Spec("MP_Notes", FieldType.String, JObject.Parse("{'multiline':true}")));
                FieldHelper.EnsureField(fields, new Spec("MP_Phase", FieldType.Choice, JObject.Parse("{'choices':[{'value':'Plan'},{'value':'Build'}]}")));
                FieldHelper.EnsureField(fields, new Spec("MP_Department", FieldType.Taxonomy, JObject.Parse($"{{'termSetId':'{termSetId}'}}")));
                ctx.ExecuteQuery();
                // Ensuring MP_Notes a second time, now without extra properties, must add nothing:
                // three MP_ fields remain.
                FieldHelper.EnsureField(fields, new Spec("MP_Notes", FieldType.String, null));
                ctx.ExecuteQuery();
                ctx.Load(fields);
                ctx.ExecuteQuery();

                var added = fields.ToList().Where(f => f.InternalName.StartsWith("MP_")).ToList();
                // A multiline string becomes a Note field, and the fields come back in the order
                // they were created.
                Assert.Equal(new[] { "Note", "Choice", "TaxonomyFieldType" }, added.Select(f => f.TypeAsString));
                Assert.Equal(termSetId, ctx.CastTo<TaxonomyField>(added[2]).TermSetId);
                Assert.Equal(FieldType.Choice, FieldHelper.GetFieldType(added[1]));
                // Spec labels drop the MP_ prefix, so MP_Notes has the English title Notes (en)
                // under LCID 1033.
                Assert.Equal("Notes (en)", (await FieldHelper.GetTitleResource(ctx.Web.Lists.GetByTitle("Projects"), added[0]))[1033]);
                // A taxonomy spec without a termSetId must throw exactly System.Exception, with
                // Failed to validate in its message.
                var ex = Assert.Throws<Exception>(() => FieldHelper.EnsureField(fields, new Spec("MP_Unbound", FieldType.Taxonomy, null)));
                Assert.Contains("Failed to validate", ex.Message);
            }
        }

        [Fact]
        public void FieldHelper_EnsuresAChoiceFieldByItsInternalNameWithMarkupInItsValues()
        {
            InMemorySharePoint.AddList(site, "Orders");
            using (var ctx = factory.Create(site))
            {
                // Unlike the previous test, the field collection is not loaded before the Ensure
                // calls.
                var fields = ctx.Web.Lists.GetByTitle("Orders").Fields;
                // The apostrophe, angle brackets and ampersand must be escaped when the helper
                // builds schema XML.
                var title = new MuiString { { 1033, "Partner's <R&D> phase" } };

                FieldHelper.EnsureChoice(fields, "Phase", new List<string> { "R&D", "Q<1>", "Partner's" }, title, false, "MP_Phase");
                // A second call with fewer choices keeps the one field and its three choices.
                FieldHelper.EnsureChoice(fields, "Phase", new List<string> { "R&D" }, title, false, "MP_Phase");
                FieldHelper.EnsureNumber(fields, "Cost", new MuiString { { 1033, "Partner's cost" } });
                ctx.ExecuteQuery();

                var added = fields.ToList().Where(f => f.InternalName.StartsWith("MP_Phase")).ToList();
                // There is one field, named MP_Phase: the internal name comes from the last
                // argument and not from the display name, and the second call added no copy.
                Assert.Equal(new[] { "MP_Phase" }, added.Select(f => f.InternalName));
                var schema = XElement.Parse(added[0].SchemaXml);
                Assert.Equal("Partner's <R&D> phase", (string)schema.Attribute("DisplayName"));
                // Parsing the schema and reading the values back shows that they round-trip with
                // their markup characters intact.
                Assert.Equal(new[] { "R&D", "Q<1>", "Partner's" }, schema.Descendants("CHOICE").Select(c => c.Value));
                Assert.Equal("Partner's cost", (string)XElement.Parse(fields.ToList().Single(f => f.InternalName == "Cost").SchemaXml).Attribute("DisplayName"));
            }
        }

        [Fact]
        public void FieldHelper_WritesTypedValues()
        {
            InMemorySharePoint.AddList(site, "Requests");
            // The fields are added as raw schema XML: a user field, and a multi-choice field with
            // the values a and b.
            InMemorySharePoint.AddField(site, "Requests", "<Field Type='User' Name='Owner' StaticName='Owner' DisplayName='Owner' />");
            InMemorySharePoint.AddField(site, "Requests", "<Field Type='MultiChoice' Name='Tags' StaticName='Tags' DisplayName='Tags'><CHOICES><CHOICE>a</CHOICE><CHOICE>b</CHOICE></CHOICES></Field>");
            var id = InMemorySharePoint.AddItem(site, "Requests", new Dictionary<string, object> { { "Title", "r1" } });
            using (var ctx = factory.Create(site))
            {
                var item = ctx.Web.Lists.GetByTitle("Requests").GetItemById(id);
                // A person is written from a login name; read back below, the value is a
                // FieldUserValue whose LookupId is the user's id.
                FieldHelper.WriteFieldValue(ctx, item, FieldType.Person, "Owner", "contoso\\anna");
                // A JArray of strings is stored as a string array.
                FieldHelper.WriteFieldValue(ctx, item, FieldType.MultiChoice, "Tags", new JArray("a", "b"));
                FieldHelper.WriteFieldValue(ctx, item, FieldType.String, "Title", "r2");
                // WriteFieldValue only sets values; the item is saved here.
                item.Update();
                ctx.ExecuteQuery();
            }

            using (var ctx = factory.Create(site))
            {
                var item = ctx.Web.Lists.GetByTitle("Requests").GetItemById(id);
                ctx.Load(item);
                ctx.ExecuteQuery();
                Assert.Equal("r2", item["Title"]);
                // EnsureUser resolves the same login to get the id to compare against.
                var anna = ctx.Web.EnsureUser("contoso\\anna");
                ctx.Load(anna, u => u.Id);
                ctx.ExecuteQuery();
                Assert.Equal(anna.Id, ((FieldUserValue)item["Owner"]).LookupId);
                Assert.Equal(new[] { "a", "b" }, (string[])item["Tags"]);
                // 99 is not a member of FieldType, and the helper must reject it with
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => FieldHelper.WriteFieldValue(ctx, item, (FieldType)99, "Title", "x"));
            }
        }

        [Fact]
        public async Task ItemsAction_WithoutALoggerGoesOnWithTheNextListWhenAListFailsToLoad()
        {
            // There are two lists in two webs: Old in the archive subweb and Current in the site
            // root.
            var archive = site + "/archive";
            InMemorySharePoint.AddWeb(archive, "Archive");
            var oldList = InMemorySharePoint.AddList(archive, "Old");
            var oldItem = InMemorySharePoint.AddItem(archive, "Old", new Dictionary<string, object> { { "Title", "old" } });
            var currentList = InMemorySharePoint.AddList(site, "Current");
            var currentItem = InMemorySharePoint.AddItem(site, "Current", new Dictionary<string, object> { { "Title", "current" } });
            // Features holds the Tracking value as an int, the feature that TouchAction requires.
            var tenant = new Tenant { TenantId = "tenant-1", Features = (int)TrackedFeatures.Tracking };
            // The old list is deleted after the action found it and before its items are loaded.
            var factories = new InterruptingFactory(archive, () =>
            {
                // This context is made directly and not through the factory, so its own requests
                // do not run the hook.
                using (var ctx = new ClientContext(archive))
                {
                    ctx.Web.Lists.GetById(oldList).DeleteObject();
                    ctx.ExecuteQuery();
                }
            });
            var action = new TouchAction(factories,
                new TrackedItem { ItemId = oldItem, Tenant = tenant, Resource = new TrackedList { ResourceUrl = archive + "/Lists/Old", ResourceId = oldList.ToString() } },
                new TrackedItem { ItemId = currentItem, Tenant = tenant, Resource = new TrackedList { ResourceUrl = site + "/Lists/Current", ResourceId = currentList.ToString() } });

            await action.Execute();

            // Only the Current item is processed: the failure on the archive list is handled
            // without a logger, and the next list still runs.
            Assert.Equal(new[] { site + "/Lists/Current#" + currentItem }, action.Touched);
        }

        [Fact]
        public async Task ResourceHelper_SubscribesAListOnceAndRenewsOnRequest()
        {
            var listId = InMemorySharePoint.AddList(site, "Docs", 101, "Docs");
            var strategy = new RecordingStrategy();
            // No callback provider is given. RecordingStrategy builds its reply from the body, so
            // a null notification URL has no effect here.
            var subscriber = new WebHookSubscriber(strategy, null);
            var store = new Store();
            var helper = new SharePointHelper(factory);

            // First call, with no stored resource: one is built by the delegate, given the list's
            // id and normalized URL, and subscribed.
            var created = await ResourceHelper.EnsureResource(new RecordingLogger(), subscriber, helper, store, null, () => new Resource(), site + "/Docs/");
            // Passing the existing resource without renewal returns it as it is and makes no web
            // hook call.
            var kept = await ResourceHelper.EnsureResource(new RecordingLogger(), subscriber, helper, store, created, () => new Resource(), site + "/Docs/");
            // With renewal, subscription sub-1 is deleted and a new one is posted. That is the
            // third call, so it gets sub-3.
            var renewed = await ResourceHelper.EnsureResource(new RecordingLogger(), subscriber, helper, store, created, () => new Resource(), site + "/Docs/", true);

            Assert.Equal(listId.ToString(), created.ResourceId);
            Assert.Equal(UrlUtil.Normalize(site + "/Docs"), created.ResourceUrl);
            Assert.Same(created, kept);
            Assert.Equal(new[] { false, true, false }, strategy.Calls.Select(c => c.IsDelete));
            Assert.EndsWith("/subscriptions('sub-1')", strategy.Calls[1].Url);
            Assert.Equal("sub-3", renewed.WebHookSubscriptionId);
            // The store ends with one resource, since Store adds an entity only when its list does
            // not already contain it.
            Assert.Single(store.Query);
        }

        [Fact]
        public async Task WebHookSubscriber_RegistersOverSharePointRest()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped so that the
            // REST service can take that port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The web URL points at that local port, so CloudWebHookStrategy's requests reach the
            // in-memory SharePoint's listener.
            var web = $"http://127.0.0.1:{port}/sites/hooks";
            InMemorySharePoint.AddSite(web, "Hooks");
            var listId = InMemorySharePoint.AddList(web, "Docs", 101, "Docs").ToString();
            var subscriber = new WebHookSubscriber(new CloudWebHookStrategy(new SharePointHelper(factory)), null);
            InMemorySharePoint.StartRestService(port);
            try
            {
                // Without a callback provider the subscribe fails here, although it succeeded with
                // RecordingStrategy, so the refusal comes from the REST round trip.
                await Assert.ThrowsAsync<Exception>(() => subscriber.Subscribe(web, listId, "state-1"));
                subscriber = new WebHookSubscriber(new CloudWebHookStrategy(new SharePointHelper(factory)), new Callback());
                var subscription = await subscriber.Subscribe(web, listId, "state-1");
                await subscriber.Unsubscribe(web, listId, subscription.Id);

                Assert.Equal("state-1", subscription.ClientState);
                // The expiry set over REST is checked only loosely: it must be more than two
                // months ahead.
                Assert.True(subscription.ExpirationDateTime > DateTime.UtcNow.AddMonths(2));
                // Deleting again fails with Subscription not found, which shows that the first
                // Unsubscribe removed the subscription.
                var ex = await Assert.ThrowsAsync<Exception>(() => subscriber.Unsubscribe(web, listId, subscription.Id));
                Assert.Contains("Subscription not found", ex.Message);
            }
            finally
            {
                // Stopped in finally, so a failed assert does not leave the port bound for other
                // tests.
                InMemorySharePoint.StopRestService();
            }
        }

        private class Callback : IWebHookCallbackUrlProvider
        {
            /// <summary>
            /// Gives the same fixed URL for any web.
            /// </summary>
            public string GetWebHookCallbackUrl(string webUrl) => "http://127.0.0.1:1/notifications";
        }

        private class Resource : BaseResource
        {
        }

        /// <summary>
        /// An in-memory ITenantScopedEntityWrapper with no tenant; Query reads the list directly.
        /// </summary>
        private class Store : ITenantScopedEntityWrapper<Resource>
        {
            private readonly List<Resource> items = new List<Resource>();

            public Tenant Tenant => null;
            public IQueryable<Resource> Query => items.AsQueryable();

            public Resource AddOrUpdate(Resource entity)
            {
                if (!items.Contains(entity))
                {
                    items.Add(entity);
                }

                return entity;
            }

            public void RemoveRange(List<Resource> entitiesToRemove) => entitiesToRemove.ForEach(Remove);
            public void Remove(Resource entityToRemove) => items.Remove(entityToRemove);
        }

        /// <summary>
        /// Tracking's value 1 matches the int stored in the test tenant's Features.
        /// </summary>
        private enum TrackedFeatures
        {
            None = 0,
            Tracking = 1
        }

        private class TrackedList : BaseResource
        {
        }

        private class TrackedItem : IBaseItem<TrackedList>
        {
            public int Id { get; set; }
            public int TenantId { get; set; }
            public Tenant Tenant { get; set; }
            /// <summary>
            /// The SharePoint item id that the action loads; Touched records it back as spItem.Id.
            /// </summary>
            public int ItemId { get; set; }
            public int ResourceId { get; set; }
            public TrackedList Resource { get; set; }
        }

        // Built without a logger; the items come from memory instead of the database.
        private class TouchAction : BaseItemsAction<TrackedItem, TrackedList, TrackedFeatures>
        {
            private readonly TrackedItem[] items;
            public readonly List<string> Touched = new List<string>();

            public TouchAction(IClientContextFactoryFactory factories, params TrackedItem[] items)
                : base(new DbContext("Data Source=unused.db"), factories, null)
            {
                this.items = items;
            }

            protected override TrackedFeatures RequiredFeatures => TrackedFeatures.Tracking;
            /// <summary>
            /// Ignores the DbSet and returns the items held in memory.
            /// </summary>
            public override IQueryable<TrackedItem> GetItemsQueryable(DbSet<TrackedItem> dbSet) => items.AsQueryable();
            /// <summary>
            /// Records resource URL#SharePoint item id for each item that the base hands over.
            /// </summary>
            public override void ProcessItem(TrackedItem dbItem, ListItem spItem) => Touched.Add(dbItem.Resource.ResourceUrl + "#" + spItem.Id);
        }

        // Runs interrupt before the second request of each context opened on the given web.
        private class InterruptingFactory : IClientContextFactory, IClientContextFactoryFactory
        {
            private readonly string web;
            private readonly Action interrupt;

            public InterruptingFactory(string web, Action interrupt)
            {
                this.web = web;
                this.interrupt = interrupt;
            }

            public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false)
            {
                var ctx = new ClientContext(webUrl);
                // Each context's handler captures its own counter, so each context on the web
                // counts its own requests.
                var requests = 0;
                // Only contexts on the given web get the hook, and the match ignores case and a
                // trailing slash.
                if (string.Equals(webUrl.TrimEnd('/'), web, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.ExecutingWebRequest += (s, e) =>
                    {
                        // Fires once, on the second request; later requests pass through.
                        if (++requests == 2)
                        {
                            interrupt();
                        }
                    };
                }

                return ctx;
            }

            public string GetCookieHeader(string webUrl) => null;
            public string GetAccessToken(string resource, string scope = null) => null;
            public NetworkCredential GetCredentials() => null;
            /// <summary>
            /// Every tenant gets this same factory.
            /// </summary>
            IClientContextFactory IClientContextFactoryFactory.Create(string tenantId) => this;
        }

        private class Spec : IFieldSpec
        {
            public Spec(string id, FieldType type, object additionalProps)
            {
                Id = id;
                Type = type;
                AdditionalProps = additionalProps;
                // Labels drop the first three characters of the id: MP_Notes gives Notes (en) for
                // 1033 and Notes (de) for 1031. An id shorter than three characters makes
                // Substring throw.
                Label = new MuiString { { 1033, id.Substring(3) + " (en)" }, { 1031, id.Substring(3) + " (de)" } };
            }

            public string Id { get; }
            public MuiString Label { get; }
            public FieldType Type { get; }
            public object AdditionalProps { get; }
        }

        private class ContextFactory : IClientContextFactory
        {
            /// <summary>
            /// Returns a plain context with no credentials. addFormsBasedAuthHeaders is ignored,
            /// and the other members give null.
            /// </summary>
            public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false) => new ClientContext(webUrl);
            public string GetCookieHeader(string webUrl) => null;
            public string GetAccessToken(string resource, string scope = null) => null;
            public NetworkCredential GetCredentials() => null;
        }
    }
}
