/*
 * Metadata API action that takes no arguments and returns the API site list
 * MetadataApiActions.GetApiSites reads from the tenant-scoped database, blocking until it is
 * loaded.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The sites assigned to metadata configs.
    /// </summary>
    public class GetSitesAction : BaseMetadataAction<ApiSite[]>
    {

        public GetSitesAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig) : base(logger, db, authConfig)
        {

        }

        protected override ApiSite[] ExecuteInternal()
        {
            // Needs only the database, with no SharePoint access.
            return MetadataApiActions.GetApiSites(Db).GetAwaiter().GetResult();
        }
    }
}
