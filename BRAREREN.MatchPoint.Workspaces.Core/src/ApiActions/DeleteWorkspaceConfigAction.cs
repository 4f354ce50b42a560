/*
 * Deletes a workspace type config identified by its type key, together with the jobs, requests and
 * assignments that reference its id. After those removals, every identity with no assignments is
 * removed, across the whole identity set and not just those tied to this config. Returns false
 * when no config has the key and true once the removals are issued.
 */
using BRAREREN.MatchPoint.Common.Roles;
using System.Security.Principal;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Context;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class DeleteWorkspaceConfigAction : BaseWorkspaceDbAction<bool> {
        #region Privates

        private readonly string TypeKey;
        #endregion

        #region Public Methods

        public DeleteWorkspaceConfigAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, string typeKey, bool isOnPrem)
            : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            TypeKey = typeKey;
        }

        #endregion
        protected override bool HasPermissions() {
            return false;
        }

        protected override bool ExecuteInternal() {
            var db = LazyDb.Value;
            // SingleOrDefault throws if more than one config shares the key, so type keys are
            // expected to be unique.
            var config = db.WorkspaceTypeConfigs.Query.SingleOrDefault(c => c.TypeKey == TypeKey);
            if (config == null) {

                return false;
            }
            var jobs = db.WorkspaceJobs.Query.Where(a => a.WorkspaceTypeConfigId == config.Id).ToList();
            db.WorkspaceJobs.RemoveRange(jobs);
            var requests = db.WorkspaceRequests.Query.Where(a => a.WorkspaceTypeConfigId == config.Id).ToList();
            db.WorkspaceRequests.RemoveRange(requests);
            var assignments = db.Assignments.Query.Where(a => a.WorkspaceTypeConfigId == config.Id).ToList();
            db.Assignments.RemoveRange(assignments);
            var users = db.Identities.Query.Where(i => !i.Assignments.Any()).ToList();
            db.Identities.RemoveRange(users);

            // The config is removed last, after every row that references its id.
            db.WorkspaceTypeConfigs.Remove(config);
            return true;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToDeleteConfig, ex);
        }
    }
}
