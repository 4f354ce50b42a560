/*
 * Metadata API action that returns the job list MetadataApiActions.GetApiJobs builds for a site
 * URL from the tenant database and the base class's SharePoint helper, waiting synchronously for
 * it.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The latest metadata jobs, of one site or of all.
    /// </summary>
    public class GetJobsAction : BaseMetadataAction<ApiJob[]>
    {
        /// <summary>
        /// Handed to GetApiJobs unchanged; this class neither validates nor normalizes it.
        /// </summary>
        private readonly string siteUrl;

        public GetJobsAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string siteUrl) : base(logger, db, authConfig)
        {
            this.siteUrl = siteUrl;
        }

        protected override ApiJob[] ExecuteInternal()
        {
            return MetadataApiActions.GetApiJobs(Db, SpHelper, siteUrl).GetAwaiter().GetResult();
        }
    }
}
