/*
 * Context surface for maintenance jobs. The job set and the per-tenant job set are reached through
 * methods, generic over derived entity types, and changes are saved asynchronously.
 */
using System.Data.Entity;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    public interface IMaintenanceJobsDbContext<TMaintenanceJob, TTenantMaintenanceJob>
        where TMaintenanceJob : BaseMaintenanceJob
        where TTenantMaintenanceJob : BaseTenantMaintenanceJob<TMaintenanceJob>
    {
        DbSet<TMaintenanceJob> GetMaintenanceJobsDbSet();
        DbSet<TTenantMaintenanceJob> GetTenantMaintenanceJobsDbSet();
        Task<int> SaveChangesAsync();
    }
}
