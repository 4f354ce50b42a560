/*
 * Metadata API action that looks up the runner result of one metadata job by its numeric ID
 * through MetadataApiActions.GetRunnerResult, waiting synchronously for the lookup.
 */
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The result of a metadata job, or null.
    /// </summary>
    public class GetJobResultAction : BaseMetadataAction<RunnerResult>
    {
        private readonly int id;

        public GetJobResultAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, int id) : base(logger, db, authConfig)
        {
            this.id = id;
        }

        protected override RunnerResult ExecuteInternal()
        {
            // Db comes from the base class, and the ID goes to GetRunnerResult without any check
            // in this class.
            return MetadataApiActions.GetRunnerResult(Db, id).GetAwaiter().GetResult();
        }
    }
}
