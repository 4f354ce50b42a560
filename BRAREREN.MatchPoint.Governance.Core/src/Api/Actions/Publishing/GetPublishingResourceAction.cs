/*
 * Read-only publishing action: the base GetResourceAction locates the stored PublishingResource.
 * This class supplies only the mapping to the PublishingApiResource payload and the tenant
 * publishing precheck.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing
{
    public class GetPublishingResourceAction : GetResourceAction<PublishingResource, PublishingApiResource>
    {
        public GetPublishingResourceAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory,
            TenantScopedGovernanceDb db, ITenantScopedEntityWrapper<PublishingResource> dbResources, string webUrl, string listId)
            : base(logger, roleService, clientContextFactory, db, dbResources,
                  webUrl, listId)
        {
        }

        /// <summary>
        /// Maps the stored entity to its API payload with the same FromResource factory
        /// EnablePublishingAction uses, so both actions return the same payload shape.
        /// </summary>
        protected override PublishingApiResource Transform(PublishingResource resource)
        {
            return PublishingApiResource.FromResource(resource);
        }

        /// <summary>
        /// Same tenant publishing check as the other publishing actions.
        /// </summary>
        protected override void EnsurePreChecks()
        {
            Db.Tenant.EnsurePublishingFeature();
        }
    }
}
