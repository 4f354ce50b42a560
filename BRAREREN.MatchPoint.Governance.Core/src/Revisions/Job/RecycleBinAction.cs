/*
 * Job action that moves unpublished revision items to the recycle bin once they are long past
 * their revision date. The query selects the items, and ProcessItem recycles each one and marks
 * its row deleted. In dev settings it also resyncs the revisions database at once.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Data.Entity;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions.Job
{
    public class RecycleBinAction : BaseItemsAction<RevisionsItem, RevisionsResource, GovernanceFeatures>
    {
        private readonly GovernanceDbContext db;
        private readonly EnvSettings envSettings;

        protected override GovernanceFeatures RequiredFeatures => GovernanceFeatures.Revisions;

        public RecycleBinAction(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory, ILogger logger, EnvSettings envSettings) : base(db, clientContextFactoryFactory, logger)
        {
            this.db = db;
            this.envSettings = envSettings;
        }
        public override IQueryable<RevisionsItem> GetItemsQueryable(DbSet<RevisionsItem> dbSet)
        {
            // The grace period is 30 days, or 1 minute in dev. For example, an item 31 days past
            // NextRevisionDate qualifies, while one 29 days past does not. Only resources with a
            // webhook subscription take part.
            return dbSet.
                Where(i =>
                    !i.IsPublished
                    && !i.IsDeleted
                    && i.NextRevisionDate < (envSettings.IsDev ? DbFunctions.AddMinutes(DateTime.UtcNow, -1) : DbFunctions.AddDays(DateTime.UtcNow, -30))
                    && !string.IsNullOrEmpty(i.Resource.WebHookSubscriptionId)
                );
        }

        public override void ProcessItem(RevisionsItem dbItem, ListItem spItem)
        {
            // Recycle returns a result that is filled only after ExecuteQuery, so Value is read
            // afterwards. If ExecuteQuery throws, the row is not changed.
            var recycleBinGuid = spItem.Recycle();
            spItem.Context.ExecuteQuery();
            dbItem.IsDeleted = true;
            dbItem.RecycleBinGuid = recycleBinGuid.Value;
            db.SaveChanges();
            if (envSettings.IsDev)
            {
                // Converts the row's TenantId key into the tenant's own identifier, which the
                // scoped database needs.
                var tenantId = db.Tenants.First(t => t.Id == dbItem.TenantId).TenantId;
                var resource = db.RevisionsResources.First(r => r.Id == dbItem.ResourceId);
                var scopedDb = new TenantScopedGovernanceDb(db, new TenantInfo { TenantId = tenantId });
                // Null is passed for the SharePoint item because it now sits in the recycle bin.
                RevisionsHelper.SyncItem(scopedDb, resource, null, dbItem.ItemId, true, envSettings.IsOnPrem);
            }
        }
    }
}
