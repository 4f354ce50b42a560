/*
 * Applies a RevisionItemChanges to one item of a SharePoint list. ExecuteInternal rejects a
 * missing item ID, opens a context on the web URL and resolves the list by its GUID. It then hands
 * the database, list, changes, user name and dev flag to RevisionsHelper.UpdateItem and returns
 * that result.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions
{
    public class UpdateRevisionsItemAction : BaseGovernanceAction<ApiRevisionsItem>
    {
        private readonly RevisionItemChanges itemChanges;
        private readonly string userName;
        private readonly EnvSettings envSettings;

        public UpdateRevisionsItemAction(ILogger logger, IRoleService roleService,
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            string webUrl, string listId, RevisionItemChanges itemChanges, string userName,
            EnvSettings envSettings)
            : base(logger, roleService,
                  clientContextFactory, db,
                  webUrl, listId)
        {
            this.itemChanges = itemChanges;
            this.userName = userName;
            this.envSettings = envSettings;
        }

        protected override ApiRevisionsItem ExecuteInternal()
        {
            // An int defaults to 0, so 0 means no item ID was supplied; the request is rejected
            // before any SharePoint call.
            if (this.itemChanges.ItemId == 0) throw new Exception("Item ID must be specified.");

            using var context = this.ClientContextFactory.Create(this.WebUrl);

            // Guid.Parse throws a FormatException when ListId is not a GUID string.
            var spList = context.Web.GetListById(Guid.Parse(this.ListId));

            // The using declaration disposes the context only after UpdateItem returns, so the
            // helper can still run queries on it.
            return RevisionsHelper.UpdateItem(this.Db, context, spList, this.itemChanges, userName, this.envSettings.IsDev, false);
        }

        protected override void EnsurePreChecks()
        {
            FeatureFlags.EnsureRevisionFeature(this.Db.Tenant);
        }
    }
}
