/*
 * Binds the generic SyncItemsAction to PublishingResource. The sync logic itself arrives as a
 * delegate from the caller, and this class adds only the tenant publishing precheck.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing
{
    public class SyncPublishingItemsAction : SyncItemsAction<PublishingResource>
    {
        /// <summary>
        /// The delegate receives the tenant database, the resource, the SharePoint list, a flag and
        /// a logger. It is forwarded unchanged along with envSettings.
        /// </summary>
        public SyncPublishingItemsAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory,
            TenantScopedGovernanceDb db, ITenantScopedEntityWrapper<PublishingResource> dbResources, Action<TenantScopedGovernanceDb, PublishingResource, List, bool, ILogger> syncItemsAction, string webUrl, string listId, EnvSettings envSettings)
            : base(logger, roleService, clientContextFactory, db, dbResources, syncItemsAction, webUrl, listId, envSettings)
        {
        }

        /// <summary>
        /// Shares the publishing precheck with the other publishing actions.
        /// </summary>
        protected override void EnsurePreChecks()
        {
            Db.Tenant.EnsurePublishingFeature();
        }
    }
}
