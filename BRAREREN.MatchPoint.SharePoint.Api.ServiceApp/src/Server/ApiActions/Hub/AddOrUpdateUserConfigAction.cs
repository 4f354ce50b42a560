/*
 * Saves a user config by handing the given user name, version, JSON and token to a HubService
 * built by the base action.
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
    /// Stores the calling user's own config.
    /// </summary>
    public class AddOrUpdateUserConfigAction : BaseHubAction<ConfigurationResult>
    {
        /// <summary>
        /// The user whose config is written, as passed to the constructor.
        /// </summary>
        private readonly string userName;
        private readonly string version;
        private readonly string json;
        private readonly string token;

        public AddOrUpdateUserConfigAction(ILogger logger, IRoleService roleService, Lazy<ConfigStoreDbContext> configDb, string tenantId, IPrincipal currentPrincipal,
            string userName, string version, string json, string token) : base(logger, roleService, configDb, tenantId, currentPrincipal)
        {
            this.userName = userName;
            this.version = version;
            this.json = json;
            this.token = token;
        }

        protected override ConfigurationResult ExecuteInternal()
        {
            // Blocks on the async service call because ExecuteInternal is synchronous. Permissions
            // stay the hub base's, whose HasPermissions returns true.
            return CreateHubService().AddOrUpdateUserConfig(userName, version, json, token).GetAwaiter().GetResult();
        }
    }
}
