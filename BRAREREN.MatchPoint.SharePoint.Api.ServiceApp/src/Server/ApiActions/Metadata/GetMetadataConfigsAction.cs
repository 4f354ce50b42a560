/*
 * Metadata API action that loads the tenant's metadata configs through MetadataConfigService and
 * maps each one to its API definition, in the order the service returns them.
 */
using System.Linq;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Lists the tenant's metadata configs.
    /// </summary>
    public class GetMetadataConfigsAction : BaseMetadataAction<MetadataDefinition[]>
    {

        public GetMetadataConfigsAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig) : base(logger, db, authConfig)
        {

        }

        protected override MetadataDefinition[] ExecuteInternal()
        {
            var configs = new MetadataConfigService(Db, SpHelper).GetConfigs().GetAwaiter().GetResult();
            // ToArray runs the projection before the action returns, and an empty config list
            // yields an empty array.
            return configs.Select(c => c.ToDefinition()).ToArray();
        }
    }
}
