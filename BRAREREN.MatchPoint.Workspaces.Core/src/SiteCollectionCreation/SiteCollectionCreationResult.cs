/*
 * Outcome of one site collection creation. The strategy name and raw result are fixed at
 * construction, while Duration and ProvisioningParameters stay writable. Omitted parameters are
 * replaced by a new ProvisioningParameters, so the field is non-null right after construction.
 */
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation
{
    public class SiteCollectionCreationResult
    {
        public long Duration;
        public readonly string CreationStrategy;
        public readonly object RawResult;
        public ProvisioningParameters ProvisioningParameters;

        public SiteCollectionCreationResult(string creationStrategy, object rawResult, ProvisioningParameters provisioningParameters = null)
        {
            CreationStrategy = creationStrategy;
            RawResult = rawResult;
            ProvisioningParameters = provisioningParameters ?? new ProvisioningParameters();
        }
    }
}
