/*
 * Gives callers a per-tenant view of MetadataDbContext: the base class receives the tenant id, and
 * each table is exposed through a wrapper built by CreateEntityWrapper. Jobs and Resources also
 * get a predicate on their UrlAssignment's IsDeleted flag. Configs, URL assignments, triggers and
 * maintenance rows get no such predicate. Maintenance errors can be read only through the
 * MaintenanceErrors query and written only through AddOrUpdateMaintenanceError.
 * GetMaintenanceDbContext hands the underlying context to the generic maintenance code.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Database
{
    public class TenantScopedMetadataDb : BaseTenantScopedDb<MetadataDbContext>, ITenantScopedMaintenanceJobsDb<Resource, MetadataResourceMaintenanceError, MetadataMaintenanceJob, MetadataTenantMaintenanceJob>
    {
        public ITenantScopedEntityWrapper<MetadataConfig> Configs { get; }
        public ITenantScopedEntityWrapper<Job> Jobs { get; }
        public ITenantScopedEntityWrapper<MetadataTenantMaintenanceJob> MaintenanceJobs { get; }
        public ITenantScopedEntityWrapper<Resource> Resources { get; }
        public ITenantScopedEntityWrapper<UrlAssignment> UrlAssignments { get; }
        public ITenantScopedEntityWrapper<ResourceTrigger> ResourceTriggers { get; }
        private ITenantScopedEntityWrapper<MetadataResourceMaintenanceError> ResourceMaintenanceErrors { get; }
        public IQueryable<MetadataResourceMaintenanceError> MaintenanceErrors => ResourceMaintenanceErrors.Query;

        /// <summary>
        /// tenantInfo must not be null, because its TenantId is read before any wrapper is built;
        /// every wrapper is made from a DbSet of this one dbContext, so they all share its change
        /// tracking.
        /// </summary>
        public TenantScopedMetadataDb(MetadataDbContext dbContext, TenantInfo tenantInfo)
            : base(dbContext, tenantInfo.TenantId)
        {
            Configs = CreateEntityWrapper(dbContext.Configs);
            // The extra predicate keeps only jobs whose UrlAssignment has IsDeleted false; in a
            // LINQ to Entities query this navigation becomes a join, and the rows of a deleted
            // assignment stay in the table.
            Jobs = CreateEntityWrapper(dbContext.Jobs, j => j.UrlAssignment.IsDeleted == false);
            MaintenanceJobs = CreateEntityWrapper(dbContext.MetadataTenantMaintenanceJobs);
            UrlAssignments = CreateEntityWrapper(dbContext.UrlAssignments);
            Resources = CreateEntityWrapper(dbContext.Resources, r => r.UrlAssignment.IsDeleted == false);
            ResourceTriggers = CreateEntityWrapper(dbContext.ResourceTriggers);

            ResourceMaintenanceErrors = CreateEntityWrapper(dbContext.MetadataResourceMaintenanceErrors);
        }
        
        /// <summary>
        /// Returns the unwrapped MetadataDbContext typed as its maintenance interface, so its raw
        /// DbSets sit outside the wrappers built above.
        /// </summary>
        public IMaintenanceJobsDbContext<MetadataMaintenanceJob, MetadataTenantMaintenanceJob> GetMaintenanceDbContext()
        {
            return GetDbContext();
        }

        /// <summary>
        /// The errors wrapper is private, so this method is this class's only write path to
        /// maintenance errors.
        /// </summary>
        public void AddOrUpdateMaintenanceError(MetadataResourceMaintenanceError resourceMaintenanceError)
        {
            ResourceMaintenanceErrors.AddOrUpdate(resourceMaintenanceError);
        }
    }
}
