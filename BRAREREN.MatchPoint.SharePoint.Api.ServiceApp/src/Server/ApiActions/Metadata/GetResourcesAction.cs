/*
 * Metadata API action that returns the API resources for a URL, built by
 * MetadataApiActions.GetApiResources from the SharePoint helper and the tenant database, and waits
 * synchronously for them.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The resources (watched lists) of a site.
    /// </summary>
    public class GetResourcesAction : BaseMetadataAction<ApiResource[]>
    {
        private readonly string url;

        public GetResourcesAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string url) : base(logger, db, authConfig)
        {
            this.url = url;
        }

        protected override ApiResource[] ExecuteInternal()
        {
            // Note the argument order here, helper first and database second, which is the reverse
            // of GetJobsAction's call.
            return MetadataApiActions.GetApiResources(SpHelper, Db, url).GetAwaiter().GetResult();
        }
    }
}
