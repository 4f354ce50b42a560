/*
 * Flattens a Job entity into an API payload with its target, mode, timing and error counts.
 * ConfigKey is filled only when the job's UrlAssignment and its Config are loaded, otherwise it
 * stays null, which is why GetApiJobs includes them.
 */
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using System;

namespace BRAREREN.MatchPoint.Metadata.Core.Api.Payloads
{
    public class ApiJob
    {
        public int Id { get; set; }

        public string TargetUrl { get; set; }
        public string ConfigKey { get; set; }
        public JobMode JobMode { get; set; }

        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }

        public bool HasException { get; set; }
        public int FailedItemsCount { get; set; }

        public static ApiJob FromJob(Job job)
        {
            return new ApiJob
            {
                Id = job.Id,
                JobMode = job.JobMode,

                TargetUrl = job.TargetUrl,
                ConfigKey = job.UrlAssignment?.Config?.Key,

                StartedDate = job.StartedDate,
                CompletedDate = job.CompletedDate,

                HasException = job.HasException,
                FailedItemsCount = job.FailedItemsCount,
            };
        }
    }
}
