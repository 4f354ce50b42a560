/*
 * Metadata API action that fetches the stored log of one tenant maintenance run by its ID through
 * MetadataApiActions.GetMaintenanceApiJobLog, blocking until the database lookup returns.
 */
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The log of a metadata maintenance run, or null.
    /// </summary>
    public class GetMaintenanceJobResultAction : BaseMetadataAction<TenantMaintenanceJobLog>
    {
        /// <summary>
        /// Identifier of the maintenance run whose log is read. It is passed on without validation,
        /// as GetJobResultAction passes its job ID.
        /// </summary>
        private readonly int id;

        public GetMaintenanceJobResultAction(ILogger logger, TenantScopedMetadataDb db, AuthenticationConfig authConfig, int id) : base(logger, db, authConfig)
        {
            this.id = id;
        }

        protected override TenantMaintenanceJobLog ExecuteInternal()
        {
            return MetadataApiActions.GetMaintenanceApiJobLog(Db, id).GetAwaiter().GetResult();
        }
    }
}
