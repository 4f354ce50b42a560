/*
 * Job executor for on-premises farms. Run reads the stored job's target URL through a short-lived
 * metadata database context, then starts MetadataTimerJob for that URL and returns a completed
 * task, so the caller does not wait for the job itself. A job ID that is not in the database
 * raises KeyNotFoundException before any timer job starts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Runs a stored metadata job as a one-time MetadataTimerJob in the web application of the
    /// job's target URL, and returns at once.
    /// </summary>
    public class OnPremJobExecutor : IJobExecutor
    {
        private readonly string dbConnectionString;
        private readonly AuthenticationConfig authConfig;

        public OnPremJobExecutor(string dbConnectionString, AuthenticationConfig authConfig)
        {
            this.dbConnectionString = dbConnectionString;
            this.authConfig = authConfig;
        }

        public Task Run(int jobId)
        {
            string targetUrl;
            // The context is disposed before the timer job starts, and the timer job receives the
            // connection string rather than this context.
            using (var db = new MetadataDbContext(dbConnectionString))
            {
                var job = db.Jobs.Find(jobId);
                if (job == null)
                {
                    throw new KeyNotFoundException($"Metadata job with ID {jobId} does not exist.");
                }

                targetUrl = job.TargetUrl;
            }

            MetadataTimerJob.StartMetadataJob(targetUrl, dbConnectionString, jobId, authConfig);
            return Task.CompletedTask;
        }
    }
}
