/*
 * Tests the revisions feature against a test SharePoint list and database. It covers the enable,
 * get, sync, update and disable actions, the notifications lookup, the webhook callback, the
 * unpublish and recycle-bin actions, the maintenance runner, and the interval arithmetic in
 * RevisionsHelper.GetDiff. Each test seeds rows through StoredResource or Row, runs one action,
 * and then reads the outcome back through a context from Fresh or from the SharePoint item itself.
 * Strategy.Calls collects the outgoing webhook requests, so tests check subscribing and
 * unsubscribing by matching and counting those calls.
 */
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using BRAREREN.MatchPoint.Governance.Core.Revisions.Job;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

namespace BRAREREN.MatchPoint.Governance.Core.Tests
{
    // Actions built as ApiServiceApplication and the revisions timer job build them, executed directly
    // (behind the service application's licence check).
    public class RevisionsTests : GovernanceTestBase
    {
        /// <summary>
        /// Captured once as a UTC date. Every seeded and expected date is a whole-day offset from
        /// it, so equality checks need no time-of-day tolerance.
        /// </summary>
        private static readonly DateTime Today = DateTime.UtcNow.Date;

        /// <summary>
        /// Enable and Disable use this subscriber, and the maintenance runner gets it from a
        /// factory that ignores the tenant id. It carries the revisions callback URL, which the
        /// enable test finds in the recorded call.
        /// </summary>
        private IWebHookSubscriber RevisionsSubscriber => Subscriber(new RevisionsWebHookCallbackUrlProvider(new CallbackBaseUrl()));

        /// <summary>
        /// The list-level interval of 30 days is the default that the sync and interval tests
        /// compare against.
        /// </summary>
        private RevisionsResource StoredResource() => Store(Db.RevisionResources, new RevisionsResource { RevisionInterval = 30 });

        /// <summary>
        /// Seeds a row whose last revision is exactly 30 days before next, matching the stored
        /// interval. For example, next = Today+10 gives last = Today-20.
        /// </summary>
        private void Row(RevisionsResource resource, int itemId, DateTime next, bool published = false, bool deleted = false) =>
            Db.RevisionItems.AddOrUpdate(new RevisionsItem { ResourceId = resource.Id, ItemId = itemId, LastRevisionDate = next.AddDays(-30), NextRevisionDate = next, IsPublished = published, IsDeleted = deleted });

        [Fact]
        public void Enable_PreparesTheListStoresTheIntervalSubscribesAndSyncsTheItems()
        {
            // The enable action receives the interval of 30 as a plain argument alongside the web
            // URL and list id.
            var result = new EnableRevisionsAction(Log, Roles, Factory, new SharePointHelper(Factory), Db, RevisionsSubscriber, WebUrl, ListId.ToString(), 30, new EnvSettings()).Execute();

            Assert.Equal((true, 30), (result.IsEnabled, result.RevisionInterval));
            // Enabling must make the next-revision and published fields read-only on the list.
            var fields = Item(Draft).ParentList.Fields;
            Assert.True(fields.GetByInternalNameOrTitle(Constants.NextRevisionDateFieldInternalName).ReadOnlyField);
            Assert.True(fields.GetByInternalNameOrTitle(Constants.IsPublishedFieldInternalName).ReadOnlyField);
            // Exactly one outgoing request is expected, and it targets the revisions webhook
            // endpoint.
            Assert.Contains("Api.svc/governance/revisions/webhooks", Assert.Single(Strategy.Calls));
            // Item rows appear only after Execute has returned, so the test polls until both list
            // items, Draft and Published, have rows.
            WaitFor(() => { using var d = Fresh(); return d.RevisionsItems.Count() == 2; });
            using var db = Fresh();
            Assert.Equal(30, db.RevisionsResources.Single().RevisionInterval);
        }

        [Fact]
        public void Get_ReportsTheStoredInterval()
        {
            StoredResource();

            var result = new GetRevisionsResourceAction(Log, Roles, Factory, Db, Db.RevisionResources, WebUrl, ListId.ToString()).Execute();

            Assert.Equal((true, 30), (result.IsEnabled, result.RevisionInterval));
        }

        [Fact]
        public void Sync_SeedsTheDatesFromTheListIntervalOnItemAndRow()
        {
            AddGovernanceFields();
            StoredResource();

            // RevisionsHelper.SyncItems is passed in as the sync delegate, so this runs the same
            // sync that the enable action triggers.
            new SyncRevisionsItemsAction(Log, Roles, Factory, Db, Db.RevisionResources, RevisionsHelper.SyncItems, WebUrl, ListId.ToString(), new EnvSettings()).Execute();

            using var db = Fresh();
            var rows = db.RevisionsItems.ToDictionary(i => i.ItemId);
            var draft = rows[Draft];
            // The seeded gap equals the stored list interval of 30 days.
            Assert.Equal(TimeSpan.FromDays(30), draft.NextRevisionDate - draft.LastRevisionDate);
            Assert.Equal(draft.NextRevisionDate, Item(Draft)[Constants.NextRevisionDateFieldInternalName]);
            // IsPublished mirrors each item's state in SharePoint: false for Draft and true for
            // Published.
            Assert.Equal((false, true), (draft.IsPublished, rows[Published].IsPublished));
        }

        [Fact]
        public void UpdateItem_WritesTheNewDateToItemAndRow()
        {
            AddGovernanceFields();
            // A row for Draft must exist before the update action can change it.
            RevisionsHelper.SyncItems(Db, StoredResource(), Item(Draft).ParentList, false, Log);
            var next = Today.AddDays(5);
            // The payload is round-tripped through JSON, the form in which API changes arrive.
            var changes = JsonConvert.DeserializeObject<RevisionItemChanges>(JsonConvert.SerializeObject(new { ItemId = Draft, NextRevisionDate = next }));

            var result = new UpdateRevisionsItemAction(Log, Roles, Factory, Db, WebUrl, ListId.ToString(), changes, "i:0#.w|editor", new EnvSettings()).Execute();

            Assert.Equal(next, result.NextRevisionDate);
            Assert.Equal(next, Item(Draft)[Constants.NextRevisionDateFieldInternalName]);
            using var db = Fresh();
            Assert.Equal(next, db.RevisionsItems.Single(i => i.ItemId == Draft).NextRevisionDate);
        }

        [Fact]
        public void Notifications_CountItemsDueWithinThirtyDaysForUsersWhoMayEdit()
        {
            var resource = StoredResource();
            // Row 1, due in 10 days, falls inside the 30-day window. Row 2, at 60 days, does not.
            // Row 3 falls inside but is deleted, so the expected count is 1.
            Row(resource, 1, Today.AddDays(10));
            Row(resource, 2, Today.AddDays(60));
            Row(resource, 3, Today.AddDays(5), deleted: true);

            var found = new GetListNotificationsForUrlAction(Log, Db, Factory, new SharePointHelper(Factory), "i:0#.w|editor", WebUrl).Execute();

            var notification = Assert.Single(found);
            Assert.Equal((ListId, ListUrl, 1), (notification.ListId, notification.ListUrl, notification.Count));
            // A login without edit rights on the list gets no notifications at all.
            Assert.Empty(new GetListNotificationsForUrlAction(Log, Db, Factory, new SharePointHelper(Factory), "reader", WebUrl).Execute());
        }

        [Fact]
        public void Disable_UnsubscribesSoTheRevisionsJobLeavesTheListAlone()
        {
            AddGovernanceFields();
            // This published, overdue row is exactly what the unpublish job acts on in
            // UnpublishJob_UnpublishesPublishedItemsPastTheirRevisionDate.
            Row(StoredResource(), Published, Today.AddDays(-1), published: true);

            Assert.True(new DisableRevisionsResourceAction(Log, Roles, Factory, Db, Db.RevisionResources, RevisionsSubscriber, WebUrl, ListId.ToString()).Execute());
            // Running the job after disabling proves the unsubscribe alone takes the list out of
            // its reach.
            new RevisionUnpublishAction(Context, Factory, Log, new EnvSettings()).Execute().Wait();

            // The sole outgoing call is the subscription DELETE.
            Assert.StartsWith("DELETE ", Assert.Single(Strategy.Calls));
            // A minor version of 0 means the item is still on its published major version.
            Assert.Equal(0, Item(Published).File.MinorVersion);
        }

        [Fact]
        public void WebHook_SyncsChangedItemsAndDropsTheRowsOfDeletedOnes()
        {
            AddGovernanceFields();
            var resource = StoredResource();
            // Draft gets a row and is then recycled, so the callback finds the item gone from the
            // list.
            Row(resource, Draft, Today.AddDays(10));
            var draft = Item(Draft);
            draft.Recycle();
            draft.Context.ExecuteQuery();

            new WebHookCallbackAction<RevisionsItem, RevisionsResource>(Log, Context, Factory, null, Notification(resource), Context.RevisionsResources,
                (db, r, spItem, spItemId, changes) => RevisionsHelper.SyncItem(db, r, spItem, spItemId, changes, false, true), FarmId).Execute();

            using var fresh = Fresh();
            // The Draft row is dropped, and the Published item, which had no row, now has one with
            // IsPublished true.
            Assert.True(fresh.RevisionsItems.Single().IsPublished);
            Assert.Equal(Published, fresh.RevisionsItems.Single().ItemId);
        }

        [Fact]
        public void UnpublishJob_UnpublishesPublishedItemsPastTheirRevisionDate()
        {
            AddGovernanceFields();
            Row(StoredResource(), Published, Today.AddDays(-1), published: true);

            new RevisionUnpublishAction(Context, Factory, Log, new EnvSettings()).Execute().Wait();

            var item = Item(Published);
            // A non-zero minor version shows the item went back to draft, and its published field
            // is cleared as well.
            Assert.NotEqual(0, item.File.MinorVersion);
            Assert.Equal(false, item[Constants.IsPublishedFieldInternalName]);
        }

        [Fact]
        public void RecycleBinJob_RecyclesItemsLeftUnpublishedThirtyDaysAndMarksTheirRow()
        {
            // The row is unpublished and its next date is 40 days past, beyond the thirty days the
            // job waits.
            Row(StoredResource(), Draft, Today.AddDays(-40));

            new RecycleBinAction(Context, Factory, Log, new EnvSettings()).Execute().Wait();

            // Fetching a recycled item throws ServerException.
            Assert.Throws<ServerException>(() => Item(Draft));
            using var db = Fresh();
            var row = db.RevisionsItems.Single();
            Assert.True(row.IsDeleted);
            // The row keeps a recycle-bin id alongside the IsDeleted flag.
            Assert.NotNull(row.RecycleBinGuid);
        }

        [Fact]
        public void MaintenanceRunner_RecordsAnErrorForAListThatNoLongerExists()
        {
            // The resource points at a site with no list, and its subscription expires in 2 days,
            // inside the runner's renewal window.
            Store(Db.RevisionResources, new RevisionsResource(), "http://sp.test/sites/gone/docs", expiresInDays: 2);

            var jobs = new RevisionsMaintenanceJobRunner(Log, Context, tenantId => RevisionsSubscriber, Factory).Run().Result;

            // One job is reported, with 0 items processed and 1 failed. No webhook request is
            // made, and an unarchived maintenance error row is stored.
            Assert.Equal((0, 1), (Assert.Single(jobs).ItemsProcessed, jobs[0].ItemsFailed));
            Assert.Empty(Strategy.Calls);
            using var db = Fresh();
            Assert.False(Assert.Single(db.RevisionsResourceMaintenanceErrors).IsArchived);
        }

        // The revision interval rules.

        [Fact]
        public void FirstSync_WithoutAnIntervalCountsTheDefaultFromTheLastMajorVersion()
        {
            // An interval of 0 falls back to the 365-day default counted from the last major
            // version. For example, lastMajor = Today-1 gives next = Today+364, and the SharePoint
            // item gets the same date.
            var lastMajor = Today.AddDays(-1);

            var diff = RevisionsHelper.GetDiff(new RevisionsItem(), new ApiRevisionsItem { IsPublished = true }, 0, false, lastMajor);

            Assert.Equal((lastMajor, lastMajor.AddDays(365)), (diff.DbItem.LastRevisionDate, diff.DbItem.NextRevisionDate));
            Assert.Equal(diff.DbItem.NextRevisionDate, diff.SpItem.NextRevisionDate);
        }

        [Fact]
        public void FirstSync_OfAnItemUntouchedForTenMonthsMakesItDueInTwo()
        {
            // The last major version is two years old and the interval is 30, yet the expected
            // next date is Today plus two months rather than lastMajor+30.
            var diff = RevisionsHelper.GetDiff(new RevisionsItem(), new ApiRevisionsItem(), 30, false, Today.AddYears(-2));

            Assert.Equal(Today.AddMonths(2), diff.DbItem.NextRevisionDate.Value.Date);
        }

        [Fact]
        public void FirstSync_ClearsTheLastRevisionOnlyOnAListWhoseVersionHistoryWasOffBefore()
        {
            AddGovernanceFields();
            // Published was last modified 20 days ago, and the list root folder is flagged as
            // having had version history off before revisions.
            SetFields(Published, ("Modified", Today.AddDays(-20)));
            var list = Item(Draft).ParentList;
            list.RootFolder.Properties[Constants.IsVersionHistoryDisabledBeforeRevisionsProperty] = true;
            list.RootFolder.Update();
            list.Context.ExecuteQuery();

            RevisionsHelper.SyncItems(Db, StoredResource(), list, false, Log);
            var diff = RevisionsHelper.GetDiff(new RevisionsItem(), new ApiRevisionsItem { IsPublished = true }, 0, false, Today.AddDays(-20));

            using var db = Fresh();
            // On the flagged list, sync sets the last revision to today. The bare GetDiff call
            // with the same modified date keeps Today-20 instead.
            Assert.Equal(Today, db.RevisionsItems.Single(i => i.ItemId == Published).LastRevisionDate.Value.Date);
            Assert.Equal(Today.AddDays(-20), diff.DbItem.LastRevisionDate);
        }

        [Fact]
        public void AnItemInterval_MovesTheNextDateFromTheLastRevision()
        {
            // An item interval of 10 overrides the list's 30: next = last+10 = Today+7, written to
            // both the row and the SharePoint item.
            var last = Today.AddDays(-3);
            var db = new RevisionsItem { LastRevisionDate = last, NextRevisionDate = last.AddDays(30), IsPublished = true };

            var diff = RevisionsHelper.GetDiff(db, new ApiRevisionsItem { LastRevisionDate = last, NextRevisionDate = last.AddDays(30), RevisionInterval = 10, IsPublished = true }, 30);

            Assert.Equal((10, last.AddDays(10)), (diff.DbItem.RevisionInterval, diff.DbItem.NextRevisionDate));
            Assert.Equal(last.AddDays(10), diff.SpItem.NextRevisionDate);
        }

        [Fact]
        public void AnItemIntervalSetWithARevision_CountsTheNextDateWithTheNewInterval()
        {
            var last = Today.AddDays(-3);
            var db = new RevisionsItem { LastRevisionDate = last, NextRevisionDate = last.AddDays(30), IsPublished = true };

            // The incoming LastRevisionDate of Today marks a new revision, so next is counted from
            // the new last date plus the item's 10 days, not from Today-3.
            var diff = RevisionsHelper.GetDiff(db, new ApiRevisionsItem { LastRevisionDate = Today, NextRevisionDate = last.AddDays(30), RevisionInterval = 10, IsPublished = true }, 30);

            Assert.Equal(10, diff.DbItem.RevisionInterval);
            Assert.Equal(diff.DbItem.LastRevisionDate.Value.AddDays(10), diff.DbItem.NextRevisionDate);
        }
    }
}
