/*
 * Wraps one metadata job from the metadata database in a one-time SharePoint timer job.
 * StartMetadataJob adds such a job, named after the job ID, to the web application of the given
 * URL. The connection string, job ID and authentication config are persisted fields, so they are
 * still there when the timer service later calls Execute. Execute loads the job with its tenant
 * and hands it to MetadataJob.Run, blocking until the run finishes and logging and rethrowing any
 * failure.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using System;
    using System.Data.Entity;
    using System.Linq;
    using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
    using global::BRAREREN.MatchPoint.Metadata.Core.Database;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using global::BRAREREN.MatchPoint.Metadata.Core.Jobs;

    public class MetadataTimerJob : SPJobDefinition
    {
        public const string JobNamePrefix = "BRAREREN.MatchPoint.Metadata-";

        /// <summary>
        /// Used to store the connection string for the job.
        /// </summary>
        [Persisted]
        public string DbConnectionString;

        /// <summary>
        /// The ID of the job for the job runner.
        /// </summary>
        [Persisted]
        public int JobId;

        /// <summary>
        /// Persisted with the job; Execute passes it to MetadataJob.Run and also builds the webhook
        /// strategy from it.
        /// </summary>
        [Persisted]
        public AuthenticationConfig AuthenticationConfig;

        public MetadataTimerJob()
        {
        }

        public MetadataTimerJob(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// Title is set to the same string as the job name passed to the base, and that title is
        /// what the prefix cleanup compares.
        /// </summary>
        public MetadataTimerJob(string title, SPWebApplication webApplication, string dbConnectionString, int jobId, AuthenticationConfig authenticationConfig)
            : base(title, webApplication, null, SPJobLockType.Job)
        {
            Title = title;
            DbConnectionString = dbConnectionString;
            JobId = jobId;
            this.AuthenticationConfig = authenticationConfig;
        }

        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        public override void Execute(Guid targetInstanceId)
        {
            using (new SPMonitoredScope($"{nameof(MetadataTimerJob)}", TraceSeverity.High))
            {
                try
                {
                    using (var db = new DbContextFactory(DbConnectionString, SPFarm.Local.Id.ToString()))
                    {
                        var tsMetadataDb = db.MetadataDb.Value;
                        // Include loads the job's tenant in the same query, and FirstOrDefault
                        // yields null for an ID that is no longer in the database.
                        var job = tsMetadataDb.Jobs.Query.Include(j => j.Tenant).FirstOrDefault(j => j.Id == JobId);
                        if (job == null)
                        {
                            // A missing job counts as a failure, so it is logged and rethrown
                            // below like any other.
                            throw new Exception(string.Format("Job with ID {0} does not exist.", JobId));
                        }

                        // Wait() keeps Execute running until the async job ends, so its success or
                        // failure belongs to this timer run.
                        MetadataJob.Run(tsMetadataDb, AuthenticationConfig,
                            new WebHookSubscriber(new OnPremWebHookStrategy(AuthenticationConfig),
                                new MetadataWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider())),
                            Logger.Current,
                            job, true
                        ).Wait();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(Logger.Category.Server, "Failed to execute {0}: '{1}': {2}", nameof(MetadataTimerJob), e.Message, e.StackTrace);
                    // Rethrowing after logging lets the timer service record this run as failed.
                    throw;
                }
            }
        }

        public static void StartMetadataJob(string targetWebUrl, string dbConnectionString, int jobId, AuthenticationConfig authConfig)
        {
            // Runs as the application pool account, so the job is added without relying on the
            // caller's own rights.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var targetSite = new SPSite(targetWebUrl))
                {
                    // The name is JobNamePrefix plus the job ID, for example
                    // "BRAREREN.MatchPoint.Metadata-42", which TimerJobUtility.DeleteJobsByPrefixes
                    // matches later. The one-time schedule starts it at the next timer poll.
                    targetSite.WebApplication.JobDefinitions.Add(new MetadataTimerJob($"{JobNamePrefix}{jobId}", targetSite.WebApplication,
                        dbConnectionString, jobId, authConfig)
                    {
                        Schedule = new SPOneTimeSchedule(DateTime.Now)
                    });
                }
            });
        }
    }
}
