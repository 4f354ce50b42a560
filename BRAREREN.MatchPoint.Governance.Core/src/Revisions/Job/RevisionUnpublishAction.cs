/*
 * Job action that unpublishes revision items whose NextRevisionDate has passed. For each item it
 * clears the IsPublished field and unpublishes the file. Failures are only logged, so the dev-only
 * resync still runs. In dev, the item is fetched again and passed through
 * RevisionsHelper.SyncItem.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Data.Entity;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions.Job
{
    public class RevisionUnpublishAction : BaseItemsAction<RevisionsItem, RevisionsResource, GovernanceFeatures>
    {
        private readonly GovernanceDbContext db;
        private readonly EnvSettings envSettings;
        /// <summary>
        /// Keeps its own copy of the logger that is also handed to the base class.
        /// </summary>
        private ILogger logger;

        protected override GovernanceFeatures RequiredFeatures => GovernanceFeatures.Revisions;

        public RevisionUnpublishAction(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory, ILogger logger, EnvSettings envSettings) : base(db, clientContextFactoryFactory, logger)
        {
            logger.LogTrace("Create Revisions Unpublishing Action");
            this.logger = logger;
            this.db = db;
            this.envSettings = envSettings;
        }

        public override IQueryable<RevisionsItem> GetItemsQueryable(DbSet<RevisionsItem> dbSet)
        {
            return dbSet.
                Where(i =>
                    !i.IsDeleted
                    && i.IsPublished
                    && i.NextRevisionDate < DateTime.UtcNow
                    && !string.IsNullOrEmpty(i.Resource.WebHookSubscriptionId)
                );
        }
        public override void ProcessItem(RevisionsItem dbItem, ListItem spItem)
        {
            logger.LogTrace($"RevisionUnpublishAction: Sending item for unpublishing: SPItem item {spItem.Id} coresponding item in DB is {dbItem.Id} Resource Id {dbItem.ResourceId}");
            try
            {
                // The flag write and SystemUpdate are only queued. They reach SharePoint in
                // UnpublishListItem's ExecuteQuery together with the unpublish.
                spItem[Constants.IsPublishedFieldInternalName] = false;
                spItem.SystemUpdate();
                PublishingHelper.UnpublishListItem(spItem, logger);
                logger.LogTrace($"RevisionUnpublishAction: Unpublished Item: SPItem item {spItem.Id} coresponding item in DB is {dbItem.Id} Resource Id {dbItem.ResourceId}");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

            if (envSettings.IsDev)
            {
                // Fetches a fresh item by id so the sync sees the state after unpublishing, not
                // the values cached on spItem.
                var spItemNew = spItem.ParentList.GetItemById(spItem.Id);
                spItem.Context.Load(spItemNew);
                spItem.Context.ExecuteQuery();
                var tenantId = db.Tenants.First(t => t.Id == dbItem.TenantId).TenantId;
                var resource = db.RevisionsResources.First(r => r.Id == dbItem.ResourceId);
                var scopedDb = new TenantScopedGovernanceDb(db, new TenantInfo { TenantId = tenantId });
                RevisionsHelper.SyncItem(scopedDb, resource, new SpRevisionItem(spItemNew), spItemNew.Id, true, envSettings.IsOnPrem);
            }
        }
    }
}
