/*
 * API action that records a provisioning job and launches it. ProvisioningJobManager creates the
 * database entry for the target web, template web, container and template name, and then a
 * one-time ProvisioningTimerJob starts with the job's ID, the database connection string and the
 * authentication config. When no entry is created, the existing job for the target web is looked
 * up and returned instead, and no timer job starts. The action requires the Provisioning licence
 * feature and overrides both permission hooks.
 */
using System;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Provisioning.Core;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Provisioning
{
    /// <summary>
    /// Queues a provisioning job for the target web and starts the one-time ProvisioningTimerJob
    /// that runs it. While a job for the web is queued or running, that job is returned and no
    /// other is started.
    /// </summary>
    public class ProvisionSiteAction : BaseApiAction<ProvisioningJob>
    {
        /// <summary>
        /// Lazy, so the tenant-scoped database is created only when ExecuteInternal first reads
        /// Value, and every later Value access reuses that instance.
        /// </summary>
        private readonly Lazy<TenantScopedProvisioningDb> db;
        private readonly AuthenticationConfig authConfig;
        private readonly string userName;
        private readonly string targetWebUrl;
        private readonly string templateWebUrl;
        private readonly string templateContainer;
        private readonly string templateName;

        public override LicenseFeature RequiredLicense => LicenseFeature.Provisioning;

        public ProvisionSiteAction(ILogger logger, Lazy<TenantScopedProvisioningDb> db, AuthenticationConfig authConfig, string userName,
            string targetWebUrl, string templateWebUrl, string templateContainer, string templateName) : base(logger)
        {
            this.db = db;
            this.authConfig = authConfig;
            this.userName = userName;
            this.targetWebUrl = targetWebUrl;
            this.templateWebUrl = templateWebUrl;
            this.templateContainer = templateContainer;
            this.templateName = templateName;
        }

        protected override ProvisioningJob ExecuteInternal()
        {
            var job = ProvisioningJobManager.CreateProvisioningJobDbEntry(db.Value, userName, targetWebUrl, templateWebUrl, templateContainer, templateName);
            if (job == null)
            {
                // No new job ID exists in this case, so the job is fetched by its target web URL.
                return ProvisioningJobManager.GetProvisioningJob(db.Value, targetWebUrl);
            }

            ProvisioningTimerJob.StartProvisioningJob(targetWebUrl, db.Value.ConnectionString, job.Id, authConfig);
            return job;
        }

        protected override bool IsGlobalAdmin()
        {
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
