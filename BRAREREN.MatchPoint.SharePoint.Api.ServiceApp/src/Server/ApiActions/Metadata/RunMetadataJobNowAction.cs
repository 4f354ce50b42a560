using System;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// Adds a metadata job for a URL, runs it and waits for its result. The job mode is a JobMode
    /// name; "optimized" stands for Incremental, anything else for Full.
    /// </summary>
    public class RunMetadataJobNowAction : BaseMetadataAction<RunnerResult>
    {
        private readonly bool isDryRun;
        private readonly string url;
        private readonly string jobMode;

        public RunMetadataJobNowAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, bool isDryRun, string url, string jobMode) : base(logger, db, authConfig)
        {
            this.isDryRun = isDryRun;
            this.url = url;
            this.jobMode = jobMode;
        }

        protected override RunnerResult ExecuteInternal()
        {
            JobMode mode;
            if (!Enum.TryParse(jobMode, true, out mode))
            {
                mode = string.Equals(jobMode, "optimized", StringComparison.OrdinalIgnoreCase) ? JobMode.Incremental : JobMode.Full;
            }

            return MetadataApiActions.RunJobAndGetResult(Db, url, isDryRun, mode, CreateJobAdder(), CreateJobExecutor()).GetAwaiter().GetResult();
        }
    }
}
