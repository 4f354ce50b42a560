/*
 * Base for actions that resync a SharePoint list's items with its stored resource. ExecuteInternal
 * opens a context on the web URL, resolves the list by GUID and looks up the matching stored
 * resource. It then invokes the injected sync delegate with the database, resource, list, dev flag
 * and logger. Subclasses add only their prechecks.
 */
using BRAREREN.License.Core;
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

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions
{
    public abstract class SyncItemsAction<T> : BaseGovernanceAction<bool> where T : BaseResource
    {
        private readonly ITenantScopedEntityWrapper<T> dbResources;
        private readonly Action<TenantScopedGovernanceDb, T, List, bool, ILogger> syncItemsAction;
        private readonly EnvSettings envSettings;

        protected SyncItemsAction(ILogger logger, IRoleService roleService,
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            ITenantScopedEntityWrapper<T> dbResources, Action<TenantScopedGovernanceDb, T, List, bool, ILogger> syncItemsAction, string webUrl, string listId, EnvSettings envSettings)
            : base(logger, roleService, clientContextFactory, db, webUrl, listId)
        {
            this.dbResources = dbResources;
            this.syncItemsAction = syncItemsAction;
            this.envSettings = envSettings;
        }

        protected override bool ExecuteInternal()
        {
            using var context = ClientContextFactory.Create(WebUrl);
            List list = context.Web.GetListById(Guid.Parse(ListId));
            T resource = GovernanceResourceHelper.GetResourceFromList(dbResources, list);
            // Exceptions from the delegate propagate to the caller. True is returned only after
            // the delegate completes, and the context is disposed afterwards.
            this.syncItemsAction(Db, resource, list, envSettings.IsDev, Logger);

            return true;
        }
    }
}
