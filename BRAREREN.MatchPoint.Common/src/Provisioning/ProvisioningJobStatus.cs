/*
 * Lists provisioning job states with explicit numeric values, from Initialized through Error.
 */
namespace BRAREREN.MatchPoint.Common.Provisioning
{
    public enum ProvisioningJobStatus
    {
        Initialized = 0,
        Running = 1,
        Successful = 2,
        Error = 3
    }
}
