/*
 * Reads a hub config for the caller by passing the key, the caller's name and both tokens to the
 * HubService built by the base action.
 */
using System;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Hub
{
    /// <summary>
    /// Reads the hub config with the caller's user config; null when nothing changed since the
    /// given tokens.
    /// </summary>
    public class GetHubConfigAction : BaseHubAction<HubResult>
    {
        private readonly string key;
        private readonly string token;
        /// <summary>
        /// Token for the caller's user config, passed separately from the hub config's own token.
        /// </summary>
        private readonly string userConfigToken;

        public GetHubConfigAction(ILogger logger, IRoleService roleService, Lazy<ConfigStoreDbContext> configDb, string tenantId, IPrincipal currentPrincipal,
            string key, string token, string userConfigToken) : base(logger, roleService, configDb, tenantId, currentPrincipal)
        {
            this.key = key;
            this.token = token;
            this.userConfigToken = userConfigToken;
        }

        protected override HubResult ExecuteInternal()
        {
            // The user name comes from CurrentPrincipal, so the user config read is always the
            // caller's. The task is blocked on because ExecuteInternal is synchronous.
            return CreateHubService().GetHub(key, CurrentPrincipal.Identity.Name, token, userConfigToken).GetAwaiter().GetResult();
        }
    }
}
