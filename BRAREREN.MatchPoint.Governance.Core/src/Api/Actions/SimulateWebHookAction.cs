/*
 * Replays the webhook processing path for one list on demand. ExecuteInternal refuses to run
 * unless the environment settings allow simulation. It then finds the stored resource whose URL
 * starts with the normalized web URL and whose ResourceId equals the list ID. From that resource
 * it builds a NotificationModel carrying the resource's unique ID as client state, plus the tenant
 * ID. That notification goes through GovernanceResourceHelper.ProcessWebHookNotification with the
 * supplied sync function, and the result is returned.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions
{
    public class SimulateWebHookAction<TItem, TResource> : BaseGovernanceAction<SimulateWebHook<TItem, TResource>>
        where TItem : IBaseItem<TResource> where TResource : BaseResource
    {
        /// <summary>
        /// Handed to ProcessWebHookNotification; the resource lookup here uses the tenant-scoped
        /// wrapper instead.
        /// </summary>
        private readonly DbSet<TResource> resourcesDbSet;
        private readonly ITenantScopedEntityWrapper<TResource> tenantScopedEntityWrapper;
        private readonly EnvSettings envSettings;
        private readonly Func<TenantScopedGovernanceDb, TResource, ListItem, int, List<ChangeType>, TItem> syncFunc;

        public SimulateWebHookAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            Func<TenantScopedGovernanceDb, TResource, ListItem, int, List<ChangeType>, TItem> syncFunc,
            DbSet<TResource> resourcesDbSet, ITenantScopedEntityWrapper<TResource> tenantScopedEntityWrapper, string webUrl, string listId, EnvSettings envSettings)
            : base(logger, roleService, clientContextFactory, db, webUrl, listId)
        {
            this.syncFunc = syncFunc;
            this.resourcesDbSet = resourcesDbSet;
            this.tenantScopedEntityWrapper = tenantScopedEntityWrapper;
            this.envSettings = envSettings;
        }

        protected override SimulateWebHook<TItem, TResource> ExecuteInternal()
        {
            if (!envSettings.AllowWebHookSimulation)
            {
                throw new Exception("Webhook simulation is only enabled on dev environment.");
            }

            string normalizedWebUrl = UrlUtil.Normalize(WebUrl);
            // This is a prefix match, so a resource stored under a deeper URL below WebUrl also
            // matches when its ResourceId equals ListId. If several match, FirstOrDefault takes
            // the first.
            TResource resource = tenantScopedEntityWrapper
                .Query
                .FirstOrDefault(r => r.ResourceUrl.StartsWith(normalizedWebUrl) && r.ResourceId == ListId);
            if (resource == null)
            {
                throw new Exception("Resource not found");
            }

            // Only ClientState and TenantId are filled; every other notification property keeps
            // its default value.
            NotificationModel notification = new NotificationModel()
            {
                ClientState = resource.ResourceUniqueId,
                TenantId = this.Db.Tenant.TenantId
            };
            return GovernanceResourceHelper.ProcessWebHookNotification(this.Db.GetDbContext(), resourcesDbSet, ClientContextFactory, syncFunc, notification, Logger);
        }

        /// <summary>
        /// Left empty, so no feature check runs; the AllowWebHookSimulation setting in
        /// ExecuteInternal is this class's only gate.
        /// </summary>
        protected override void EnsurePreChecks()
        {

        }
    }
}
