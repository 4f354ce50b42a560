using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using System.Linq;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The log of a metadata maintenance run, or null.
    /// </summary>
    public class GetMaintenanceJobResultAction : BaseMetadataAction<TenantMaintenanceJobLog>
    {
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
