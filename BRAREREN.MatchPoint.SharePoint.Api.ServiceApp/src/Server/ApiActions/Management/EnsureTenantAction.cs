using System;
using System.Linq;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Management
{
    /// <summary>
    /// Registers the farm as the tenant of the shared database (with its default hub config),
    /// which every tenant-scoped database then finds. A new tenant gets the default governance
    /// features; registering again returns the tenant as it is.
    /// </summary>
    public class EnsureTenantAction : BaseApiAction<TenantEnsureResult>
    {
        private readonly Lazy<ConfigStoreDbContext> configDb;
        private readonly string tenantId;
        private readonly string userName;

        public override LicenseFeature RequiredLicense => LicenseFeature.None;

        public EnsureTenantAction(ILogger logger, Lazy<ConfigStoreDbContext> configDb, string tenantId, string userName) : base(logger)
        {
            this.configDb = configDb;
            this.tenantId = tenantId;
            this.userName = userName;
        }

        protected override TenantEnsureResult ExecuteInternal()
        {
            var service = new ManagementService(new ManagementSettings { TenantRegistrationEnabled = true }, new InitializeParameters(), configDb.Value, tenantId, userName);
            var result = service.EnsureTenant(tenantId).GetAwaiter().GetResult();
            if (!result.WasAlreadyRegistered)
            {
                // The config store does not store features; the governance database does.
                using (var governanceDb = new GovernanceDbContext(configDb.Value.Database.GetDbConnection().ConnectionString))
                {
                    governanceDb.Tenants.Single(t => t.TenantId == tenantId).Features = (int)FeatureFlags.GovernanceDefaultFeatures;
                    governanceDb.SaveChanges();
                }
            }

            return result;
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
