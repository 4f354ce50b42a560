/*
 * Runs governance maintenance as a SharePoint timer job. Each run performs the revisions
 * maintenance and then the publishing maintenance against the governance database of the farm's
 * API service application. EnsureJob, GetJob and DeleteJob all find the job under a web
 * application by its fixed internal name, so EnsureJob creates and saves a job only when none of
 * that name exists yet.
 */
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    public class GovernanceMaintenanceJobDefinition : SPJobDefinition
    {
        public override string DisplayName
        {
            get
            {
                return "MatchPoint Governance Maintenance Job";
            }
        }

        private static readonly string internalName = "GovernanceMaintenanceJobDefinition";

        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        /// <summary>
        /// SharePoint needs this parameterless constructor to load the persisted job from the
        /// configuration database.
        /// </summary>
        public GovernanceMaintenanceJobDefinition()
        {
        }

        /// <summary>
        /// SPJobLockType.Job lets only one server run each occurrence. This constructor sets a daily
        /// schedule with no begin hour.
        /// </summary>
        public GovernanceMaintenanceJobDefinition(SPWebApplication webApp) : base(internalName, webApp, null, SPJobLockType.Job)
        {
            this.Schedule = new SPDailySchedule();
        }

        public override void Execute(Guid contentDbId)
        {
            var serviceApp = LoadServiceApplication();
            // One database context serves both runners and is disposed after both have finished.
            using (var db = new GovernanceDbContext(serviceApp.Database.DatabaseConnectionString))
            {
                var webHookStrategy = new OnPremWebHookStrategy(serviceApp.AuthenticationConfig);
                var clientContextFactoryFactory = new OnPremClientContextFactoryFactory(serviceApp.AuthenticationConfig);

                // The lambda ignores the tenant ID and builds a fresh subscriber on each call, all
                // sharing one webhook strategy; revision subscriptions get revision callback URLs.
                var revisionsJob = new RevisionsMaintenanceJobRunner(Logger.Current, db, tenantId =>
                            new WebHookSubscriber(webHookStrategy, new RevisionsWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider())), clientContextFactoryFactory);
                // Wait() blocks until the revisions pass ends; if that pass fails, Wait throws and
                // the publishing pass below does not run.
                revisionsJob.Run().Wait();

                // Same shape as the revisions runner, but subscriptions get publishing callback
                // URLs.
                var publishingJob = new PublishingMaintenanceJobRunner(Logger.Current, db, tenantId =>
                            new WebHookSubscriber(webHookStrategy, new PublishingWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider())), clientContextFactoryFactory);
                publishingJob.Run().Wait();
            }
        }

        internal static GovernanceMaintenanceJobDefinition EnsureJob(SPWebApplication webApp)
        {
            var job = GetJob(webApp);

            if (job == null)
            {
                // The object initializer runs after the constructor, so this daily schedule with
                // BeginHour 2 replaces the one the constructor set.
                job = new GovernanceMaintenanceJobDefinition(webApp)
                {
                    Schedule = new SPDailySchedule { BeginHour = 2 }
                };
                job.Update(false);
            }

            return job;
        }

        internal static GovernanceMaintenanceJobDefinition GetJob(SPWebApplication webApp)
        {
            return webApp.GetChild<GovernanceMaintenanceJobDefinition>(internalName);
        }

        internal static void DeleteJob(SPWebApplication webApp)
        {
            var job = webApp.GetChild<GovernanceMaintenanceJobDefinition>(internalName);
            // The null-conditional call makes deleting a job that does not exist a no-op.
            job?.Delete();
        }

        private ApiServiceApplication LoadServiceApplication()
        {
            var service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service == null)
            {
                // Null here means the API service is not installed in the farm.
                return null;
            }

            try
            {
                // Takes the first ApiServiceApplication, or null if the service has none; any
                // exception while enumerating becomes an ArgumentException.
                return service.Applications.OfType<ApiServiceApplication>().FirstOrDefault();
            }
            catch (Exception)
            {
                throw new ArgumentException("Config service application 'ApiServiceApplication' not found.");
            }
        }
    }
}
