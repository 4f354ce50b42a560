/*
 * Per-tenant maintenance job entity tied to MetadataMaintenanceJob, with no members of its own.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;

namespace BRAREREN.MatchPoint.Metadata.Core.Database
{
    public class MetadataTenantMaintenanceJob : BaseTenantMaintenanceJob<MetadataMaintenanceJob>
    {
    }
}
