/*
 * Declares tenant-scoped storage access for maintenance: resources, their maintenance errors and a
 * job context. The generic constraints tie each error type to its resource type and each tenant
 * job type to its job type.
 */
namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    public interface ITenantScopedMaintenanceJobsDb
        <TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob>
        where TResource : SharePoint.WebHooks.BaseResource
        where TResourceMaintenanceError : BaseResourceMaintenanceError<TResource>
        where TMaintenanceJob : BaseMaintenanceJob
        where TTenantMaintenanceJob : BaseTenantMaintenanceJob<TMaintenanceJob>
    {
        Database.ITenantScopedEntityWrapper<TResource> Resources { get; }
        System.Linq.IQueryable<TResourceMaintenanceError> MaintenanceErrors { get; }
        /// <summary>
        /// Jobs and tenant jobs are reached through this returned context, typed by the same job
        /// parameters.
        /// </summary>
        IMaintenanceJobsDbContext<TMaintenanceJob, TTenantMaintenanceJob>
            GetMaintenanceDbContext();
        void AddOrUpdateMaintenanceError(TResourceMaintenanceError resourceMaintenanceError);
    }
}
