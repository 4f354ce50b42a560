/*
 * Metadata API action without parameters that lists the tenant's maintenance runs as API payloads.
 * It takes them from MetadataApiActions.GetMaintenanceApiJobs over the tenant-scoped database and
 * waits for them synchronously.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The latest metadata maintenance runs of the tenant.
    /// </summary>
    public class GetMaintenanceJobsAction : BaseMetadataAction<ApiTenantMaintenanceJob[]>
    {

        public GetMaintenanceJobsAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig) : base(logger, db, authConfig)
        {

        }

        protected override ApiTenantMaintenanceJob[] ExecuteInternal()
        {
            // Only the database is needed here, so unlike GetJobsAction no SharePoint helper is
            // passed.
            return MetadataApiActions.GetMaintenanceApiJobs(Db).GetAwaiter().GetResult();
        }
    }
}
