/*
 * Whether a job runs as a full or an incremental pass.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public enum JobMode
    {
        Full,
        Incremental,
    }
}
