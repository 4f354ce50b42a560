/*
 * Holds the summary of one job run, which the Runner fills in and stores as JSON on the job row.
 */
using BRAREREN.MatchPoint.Metadata.Core.Database;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class RunnerResult
    {
        public int Id { get; set; }
        public bool IsDryRun { get; set; }
        public string TargetUrl { get; set; }
        public string SourceUrl { get; set; }
        public RunnerItemLog Log { get; set; }
        public string ConfigKey { get; set; }
        public string[] SourceValues { get; set; }
        public JobMode Mode { get; set; }
        public string Message { get; set; }
        public bool HasException { get; set; }
        /// <summary>
        /// Copied from the log tree's recursive failure count, or 0 when there is no log.
        /// </summary>
        public int FailedItemsCount { get; set; }
    }
}
