/*
 * Specializes the generic DisableResourceAction for PublishingResource, passing every dependency,
 * the web URL and the list id straight to the base class. Its only added behavior is the precheck
 * override, which delegates to the tenant's publishing feature check.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing
{
    public class DisablePublishingResourceAction : DisableResourceAction<PublishingResource>
    {
        public DisablePublishingResourceAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory,
            TenantScopedGovernanceDb db, ITenantScopedEntityWrapper<PublishingResource> dbResources, IWebHookSubscriber webHookSubscriber, string webUrl, string listId)
            : base(logger, roleService, clientContextFactory, db, dbResources, webHookSubscriber,
                  webUrl, listId)
        {
        }

        /// <summary>
        /// Overrides the base precheck hook with the same tenant publishing check that the enable,
        /// get and sync publishing actions use.
        /// </summary>
        protected override void EnsurePreChecks()
        {
            Db.Tenant.EnsurePublishingFeature();
        }
    }
}
