/*
 * Turns the request JSON into a metadata definition, stores it through a MetadataConfigService and
 * returns the definition of what was stored.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Adds a metadata config from its JSON definition.
    /// </summary>
    public class AddMetadataConfigAction : BaseMetadataAction<MetadataDefinition>
    {
        private readonly string json;

        public AddMetadataConfigAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string json) : base(logger, db, authConfig)
        {
            this.json = json;
        }

        protected override MetadataDefinition ExecuteInternal()
        {
            // Newtonsoft maps the JSON onto MetadataDefinition; members not present in the JSON
            // keep their defaults.
            var definition = JsonConvert.DeserializeObject<MetadataDefinition>(json);
            // The service gets the tenant's database and the base's SharePoint helper.
            // ToDefinition turns the stored config back into a definition.
            return new MetadataConfigService(Db, SpHelper).AddConfig(definition).GetAwaiter().GetResult().ToDefinition();
        }
    }
}
