/*
 * API action for the list webhook callback. It opens its own metadata database context from a raw
 * connection string, builds a job dispatcher with a webhook processor, and hands the dispatcher,
 * an on-premises job executor, the validation token and the raw JSON body to
 * MetadataApiActions.HandleWebHookCallback. It returns that call's string and overrides both
 * permission hooks, so no role or global-admin check applies.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// SharePoint's anonymous list webhook call: answers the validation handshake with its token,
    /// otherwise turns the notifications into metadata jobs (over all tenants) and starts them.
    /// </summary>
    public class MetadataWebHookCallbackAction : BaseApiAction<string>
    {
        private readonly string connectionString;
        private readonly AuthenticationConfig authConfig;
        private readonly string validationToken;
        private readonly string json;

        public override LicenseFeature RequiredLicense => LicenseFeature.MatchPoint;

        public MetadataWebHookCallbackAction(ILogger logger, string connectionString, AuthenticationConfig authConfig, string validationToken, string json) : base(logger)
        {
            this.connectionString = connectionString;
            this.authConfig = authConfig;
            this.validationToken = validationToken;
            this.json = json;
        }

        protected override string ExecuteInternal()
        {
            // The context lives only for this call. The dispatcher and processor built on it must
            // finish before the using block disposes it, and the blocking GetResult below ensures
            // this.
            using (var db = new MetadataDbContext(connectionString))
            {
                // The helper factory ignores the URL it receives and builds every SharePointHelper
                // from the same authentication config.
                var dispatcher = new JobDispatcher(db, url => new SharePointHelper(authConfig), new WebHookProcessor(db));
                return MetadataApiActions.HandleWebHookCallback(dispatcher, new OnPremJobExecutor(connectionString, authConfig), validationToken, json).GetAwaiter().GetResult();
            }
        }

        protected override bool IsGlobalAdmin()
        {
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
