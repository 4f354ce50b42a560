/*
 * Reads a site URL from JSON, has an activator from the base action remove that site's assignment
 * to the config key, and returns the URL as the result.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Removes the assignment of a site (JSON {url}) and its webhook subscriptions.
    /// </summary>
    public class DeleteUrlAssignmentAction : BaseMetadataAction<string>
    {
        private readonly string key;
        private readonly string json;

        public DeleteUrlAssignmentAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string key, string json) : base(logger, db, authConfig)
        {
            this.key = key;
            this.json = json;
        }

        protected override string ExecuteInternal()
        {
            // Reuses the AddUrlAssignment payload, since only its Url is read.
            var payload = JsonConvert.DeserializeObject<AddUrlAssignment>(json);
            CreateActivator().DeleteUrlAssignment(key, payload.Url).GetAwaiter().GetResult();
            // Returned only after the removal has finished; a failure throws before this point.
            return payload.Url;
        }
    }
}
