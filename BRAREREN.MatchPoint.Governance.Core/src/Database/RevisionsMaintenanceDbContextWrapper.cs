/*
 * Adapts the shared GovernanceDbContext to the maintenance-job interface for revisions, exposing
 * its revisions job and per-tenant job sets and forwarding saves to that same context, so changes
 * made through either set are saved together by one SaveChangesAsync call.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Governance.Core.Database
{
    public class RevisionsMaintenanceDbContextWrapper : IMaintenanceJobsDbContext<RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>
    {
        private readonly GovernanceDbContext db;

        public DbSet<RevisionsMaintenanceJob> GetMaintenanceJobsDbSet()
        {
            return db.RevisionsMaintenanceJobs;
        }

        public DbSet<RevisionsTenantMaintenanceJob> GetTenantMaintenanceJobsDbSet()
        {
            return db.RevisionsTenantMaintenanceJobs;
        }

        public RevisionsMaintenanceDbContextWrapper(GovernanceDbContext db)
        {
            this.db = db;
        }

        public Task<int> SaveChangesAsync()
        {
            return db.SaveChangesAsync();
        }
    }
}
