/*
 * Lists the workspace requests made by the current user, fetched from WorkspaceDbService by user
 * name and LCID and returned as a single page.
 */
using System;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {

    public class GetMyRequestsAction : BaseWorkspaceDbAction<PagingResult<WorkspaceRequestDTO>> {
        #region Privates

        private readonly int lcid;
        #endregion

        #region Public Methods

        public GetMyRequestsAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> db, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, int lcid, bool isOnPrem = false)
            : base(logger, db, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.lcid = lcid;
        }
        #endregion

        protected override PagingResult<WorkspaceRequestDTO> ExecuteInternal() {
            // .Result blocks the calling thread until the asynchronous group lookup completes.
            var allGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            var results = WorkspaceDbService.GetMyWorkspaceRequests(LazyDb.Value, UserName, lcid);
            // A single page holds every result: HasMore stays false and TotalResults is the array
            // length, e.g. three requests give TotalResults 3.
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
            return new MPWorkspaceException(ErrorCode.FailedToGetMyRequests, ex);
        }
    }
}
