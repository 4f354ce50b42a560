/*
 * Stores a hub config version for the caller by passing the key, version, JSON and token to a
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
    /// Stores a new version of a hub config; administrators only. An outdated token is refused by
    /// the config store.
    /// </summary>
    public class AddOrUpdateHubConfigAction : BaseHubAction<HubResult>
    {
        private readonly string key;
        private readonly string version;
        private readonly string json;
        /// <summary>
        /// Passed unchanged to the hub service together with the other three values.
        /// </summary>
        private readonly string token;

        public AddOrUpdateHubConfigAction(ILogger logger, IRoleService roleService, Lazy<ConfigStoreDbContext> configDb, string tenantId, IPrincipal currentPrincipal,
            string key, string version, string json, string token) : base(logger, roleService, configDb, tenantId, currentPrincipal)
        {
            this.key = key;
            this.version = version;
            this.json = json;
            this.token = token;
        }

        protected override HubResult ExecuteInternal()
        {
            // ExecuteInternal is synchronous, so the task is blocked on. GetResult rethrows the
            // service's own exception rather than an AggregateException.
            return CreateHubService().AddOrUpdateHubConfig(key, version, json, token).GetAwaiter().GetResult();
        }

        protected override bool HasPermissions()
        {
            // Returns false where the hub base returns true. IsGlobalAdmin, the MPAdmin role
            // check, stays as in the base.
            return false;
        }
    }
}
