/*
 * Revisions variant of the generic get-resource action. The base finds the stored
 * RevisionsResource for the list. Transform maps it to RevisionsApiResource, and EnsurePreChecks
 * applies the tenant's revisions feature check.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions
{
    public class GetRevisionsResourceAction : GetResourceAction<RevisionsResource, RevisionsApiResource>
    {
        public GetRevisionsResourceAction(ILogger logger, IRoleService roleService,
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            ITenantScopedEntityWrapper<RevisionsResource> dbResources, string webUrl, string listId)
            : base(logger, roleService,
                  clientContextFactory, db, dbResources,
                  webUrl, listId)
        {
        }

        /// <summary>
        /// Called only with a non-null resource, because the base returns default by itself when
        /// nothing matches.
        /// </summary>
        protected override RevisionsApiResource Transform(RevisionsResource resource)
        {
            return RevisionsApiResource.FromResource(resource);
        }

        protected override void EnsurePreChecks()
        {
            FeatureFlags.EnsureRevisionFeature(this.Db.Tenant);
        }
    }
}
