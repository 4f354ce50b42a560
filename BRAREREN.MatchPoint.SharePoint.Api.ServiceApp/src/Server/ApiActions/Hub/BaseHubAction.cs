/*
 * Gives the hub actions one way to build a HubService: a config store service for the tenant over
 * the lazily opened database, plus the role service, the caller, and on-premises user information
 * and intercom services. It also sets the access rules derived actions inherit: the MatchPoint
 * licence, global admin through the MPAdmin role, and permission granted unless overridden.
 */
using System;
using System.Security.Principal;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.ConfigStore;
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Hub
{
    /// <summary>
    /// Base of the hub config actions: a HubService over the farm tenant's config store, with the
    /// on-premises user information and intercom services.
    /// </summary>
    public abstract class BaseHubAction<T> : BaseApiAction<T>
    {
        protected readonly IRoleService RoleService;
        protected readonly IPrincipal CurrentPrincipal;
        /// <summary>
        /// Lazy, so the database context is only created when a derived action first builds a
        /// service.
        /// </summary>
        private readonly Lazy<ConfigStoreDbContext> configDb;
        private readonly string tenantId;

        public override LicenseFeature RequiredLicense => LicenseFeature.MatchPoint;

        protected BaseHubAction(ILogger logger, IRoleService roleService, Lazy<ConfigStoreDbContext> configDb, string tenantId, IPrincipal currentPrincipal) : base(logger)
        {
            RoleService = roleService;
            CurrentPrincipal = currentPrincipal;
            this.configDb = configDb;
            this.tenantId = tenantId;
        }

        /// <summary>
        /// Each call builds new services, but all of them share the single context from
        /// configDb.Value.
        /// </summary>
        protected HubService CreateHubService()
        {
            return new HubService(new ConfigStoreService(tenantId, configDb.Value), RoleService,
                new OnPremIdentityUserInformationService(), CurrentPrincipal, new OnPremIntercomService());
        }

        protected override bool IsGlobalAdmin()
        {
            return RoleService.IsUserInRole(KnownRoles.MPAdmin);
        }

        /// <summary>
        /// Derived actions meant for administrators only override this with false.
        /// </summary>
        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
