/*
 * Revisions types for changing items and resyncing a list. RevisionItemChanges adds an item ID and
 * validation to the RevisionsItemDiff fields. SyncRevisionsItemsAction passes the injected
 * per-list sync delegate to the generic SyncItemsAction and adds only the revisions feature check.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions
{
    public class RevisionItemChanges : RevisionsItemDiff
    {
        public int ItemId { get; set; }

        /// <summary>
        /// Only the fields that are set are checked, so a change that leaves interval or date null
        /// passes. An interval of 0 throws and 1 passes. The date is compared with UtcNow
        /// regardless of its Kind, so a value one second in the past throws.
        /// </summary>
        public void EnsureValid()
        {
            if (RevisionInterval.HasValue)
            {
                if (RevisionInterval.Value < 1) throw new Exception("Revision interval must be 1 day or higher.");
            }

            if (NextRevisionDate.HasValue)
            {
                if (NextRevisionDate.Value < DateTime.UtcNow) throw new Exception("Next revision date must be in the future.");
            }
        }
    }

    public class SyncRevisionsItemsAction : SyncItemsAction<RevisionsResource>
    {
        public SyncRevisionsItemsAction(ILogger logger, IRoleService roleService, 
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            ITenantScopedEntityWrapper<RevisionsResource> dbResources, Action<TenantScopedGovernanceDb, RevisionsResource, Microsoft.SharePoint.Client.List, bool, ILogger> syncItemsAction,
            string webUrl, string listId, EnvSettings envSettings) 
            : base(logger, roleService, 
                  clientContextFactory, db, dbResources, syncItemsAction,
                  webUrl, listId, envSettings)
        {
        }

        protected override void EnsurePreChecks()
        {
            FeatureFlags.EnsureRevisionFeature(this.Db.Tenant);
        }
    }
}
