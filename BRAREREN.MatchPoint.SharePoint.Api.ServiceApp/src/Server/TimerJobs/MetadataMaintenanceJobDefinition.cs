/*
 * Defines the daily metadata maintenance timer job for a web application. Each run finds the first
 * ApiServiceApplication in the farm and opens a MetadataDbContext on its database. It builds an
 * on-premises activator factory from that context and the application's authentication settings,
 * then blocks until the maintenance runner completes. EnsureJob, GetJob and DeleteJob locate the
 * job by its fixed internal name.
 */
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    public class MetadataMaintenanceJobDefinition : SPJobDefinition
    {
        // Fields
        private static readonly string internalName = "MetadataMaintenanceJobDefinition";

        public override string DisplayName => "MatchPoint Metadata Maintenance Job";

        /// <summary>
        /// Returning true lets the persisted job be updated by accounts other than farm
        /// administrators.
        /// </summary>
        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        public MetadataMaintenanceJobDefinition()
        {
        }

        /// <summary>
        /// SPJobLockType.Job makes only one server run each occurrence. EnsureJob replaces the
        /// default daily schedule set here when it creates a job.
        /// </summary>
        public MetadataMaintenanceJobDefinition(SPWebApplication webApp) : base(
            MetadataMaintenanceJobDefinition.internalName,
            webApp,
            null,
            SPJobLockType.Job)
        {
            this.Schedule = new SPDailySchedule();
        }

        public override void Execute(Guid contentDbId)
        {
            var service = this.LoadServiceApplication();
            using (var db = new MetadataDbContext(service.Database.DatabaseConnectionString))
            {
                IMetadataActivatorFactory activatorFactory =
                    new OnPremMetadataActivatorFactory(db, service.AuthenticationConfig);
                {
                    // Wait keeps Execute from returning, and so the context from being disposed,
                    // until the runner has finished.
                    new MetadataMaintenanceJobRunner(BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common.Logger.Current, db, activatorFactory)
                        .Run().Wait();
                }
            }
        }

        internal static MetadataMaintenanceJobDefinition EnsureJob(SPWebApplication webApp)
        {
            MetadataMaintenanceJobDefinition metadataJob = MetadataMaintenanceJobDefinition.GetJob(webApp);
            if (metadataJob == null)
            {
                metadataJob = new MetadataMaintenanceJobDefinition(webApp);
                // A new job runs daily starting at hour 2. An existing job is returned unchanged,
                // including its schedule.
                metadataJob.Schedule = new SPDailySchedule { BeginHour = 2 }; // Run at 2 o'clock at day
                metadataJob.Update(false);
            }

            return metadataJob;
        }

        internal static MetadataMaintenanceJobDefinition GetJob(SPWebApplication webApp)
        {
            return webApp.GetChild<MetadataMaintenanceJobDefinition>(MetadataMaintenanceJobDefinition.internalName);
        }

        internal static void DeleteJob(SPWebApplication webApp)
        {
            MetadataMaintenanceJobDefinition metadataJob =
                webApp.GetChild<MetadataMaintenanceJobDefinition>(MetadataMaintenanceJobDefinition.internalName);
            metadataJob?.Delete();
        }

        private ApiServiceApplication LoadServiceApplication()
        {
            var service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service == null)
            {
                return null;
            }

            try
            {
                // If the farm has the service but no application, this throws ArgumentException.
                // The catch rewraps any failure, including that one, into the same message with
                // the cause as the inner exception.
                return service.Applications.OfType<ApiServiceApplication>().FirstOrDefault() ?? throw new ArgumentException("Config service application 'ApiServiceApplication' not found.");
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Config service application 'ApiServiceApplication' not found.", ex);
            }
        }
    }
}
