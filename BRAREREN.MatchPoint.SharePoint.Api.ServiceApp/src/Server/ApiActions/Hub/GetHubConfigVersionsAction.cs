/*
 * Returns the stored versions of one hub config, as read by the HubService that the base action
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Config.Core.Database;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Hub
{
    /// <summary>
    /// Lists the stored versions of a hub config; administrators only.
    /// </summary>
    public class GetHubConfigVersionsAction : BaseHubAction<IEnumerable<Config.Core.Database.Models.Config>>
    {
        private readonly string key;

        public GetHubConfigVersionsAction(ILogger logger, IRoleService roleService, Lazy<ConfigStoreDbContext> configDb, string tenantId, IPrincipal currentPrincipal,
            string key) : base(logger, roleService, configDb, tenantId, currentPrincipal)
        {
            this.key = key;
        }

        protected override IEnumerable<Config.Core.Database.Models.Config> ExecuteInternal()
        {
            // Blocks on the async read and returns the service's enumerable as it is.
            return CreateHubService().GetHubVersions(key).GetAwaiter().GetResult();
        }

        protected override bool HasPermissions()
        {
            // Returns false where the hub base returns true, as the action that writes hub configs
            // does. IsGlobalAdmin keeps the base's MPAdmin check.
            return false;
        }
    }
}
