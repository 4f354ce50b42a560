/*
 * Holds the tenant's metadata database and authentication config, and builds from them what the
 * metadata actions need: a shared SharePoint helper, an activator, a job adder and a job executor.
 * It requires the MatchPoint licence and grants permission without a global admin.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Base of the metadata actions on the farm tenant's metadata database: SharePoint is reached
    /// with the farm's AuthenticationConfig, and jobs run as one-time MetadataTimerJobs. Access is
    /// granted by the service application's access rights.
    /// </summary>
    public abstract class BaseMetadataAction<T> : BaseApiAction<T>
    {
        protected readonly TenantScopedMetadataDb Db;
        protected readonly AuthenticationConfig AuthConfig;
        protected readonly ISharePointHelper SpHelper;

        public override LicenseFeature RequiredLicense => LicenseFeature.MatchPoint;

        protected BaseMetadataAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig) : base(logger)
        {
            Db = db;
            AuthConfig = authConfig;
            // Built once per action. The job adder, and any service handed SpHelper, use this same
            // instance.
            SpHelper = new SharePointHelper(authConfig);
        }

        protected IMetadataActivator CreateActivator()
        {
            // The factory gets a DbContext from Db and builds an activator for the tenant that Db
            // is scoped to.
            return new OnPremMetadataActivatorFactory(Db.GetDbContext(), AuthConfig).Create(Db.Tenant.TenantId);
        }

        protected JobAdder CreateJobAdder()
        {
            return new JobAdder(SpHelper, Db);
        }

        protected IJobExecutor CreateJobExecutor()
        {
            // The executor gets the connection string rather than the shared context.
            return new OnPremJobExecutor(Db.ConnectionString, AuthConfig);
        }

        protected override bool IsGlobalAdmin()
        {
            // No caller counts as a global admin for these actions.
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
