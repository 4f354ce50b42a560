/*
 * Returns workspace configs by delegating to SearchWorkspaceConfigsAction with the same logger,
 * role service, database, group handler, principal, on-prem flag and optional type key, blocking
 * on its Execute task. It requires the MatchPoint license feature, and its HasPermissions accepts
 * every caller. Failures map to FailedToLoadConfigs.
 */
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Principal;
using BRAREREN.License.Core;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class GetWorkspaceConfigsAction : BaseWorkspaceDbAction<ConfigDTO[]> {
        private readonly bool isOnPrem;
        private readonly string typeKey;

        public override LicenseFeature RequiredLicense => LicenseFeature.MatchPoint;

        public GetWorkspaceConfigsAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, bool isOnPrem, string typeKey = null)
            : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.isOnPrem = isOnPrem;
            this.typeKey = typeKey;
        }
        protected override bool HasPermissions() {
            return true;
        }

        protected override ConfigDTO[] ExecuteInternal() {
            // A null typeKey is passed on unchanged; .Result blocks until the nested action
            // completes.
            return new SearchWorkspaceConfigsAction(Logger, RoleService, LazyDb, SecurityGroupHandler, CurrentPrincipal, isOnPrem, typeKey).Execute().Result;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToLoadConfigs, ex);
        }
    }
}
