/*
 * Summarizes a tenant maintenance job for the API, deriving its error and success counts from the
 * sizes of the failed and updated resource lists in its log. The log and both lists must be
 * present, because their counts are read directly.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using System;

namespace BRAREREN.MatchPoint.Metadata.Core.Api.Payloads
{
    public class ApiTenantMaintenanceJob
    {
        public int Id { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }

        public int ProcessedWithErrors { get; set; }
        public int ProcessedSuccessfully { get; set; }

        public static ApiTenantMaintenanceJob FromJob(MetadataTenantMaintenanceJob job)
        {
            var log = job.Log;

            return new ApiTenantMaintenanceJob
            {
                Id = job.Id,
                StartedDate = job.StartedDate,
                CompletedDate = job.CompletedDate,
                ProcessedWithErrors = log.FailedResources.Count,
                ProcessedSuccessfully = log.UpdatedResources.Count,
            };
        }
    }
}
