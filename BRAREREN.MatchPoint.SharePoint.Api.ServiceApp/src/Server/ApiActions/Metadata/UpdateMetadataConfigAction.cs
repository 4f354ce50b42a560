/*
 * Metadata API action that deserializes a JSON body into a MetadataDefinition with Json.NET,
 * passes it with the config key to MetadataConfigService.UpdateConfig, and returns the stored
 * config converted back into its definition.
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
    /// Replaces the metadata config stored under a key with a JSON definition.
    /// </summary>
    public class UpdateMetadataConfigAction : BaseMetadataAction<MetadataDefinition>
    {
        private readonly string key;
        private readonly string json;

        public UpdateMetadataConfigAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string key, string json) : base(logger, db, authConfig)
        {
            this.key = key;
            this.json = json;
        }

        protected override MetadataDefinition ExecuteInternal()
        {
            // Malformed JSON makes DeserializeObject throw before UpdateConfig is called. A JSON
            // null literal yields a null definition, which is passed on as it is.
            var definition = JsonConvert.DeserializeObject<MetadataDefinition>(json);
            return new MetadataConfigService(Db, SpHelper).UpdateConfig(key, definition).GetAwaiter().GetResult().ToDefinition();
        }
    }
}
