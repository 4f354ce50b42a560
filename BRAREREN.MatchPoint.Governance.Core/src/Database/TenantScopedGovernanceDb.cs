/*
 * Builds tenant-bound access to governance tables: the base class is given the context and the
 * tenant id, and each table used here is wrapped through its CreateEntityWrapper. The class
 * implements the maintenance-jobs interface twice, once with Publishing types and once with
 * Revisions types. Each version of Resources, MaintenanceErrors, AddOrUpdateMaintenanceError and
 * GetMaintenanceDbContext goes to that feature's own wrappers. The error wrappers are private and
 * reached only through those interface members.
 */
using System.Linq;
using System.Linq.Expressions;

using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;

namespace BRAREREN.MatchPoint.Governance.Core.Database
{
    /// <summary>
    /// The two closed forms of one generic interface have members that differ only in type, so they
    /// can only be implemented explicitly, as done below.
    /// </summary>
    public class TenantScopedGovernanceDb : BaseTenantScopedDb<GovernanceDbContext>,
        ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob>,
        ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>
    {

        /// <summary>
        /// The resource, item and tenant job wrappers are public fields, set once in the
        /// constructor.
        /// </summary>
        public readonly ITenantScopedEntityWrapper<PublishingResource> PublishingResources;
        public readonly ITenantScopedEntityWrapper<PublishingItem> PublishingItems;
        public readonly ITenantScopedEntityWrapper<PublishingTenantMaintenanceJob> PublishingMaintenanceJobs;
        /// <summary>
        /// Callers can reach this wrapper only through the Publishing interface members below.
        /// </summary>
        private readonly ITenantScopedEntityWrapper<PublishingResourceMaintenanceError> publishingResourceMaintenanceErrors;

        public readonly ITenantScopedEntityWrapper<RevisionsResource> RevisionResources;
        public readonly ITenantScopedEntityWrapper<RevisionsItem> RevisionItems;
        public readonly ITenantScopedEntityWrapper<RevisionsTenantMaintenanceJob> RevisionsMaintenanceJobs;
        private readonly ITenantScopedEntityWrapper<RevisionsResourceMaintenanceError> revisionsResourceMaintenanceErrors;

        /// <summary>
        /// tenantInfo must not be null, because its TenantId is read before the base constructor
        /// runs.
        /// </summary>
        public TenantScopedGovernanceDb(GovernanceDbContext dbContext, TenantInfo tenantInfo) : base(dbContext, tenantInfo.TenantId)
        {
            // Publishing
            PublishingResources = CreateEntityWrapper(dbContext.PublishingResources);
            PublishingItems = CreateEntityWrapper(dbContext.PublishingItems);

            // Revisions
            RevisionResources = CreateEntityWrapper(dbContext.RevisionsResources);
            RevisionItems = CreateEntityWrapper(dbContext.RevisionsItems);

            // maintenance
            revisionsResourceMaintenanceErrors = CreateEntityWrapper(dbContext.RevisionsResourceMaintenanceErrors);
            publishingResourceMaintenanceErrors = CreateEntityWrapper(dbContext.PublishingResourceMaintenanceErrors);
            // The job wrappers cover the tenant job link sets. The shared job tables are reached
            // through GetMaintenanceDbContext instead.
            RevisionsMaintenanceJobs = CreateEntityWrapper(dbContext.RevisionsTenantMaintenanceJobs);
            PublishingMaintenanceJobs = CreateEntityWrapper(dbContext.PublishingTenantMaintenanceJobs);
        }

        #region ITenantScopedMaintenanceJobsDb<Publishing>

        /// <summary>
        /// Gives maintenance code the same wrapper instance that is exposed as PublishingResources.
        /// </summary>
        ITenantScopedEntityWrapper<PublishingResource> ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob>.Resources => PublishingResources;
        /// <summary>
        /// Each call creates a new wrapper over GetDbContext(), which gives maintenance code the
        /// Publishing job tables through IMaintenanceJobsDbContext.
        /// </summary>
        IMaintenanceJobsDbContext<PublishingMaintenanceJob, PublishingTenantMaintenanceJob> ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob>.GetMaintenanceDbContext()
        {
            return new PublishingMaintenanceDbContextWrapper(GetDbContext());
        }
        /// <summary>
        /// Returns the private error wrapper's Query, so errors are read through the same wrapper
        /// they are written through.
        /// </summary>
        IQueryable<PublishingResourceMaintenanceError> ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob>.MaintenanceErrors => publishingResourceMaintenanceErrors.Query;
        void ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob>.AddOrUpdateMaintenanceError(PublishingResourceMaintenanceError resourceMaintenanceError)
        {
            publishingResourceMaintenanceErrors.AddOrUpdate(resourceMaintenanceError);
        }
        #endregion

        #region ITenantScopedMaintenanceJobsDb<Revisions>

        /// <summary>
        /// Mirrors the Publishing block, using the Revisions wrappers instead.
        /// </summary>
        ITenantScopedEntityWrapper<RevisionsResource> ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>.Resources => RevisionResources;
        IMaintenanceJobsDbContext<RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob> ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>.GetMaintenanceDbContext()
        {
            // Like the Publishing version, each call creates a new wrapper over the same
            // underlying context.
            return new RevisionsMaintenanceDbContextWrapper(GetDbContext());
        }
        IQueryable<RevisionsResourceMaintenanceError> ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>.MaintenanceErrors => revisionsResourceMaintenanceErrors.Query;
        void ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>.AddOrUpdateMaintenanceError(RevisionsResourceMaintenanceError resourceMaintenanceError)
        {
            revisionsResourceMaintenanceErrors.AddOrUpdate(resourceMaintenanceError);
        }
        #endregion

    }
}
