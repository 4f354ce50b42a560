/*
 * Metadata API action that returns the URLs assigned to the metadata config with a given key. It
 * asks the activator created by the base class and waits for the answer.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The container URLs assigned to a metadata config.
    /// </summary>
    public class GetUrlAssignmentsAction : BaseMetadataAction<string[]>
    {
        /// <summary>
        /// Config key as received; passed to GetUrlAssignments unchanged.
        /// </summary>
        private readonly string key;

        public GetUrlAssignmentsAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, string key) : base(logger, db, authConfig)
        {
            this.key = key;
        }

        protected override string[] ExecuteInternal()
        {
            return CreateActivator().GetUrlAssignments(key).GetAwaiter().GetResult();
        }
    }
}
