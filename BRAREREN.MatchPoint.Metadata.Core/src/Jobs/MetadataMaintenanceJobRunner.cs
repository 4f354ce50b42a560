/*
 * Plugs metadata resources into the shared maintenance job runner. The base class gets the
 * unscoped context, and for each tenant this class supplies a tenant-scoped database and the
 * object created by IMetadataActivatorFactory as the web hook subscriber.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class MetadataMaintenanceJobRunner 
        : BaseMaintenanceJobRunner<Resource, MetadataResourceMaintenanceError, MetadataMaintenanceJob, MetadataTenantMaintenanceJob>
    {
        private readonly MetadataDbContext db;
        private readonly IMetadataActivatorFactory metadataActivatorFactory;

        public MetadataMaintenanceJobRunner(
            ILogger logger,
            MetadataDbContext db,
            IMetadataActivatorFactory metadataActivatorFactory) : base(logger, db)
        {
            this.db = db;
            this.metadataActivatorFactory = metadataActivatorFactory;
        }

        protected override ITenantScopedMaintenanceJobsDb<Resource, MetadataResourceMaintenanceError, MetadataMaintenanceJob, MetadataTenantMaintenanceJob> CreateTenantScopedDb(string tenantId)
        {
            // A new scoped wrapper is built on each call, all over the same shared context.
            return new TenantScopedMetadataDb(db, new TenantInfo { TenantId = tenantId });
        }

        protected override ISubscribeWebHook<Resource> CreateWebHookSubscriber(string tenantId)
        {
            return metadataActivatorFactory.Create(tenantId);
        }

        protected override IQueryable<Resource> GetBaseQuery()
        {
            // Resources whose assignment was marked as deleted, as DeleteUrlAssignment does, are
            // left out, so maintenance skips deactivated containers.
            return db.Resources.Where(r => r.UrlAssignment.IsDeleted == false);
        }
    }
}
