/*
 * Maintenance job entity for this module, with no members beyond BaseMaintenanceJob.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;

namespace BRAREREN.MatchPoint.Metadata.Core.Database
{
    public class MetadataMaintenanceJob : BaseMaintenanceJob
    {
    }
}
