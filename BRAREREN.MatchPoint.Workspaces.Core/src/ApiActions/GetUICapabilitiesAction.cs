/*
 * Computes which UI sections the current user may see, as a flag set. Any request the user filed
 * as requestor grants MyRequests. A global admin then also gets Create, Manage and PendingRequests
 * without any config lookup. Everyone else gets flags derived from the union of their permissions
 * across the workspace configs returned for their groups.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security.Principal;
using BRAREREN.License.Core;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class GetUICapabilitiesAction : BaseWorkspaceDbAction<UICapabilities> {
        public override LicenseFeature RequiredLicense => LicenseFeature.MatchPoint;

        protected override bool HasPermissions() {
            return true;
        }

        public GetUICapabilitiesAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, bool isOnPrem = false)
            : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
        }

        protected override UICapabilities ExecuteInternal() {
            // Matches requests whose requestor claim equals the current user name.
            var capabilities = LazyDb.Value.WorkspaceRequests.Query.Any(r => r.Requestor.Claim == UserName) ? UICapabilities.MyRequests : UICapabilities.None;

            if (IsGlobalAdmin()) {
                capabilities |= UICapabilities.Create | UICapabilities.Manage | UICapabilities.PendingRequests;
                return capabilities;
            }

            var groups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            // Only CurrentUserPermissions of each returned config is read below; the out value is
            // discarded.
            var configs = WorkspaceDbService.GetWorkspaceConfigs(LazyDb.Value, groups, UserName, false, WorkspaceDbService.GetWorkspaceConfigMode.Basic, out _);

            // ORs every config's permissions together starting from None, so an empty config list
            // leaves None and only the MyRequests check above can grant anything. E.g. Request on
            // one config and Approve on another give Create, MyRequests and PendingRequests.
            var allPermissions = configs.Aggregate(PermissionMask.None, (acc, cur) => {
                return acc | cur.CurrentUserPermissions;
            });

            if (allPermissions.HasFlag(PermissionMask.Create) || allPermissions.HasFlag(PermissionMask.Request)) {
                capabilities |= UICapabilities.Create;
            }
            if (allPermissions.HasFlag(PermissionMask.Request)) {
                capabilities |= UICapabilities.MyRequests;
            }

            if (allPermissions.HasFlag(PermissionMask.Approve)) {
                capabilities |= UICapabilities.PendingRequests;
            }

            // Either Edit or ManageUsers on any config is enough for Manage.
            if (allPermissions.HasFlag(PermissionMask.ManageUsers) || allPermissions.HasFlag(PermissionMask.Edit)) {
                capabilities |= UICapabilities.Manage;
            }

            return capabilities;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToLoadUICapabilities, ex);
        }
    }
}
