/*
 * Lists the workspace requests the current user may approve. It resolves all of the user's
 * security groups, blocking on the asynchronous lookup, and passes them with the user name, the
 * global-admin flag and the LCID to WorkspaceDbService. The whole array is then returned as one
 * page.
 */
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;
using System;
using System.Security.Principal;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class GetApproverRequestsAction : BaseWorkspaceDbAction<PagingResult<WorkspaceRequestDTO>> {
        #region Privates

        private readonly int lcid;
        #endregion

        #region Public Methods

        public GetApproverRequestsAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> db, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, int lcid, bool isOnPrem = false)
            : base(logger, db, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.lcid = lcid;
        }

        #endregion

        protected override PagingResult<WorkspaceRequestDTO> ExecuteInternal() {
            // .Result blocks the calling thread until the group lookup finishes; a failed lookup
            // surfaces here as an exception.
            var allGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;

            var results = WorkspaceDbService.GetApproverWorkspaceRequests(LazyDb.Value, allGroups, UserName, IsGlobalAdmin(), lcid);
            // Everything comes back at once, so HasMore is always false and TotalResults equals
            // the array length.
            return new PagingResult<WorkspaceRequestDTO>() {
                HasMore = false,
                TotalResults = results.Length,
                Result = results
            };
        }

        protected override bool HasPermissions() {
            return true;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToGetPendingRequests, ex);
        }
    }
}
