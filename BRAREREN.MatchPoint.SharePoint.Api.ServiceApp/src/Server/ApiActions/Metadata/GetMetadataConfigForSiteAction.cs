/*
 * Metadata API action that resolves the metadata config for a site URL with a
 * MetadataConfigService built over the tenant database and the SharePoint helper. It then converts
 * the config it finds into its API definition.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The metadata config assigned to the web of a site URL, or null.
    /// </summary>
    public class GetMetadataConfigForSiteAction : BaseMetadataAction<MetadataDefinition>
    {
        private readonly string siteUrl;

        public GetMetadataConfigForSiteAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string siteUrl) : base(logger, db, authConfig)
        {
            this.siteUrl = siteUrl;
        }

        protected override MetadataDefinition ExecuteInternal()
        {
            // The null-conditional ?. turns a missing config into a null result instead of calling
            // ToDefinition on null.
            return new MetadataConfigService(Db, SpHelper).GetConfigForSite(siteUrl).GetAwaiter().GetResult()?.ToDefinition();
        }
    }
}
