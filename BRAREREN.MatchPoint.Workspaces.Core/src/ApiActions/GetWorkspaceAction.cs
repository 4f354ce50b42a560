/*
 * Loads one workspace's config and item values from its site. HasPermissions admits only users
 * that Util.IsOwnerOrAdmin accepts on the workspace site. ExecuteInternal reads the workspace
 * item, resolves its type config from the database and combines both into a WorkspaceResult.
 */
using System;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System.Security.Principal;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class GetWorkspaceAction : BaseWorkspaceAction<WorkspaceResult> {
        private readonly IGroupHandler groupHandler;

        public GetWorkspaceAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, string workspaceUrl, IClientContextFactory clientContextFactory, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, bool isOnPrem, IGroupHandler groupHandler = null)
            : base(logger, lazyDb, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.groupHandler = groupHandler;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToLoadWorkspace, ex);
        }

        protected override bool HasPermissions() {
            // Opens its own context, separate from the one ExecuteInternal opens for the data.
            using (var ctx = ClientContextFactory.Create(WorkspaceUrl)) {
                return Util.IsOwnerOrAdmin(ctx, UserName);
            }
        }
        protected override WorkspaceResult ExecuteInternal() {
            using (var ctx = ClientContextFactory.Create(WorkspaceUrl)) {
                var item = WorkspaceHelper.GetWorkspaceItem(ctx);
                // Unlike deletion, a missing item is an error here, which
                // TransformExceptionInternal maps to FailedToLoadWorkspace.
                if (item == null) throw new Exception("Cannot find workspace with URL '" + WorkspaceUrl + "'");
                var config = WorkspaceHelper.GetWorkspaceConfigFromItem(item, LazyDb.Value);
                // groupHandler defaults to null in the constructor and is passed through as given.
                var values = WorkspaceHelper.GetWorkspaceItemValues(config, item, ctx, groupHandler);
                return new WorkspaceResult(config, values);
            }
        }
    }
}
