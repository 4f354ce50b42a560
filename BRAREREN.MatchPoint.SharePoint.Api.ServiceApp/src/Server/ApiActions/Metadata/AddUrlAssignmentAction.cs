/*
 * Reads a {url} payload from JSON and passes it, with the config key, to
 * MetadataApiActions.AddUrlAssignment. An activator, a job adder and a job executor from the base
 * action go along with it.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Assigns a site (JSON {url}) to a metadata config and starts its first full job.
    /// </summary>
    public class AddUrlAssignmentAction : BaseMetadataAction<AddUrlAssignmentResult>
    {
        private readonly string key;
        private readonly string json;

        public AddUrlAssignmentAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string key, string json) : base(logger, db, authConfig)
        {
            this.key = key;
            this.json = json;
        }

        protected override AddUrlAssignmentResult ExecuteInternal()
        {
            var payload = JsonConvert.DeserializeObject<AddUrlAssignment>(json);
            // Each collaborator is created fresh for this call. The async result is waited on
            // because ExecuteInternal is synchronous.
            return MetadataApiActions.AddUrlAssignment(CreateActivator(), CreateJobAdder(), CreateJobExecutor(), key, payload).GetAwaiter().GetResult();
        }
    }
}
