/*
 * Job timing, null until the job starts or completes, and a result stored as JSON text.
 */
using System;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    public interface IJobRecord
    {
        DateTime? StartedDate { get; set; }
        DateTime? CompletedDate { get; set; }
        string ResultJson { get; set; }
    }
}
