/*
 * Runs the publishing feature end to end against the in-memory SharePoint and SQLite store from
 * GovernanceTestBase. The Enable, Get, Sync and Disable actions are built with the base's factory,
 * roles, tenant-scoped database and recording subscriber, then executed directly. Webhook tests
 * feed a notification built for the stored resource into the callback action. Job tests seed item
 * fields and PublishingItems rows before running the publish, unpublish and maintenance actions.
 * Results are read back from SharePoint through Item and from a Fresh context, and the last tests
 * pin the handshake, the due-date query and two refusal paths.
 */
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Publishing.Job;
using Microsoft.SharePoint.Client;
using Xunit;

namespace BRAREREN.MatchPoint.Governance.Core.Tests
{
    // Actions built as ApiServiceApplication builds them and executed directly, behind its licence check.
    public class PublishingTests : GovernanceTestBase
    {
        /// <summary>
        /// A new subscriber per use, all sharing the base's recording strategy; its callback URL
        /// gets the publishing route.
        /// </summary>
        private IWebHookSubscriber PublishingSubscriber => Subscriber(new PublishingWebHookCallbackUrlProvider(new CallbackBaseUrl()));

        /// <summary>
        /// Stores a publishing resource for the test library with subscription sub-0, as if Enable
        /// had already run.
        /// </summary>
        private PublishingResource StoredResource() => Store(Db.PublishingResources, new PublishingResource());

        [Fact]
        public void Enable_PreparesTheListStoresTheResourceSubscribesAndSyncsTheItems()
        {
            var result = new EnablePublishingAction(Log, Roles, Factory, new SharePointHelper(Factory), Db, PublishingSubscriber, WebUrl, ListId.ToString()).Execute();

            Assert.True(result.IsEnabled);
            var list = Item(Draft).ParentList;
            // Enable is expected to turn on minor versions, limit drafts to their authors, and add
            // the governance columns with the published flag defaulting to 0.
            Assert.True(list.EnableMinorVersions);
            Assert.Equal(DraftVisibilityType.Author, list.DraftVersionVisibility);
            Assert.Equal("0", list.Fields.GetByInternalNameOrTitle(Constants.IsPublishedFieldInternalName).DefaultValue);
            Assert.Equal("DateTime", list.Fields.GetByInternalNameOrTitle(Constants.UnpublishDateFieldInternalName).TypeAsString);
            // Exactly one subscription POST is made; the strategy numbers it sub-1, the id then
            // stored on the resource.
            var call = Assert.Single(Strategy.Calls);
            Assert.StartsWith($"POST {WebUrl}/_api/web/lists('{ListId}')/subscriptions", call);
            Assert.Contains("Api.svc/governance/publishing/webhooks", call);
            using var db = Fresh();
            var resource = db.PublishingResources.Single();
            Assert.Equal((ListUrl, ListId.ToString(), "sub-1"), (resource.ResourceUrl, resource.ResourceId, resource.WebHookSubscriptionId));
            // The items are synced in a background task, so the test polls a fresh context until
            // both files have rows.
            WaitFor(() => { using var d = Fresh(); return d.PublishingItems.Count() == 2; });
        }

        [Fact]
        public void Get_ReportsTheStoredResource()
        {
            StoredResource();

            var result = new GetPublishingResourceAction(Log, Roles, Factory, Db, Db.PublishingResources, WebUrl, ListId.ToString()).Execute();

            Assert.True(result.IsEnabled);
        }

        [Fact]
        public void Sync_AlignsTheFlagWithTheVersionsAndStoresTheDates()
        {
            AddGovernanceFields();
            var publishDate = DateTime.UtcNow.AddDays(3).Date;
            // The draft gets a publish date three days ahead and an explicit false flag.
            SetFields(Draft, (Constants.PublishDateFieldInternalName, publishDate), (Constants.IsPublishedFieldInternalName, false));
            StoredResource();

            // The sync step is passed in as a delegate; this one forwards to
            // PublishingHelper.SyncItems.
            new SyncPublishingItemsAction(Log, Roles, Factory, Db, Db.PublishingResources,
                (governanceDb, resource, list, isDev, logger) => PublishingHelper.SyncItems(governanceDb, resource, list, isDev, null, logger),
                WebUrl, ListId.ToString(), new EnvSettings()).Execute();

            // Sync is expected to set the flag on the published file to match its version and fill
            // in a publish date.
            Assert.Equal(true, Item(Published)[Constants.IsPublishedFieldInternalName]);
            Assert.NotNull(Item(Published)[Constants.PublishDateFieldInternalName]);
            using var db = Fresh();
            var rows = db.PublishingItems.ToDictionary(i => i.ItemId);
            // The draft's row keeps the date set on the item and stays unpublished.
            Assert.Equal((publishDate, false), (rows[Draft].PublishDate, rows[Draft].IsPublished));
            Assert.True(rows[Published].IsPublished);
        }

        [Fact]
        public void Sync_TakesThePublishDateFromTheNewestVersion()
        {
            AddGovernanceFields();
            // Modified is set 20 days back before publishing, so the assertion below shows the
            // publish date comes from the newest version, not from the older Modified value.
            SetFields(Draft, ("Modified", DateTime.UtcNow.AddDays(-20)));
            var item = Item(Draft);
            item.File.Publish("");
            item.Context.ExecuteQuery();

            PublishingHelper.SyncItem(Db, StoredResource(), Item(Draft), Draft, null);

            Assert.True((DateTime)Item(Draft)[Constants.PublishDateFieldInternalName] > DateTime.UtcNow.AddDays(-1));
        }

        [Fact]
        public void Disable_UnsubscribesAndClearsTheStoredSubscription()
        {
            StoredResource();

            Assert.True(new DisablePublishingResourceAction(Log, Roles, Factory, Db, Db.PublishingResources, PublishingSubscriber, WebUrl, ListId.ToString()).Execute());

            // The DELETE targets the stored id sub-0 with an empty body, hence the trailing space.
            Assert.Equal($"DELETE {WebUrl}/_api/web/lists('{ListId}')/subscriptions('sub-0') ", Assert.Single(Strategy.Calls));
            using var db = Fresh();
            // The resource row stays but loses its subscription id, and Get then reports it
            // disabled.
            Assert.Null(db.PublishingResources.Single().WebHookSubscriptionId);
            Assert.False(new GetPublishingResourceAction(Log, Roles, Factory, Db, Db.PublishingResources, WebUrl, ListId.ToString()).Execute().IsEnabled);
        }

        [Fact]
        public void WebHook_SyncsTheChangedItemsAndKeepsTheChangeToken()
        {
            AddGovernanceFields();
            var resource = StoredResource();
            var item = Item(Draft);
            item.File.Publish("");
            item.Context.ExecuteQuery();

            // A null validation token means a real notification rather than a handshake; the
            // callback answers an empty string.
            var result = new WebHookCallbackAction<PublishingItem, PublishingResource>(Log, Context, Factory, null, Notification(resource),
                Context.PublishingResources, PublishingHelper.SyncItem, FarmId).Execute();

            Assert.Equal(string.Empty, result);
            Assert.Equal(true, Item(Draft)[Constants.IsPublishedFieldInternalName]);
            using var db = Fresh();
            Assert.True(db.PublishingItems.Single(i => i.ItemId == Draft).IsPublished);
            // A change token is stored on the resource after the run.
            Assert.NotNull(db.PublishingResources.Single().ChangeToken);
        }

        [Fact]
        public void WebHook_KeepsTheChangeTokenWhenAnItemFailsSoItsChangeIsReadAgain()
        {
            AddGovernanceFields();
            var resource = StoredResource();
            var item = Item(Draft);
            item.File.Publish("");
            item.Context.ExecuteQuery();

            // The first run's sync delegate always throws, so the action fails; the second run,
            // with the real sync, is expected to pick up the same change the failed run did not
            // finish.
            Assert.ThrowsAny<Exception>(() => new WebHookCallbackAction<PublishingItem, PublishingResource>(Log, Context, Factory, null, Notification(resource),
                Context.PublishingResources, (db, r, spItem, id, changes) => throw new InvalidOperationException("sync failed"), FarmId).Execute());
            new WebHookCallbackAction<PublishingItem, PublishingResource>(Log, Context, Factory, null, Notification(resource),
                Context.PublishingResources, PublishingHelper.SyncItem, FarmId).Execute();

            using var fresh = Fresh();
            Assert.True(fresh.PublishingItems.Single(i => i.ItemId == Draft).IsPublished);
        }

        [Fact]
        public void PublishJob_PublishesDueDraftsAndDropsAnEarlierUnpublishDate()
        {
            AddGovernanceFields();
            var resource = StoredResource();
            var publishDate = DateTime.UtcNow.AddHours(-1);
            // The draft is due, its publish date an hour ago, and has an unpublish date one day
            // earlier, which the job is expected to clear.
            SetFields(Draft, (Constants.PublishDateFieldInternalName, publishDate), (Constants.UnpublishDateFieldInternalName, publishDate.AddDays(-1)), (Constants.IsPublishedFieldInternalName, false));
            // The due-date query reads PublishingItems, so a row is seeded alongside the item
            // fields.
            Db.PublishingItems.AddOrUpdate(new PublishingItem { ResourceId = resource.Id, ItemId = Draft, PublishDate = publishDate, UnpublishDate = publishDate.AddDays(-1) });

            // Execute returns a task; Wait blocks until the job finishes.
            new PublishAction(Context, Factory, Log).Execute().Wait();

            var item = Item(Draft);
            // Minor version 0 means the file now has a published major version.
            Assert.Equal(0, item.File.MinorVersion);
            Assert.Equal(true, item[Constants.IsPublishedFieldInternalName]);
            Assert.Null(item[Constants.UnpublishDateFieldInternalName]);
        }

        [Fact]
        public void UnpublishJob_UnpublishesItemsPastTheirUnpublishDate()
        {
            AddGovernanceFields();
            var resource = StoredResource();
            var unpublishDate = DateTime.UtcNow.AddHours(-1);
            // The published file's unpublish date passed an hour ago and its publish date a day
            // before that.
            SetFields(Published, (Constants.PublishDateFieldInternalName, unpublishDate.AddDays(-1)), (Constants.UnpublishDateFieldInternalName, unpublishDate), (Constants.IsPublishedFieldInternalName, true));
            Db.PublishingItems.AddOrUpdate(new PublishingItem { ResourceId = resource.Id, ItemId = Published, PublishDate = unpublishDate.AddDays(-1), UnpublishDate = unpublishDate, IsPublished = true });

            new UnpublishAction(Context, Factory, Log).Execute().Wait();

            var item = Item(Published);
            // A non-zero minor version means the file went back to a draft.
            Assert.NotEqual(0, item.File.MinorVersion);
            Assert.Equal(false, item[Constants.IsPublishedFieldInternalName]);
            Assert.Null(item[Constants.PublishDateFieldInternalName]);
        }

        [Fact]
        public void MaintenanceRunner_RenewsSubscriptionsThatExpireSoon()
        {
            // An expiry two days out is expected to trigger renewal; afterwards the new expiry
            // must lie more than 80 days ahead.
            Store(Db.PublishingResources, new PublishingResource(), expiresInDays: 2);

            // The subscriber factory ignores the tenant id and returns the recording subscriber.
            var jobs = new PublishingMaintenanceJobRunner(Log, Context, tenantId => PublishingSubscriber, Factory).Run().Result;

            Assert.Equal(1, Assert.Single(jobs).ItemsProcessed);
            // Renewal deletes the old subscription, then posts a new one; with two calls recorded
            // the POST gets sub-2.
            Assert.Equal(new[] { "DELETE", "POST" }, Strategy.Calls.Select(c => c.Split(' ')[0]));
            using var db = Fresh();
            var resource = db.PublishingResources.Single();
            Assert.Equal("sub-2", resource.WebHookSubscriptionId);
            Assert.True(resource.WebHookExpirationDate > DateTime.UtcNow.AddDays(80));
            // The run is also logged as a maintenance job with a completion date.
            Assert.NotNull(db.PublishingMaintenanceJobs.Single().CompletedDate);
        }

        // The rules the jobs rest on.

        [Fact]
        public void WebHookHandshake_EchoesTheValidationToken()
        {
            // A non-null validation token with no body is the subscription handshake.
            var action = new WebHookCallbackAction<PublishingItem, PublishingResource>(Log, Context, Factory, "token-42", null, Context.PublishingResources, PublishingHelper.SyncItem, FarmId);

            Assert.Equal("token-42", action.Execute());
        }

        [Fact]
        public void PublishDates_SelectUnpublishedItemsWhosePublishDateHasPassedUnlessAnUnpublishDateAfterItHasPassedToo()
        {
            var resource = StoredResource();
            var now = DateTime.UtcNow;
            // Local helper writing one row per case straight into the tenant-scoped table.
            void Row(int id, DateTime? publish, DateTime? unpublish, bool published = false) =>
                Db.PublishingItems.AddOrUpdate(new PublishingItem { ResourceId = resource.Id, ItemId = id, PublishDate = publish, UnpublishDate = unpublish, IsPublished = published });
            // Expected due: 1 (publish passed, no unpublish), 4 (unpublish passed but lies before
            // publish), 5 (unpublish still ahead). Not due: 2 (publish ahead), 3 (unpublish passed
            // after publish), 6 (already published).
            Row(1, now.AddDays(-1), null);
            Row(2, now.AddDays(1), null);
            Row(3, now.AddDays(-2), now.AddDays(-1));
            Row(4, now.AddDays(-1), now.AddDays(-2));
            Row(5, now.AddDays(-1), now.AddDays(1));
            Row(6, now.AddDays(-1), null, published: true);

            // Only the query is checked here, not what the job does with the items it returns.
            var due = new PublishAction(Context, Factory, Log).GetItemsQueryable(Context.PublishingItems).Select(i => i.ItemId).OrderBy(i => i);

            Assert.Equal(new[] { 1, 4, 5 }, due);
        }

        [Fact]
        public void AListThatDoesNotExist_FailsEnableWithoutStoringOrSubscribing()
        {
            // A fresh Guid names a list that does not exist on the site.
            var action = new EnablePublishingAction(Log, Roles, Factory, new SharePointHelper(Factory), Db, PublishingSubscriber, WebUrl, Guid.NewGuid().ToString());

            Assert.ThrowsAny<Exception>(() => action.Execute());

            // After the failure no subscription call was made and no resource row remains.
            Assert.Empty(Strategy.Calls);
            using var db = Fresh();
            Assert.Empty(db.PublishingResources);
        }

        [Fact]
        public void ATenantWithoutPublishing_IsRefusedBeforeTheListIsTouched()
        {
            // Leaves only Revisions among the tenant's features, so Publishing is off.
            Db.Tenant.Features = (int)GovernanceFeatures.Revisions;

            var error = Assert.ThrowsAny<Exception>(() => new EnablePublishingAction(Log, Roles, Factory, new SharePointHelper(Factory), Db, PublishingSubscriber, WebUrl, ListId.ToString()).Execute());

            Assert.Contains("Publishing feature is not enabled", error.Message);
            // The list gains no governance column, so the feature check is expected to run before
            // any list change.
            Assert.False(Item(Draft).ParentList.Fields.Any(f => f.InternalName == Constants.IsPublishedFieldInternalName));
        }
    }
}
