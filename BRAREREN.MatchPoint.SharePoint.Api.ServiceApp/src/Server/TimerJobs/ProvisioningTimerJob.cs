/*
 * Runs one scheduled provisioning job from the provisioning database as a one-time SharePoint
 * timer job. StartProvisioningJob adds the job, named after the scheduled job ID, to the web
 * application of the given URL and schedules it for now. The connection string, scheduled job ID
 * and authentication config are persisted fields that Execute reads when the timer service runs
 * it. Execute passes them to ProvisioningJobManager.ProvisionFromDbJob with an on-premises
 * strategy factory, and logs and rethrows any failure.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using System;
    using BRAREREN.MatchPoint.Common.Context;
    using BRAREREN.MatchPoint.Provisioning.Core;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using ServiceApp.Common;

    public class ProvisioningTimerJob : SPJobDefinition
    {
        public const string JobNamePrefix = "BRAREREN.MatchPoint.Provisioning-";

        /// <summary>
        /// Used to store the connection string for the job.
        /// </summary>
        [Persisted]
        public string DbConnectionString;

        /// <summary>
        /// The ID of the scheduled job in the tenant database.
        /// </summary>
        [Persisted]
        public int ScheduledJobId;

        [Persisted]
        public AuthenticationConfig AuthenticationConfig;

        /// <summary>
        /// SharePoint uses the parameterless constructor to rebuild the job with its persisted
        /// fields.
        /// </summary>
        public ProvisioningTimerJob()
        {
        }

        public ProvisioningTimerJob(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// Title is set to the job name, which is the value DeleteJobsByPrefixes compares against
        /// each prefix.
        /// </summary>
        public ProvisioningTimerJob(string title, SPWebApplication webApplication, string dbConnectionString, int scheduledJobId, AuthenticationConfig authenticationConfig)
            : base(title, webApplication, null, SPJobLockType.Job)
        {
            Title = title;
            DbConnectionString = dbConnectionString;
            ScheduledJobId = scheduledJobId;
            AuthenticationConfig = authenticationConfig;
        }

        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        public override void Execute(Guid targetInstanceId)
        {
            using (new SPMonitoredScope($"{nameof(ProvisioningTimerJob)}", TraceSeverity.High))
            {
                try
                {
                    using (var db = new DbContextFactory(DbConnectionString, SPFarm.Local.Id.ToString()))
                    {
                        // The authentication config is used twice: it goes to the job manager and
                        // also serves as the client context factory of the strategy factory.
                        ProvisioningJobManager.ProvisionFromDbJob(db.ProvisioningDb.Value, ScheduledJobId, AuthenticationConfig, new OnpremProvisioningStrategyFactory(this.AuthenticationConfig));
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(Logger.Category.Server, "Failed to execute {0}: '{1}': {2}", nameof(ProvisioningTimerJob), e.Message, e.StackTrace);
                    // Rethrowing after logging lets the timer service record this run as failed.
                    throw;
                }
            }
        }

        /// <summary>
        /// The name, for example "BRAREREN.MatchPoint.Provisioning-7", must keep JobNamePrefix so
        /// that stale jobs can be removed by prefix.
        /// </summary>
        public static void StartProvisioningJob(string targetWebUrl, string dbConnectionString, int scheduledJobId, AuthenticationConfig authConfig)
        {
            // Runs as the application pool account, so the job is added without relying on the
            // caller's own rights.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (var targetSite = new SPSite(targetWebUrl))
                {
                    targetSite.WebApplication.JobDefinitions.Add(new ProvisioningTimerJob($"{JobNamePrefix}{scheduledJobId}", targetSite.WebApplication,
                    dbConnectionString, scheduledJobId, authConfig)
                    {
                        Schedule = new SPOneTimeSchedule(DateTime.Now)
                    });
                }
            });
        }
    }
}
