using System;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Management
{
    /// <summary>
    /// Registers the farm as the tenant of the shared database (with its default hub config),
    /// which every tenant-scoped database then finds. Registering again returns the tenant as it is.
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
            return service.EnsureTenant(tenantId).GetAwaiter().GetResult();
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
