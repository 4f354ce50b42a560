/*
 * Maintenance error entity whose resource type is Resource; it adds nothing to the generic base.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Activation;

namespace BRAREREN.MatchPoint.Metadata.Core.Database
{
    public class MetadataResourceMaintenanceError : BaseResourceMaintenanceError<Resource>
    {

    }
}
