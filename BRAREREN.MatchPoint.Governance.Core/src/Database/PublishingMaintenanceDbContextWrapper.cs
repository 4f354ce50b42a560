/*
 * Adapts the shared GovernanceDbContext to the maintenance-job interface for publishing, exposing
 * its publishing job and per-tenant job sets and forwarding saves to that same context, so changes
 * made through either set are saved together by one SaveChangesAsync call.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Governance.Core.Database
{
    public class PublishingMaintenanceDbContextWrapper : IMaintenanceJobsDbContext<PublishingMaintenanceJob,PublishingTenantMaintenanceJob>
    {
        private readonly GovernanceDbContext db;

        public DbSet<PublishingMaintenanceJob> GetMaintenanceJobsDbSet()
        {
            return db.PublishingMaintenanceJobs;
        }

        public DbSet<PublishingTenantMaintenanceJob> GetTenantMaintenanceJobsDbSet()
        {
            return db.PublishingTenantMaintenanceJobs;
        }

        public PublishingMaintenanceDbContextWrapper(GovernanceDbContext db)
        {
            this.db = db;
        }

        public Task<int> SaveChangesAsync()
        {
            return db.SaveChangesAsync();
        }
    }
}
