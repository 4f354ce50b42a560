/*
 * Applies a caller-posted JSON array of role assignments to one existing workspace type config,
 * saves, and returns that config re-read in full. Only non-admins have their security groups
 * looked up; global admins pass an empty array. The update and the re-read both get the same
 * groups, user name and admin flag, so WorkspaceDbService scopes both steps the same way. Saving
 * comes before the re-read so the returned config includes the new assignments.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.ApiActions;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
	public class AddOrUpdateRoleAssignmentsAction : BaseWorkspaceDbAction<ConfigDTO>
	{
        private readonly string typeKey;
        private readonly string json;

		public AddOrUpdateRoleAssignmentsAction( ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, IPrincipal currentPrincipal, ISecurityGroupHandler securityGroupHandler,  string typeKey, string json, bool isOnPrem) : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.typeKey = typeKey;
            this.json = json;
		}
        
        /// <summary>
        /// This action itself turns no caller away; the user's groups and admin flag are handed to
        /// WorkspaceDbService instead.
        /// </summary>
        protected override bool HasPermissions()
        {
            return true;
        }

        protected override ConfigDTO ExecuteInternal()
        {
            var db = LazyDb.Value;
            var roleAssignments = JsonConvert.DeserializeObject<RoleAssignment[]>(json);

            string[] securityGroups = new string[0];
            if (!IsGlobalAdmin())
            {
                securityGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            }

            // First throws when no config has this type key; Include loads the current assignments
            // along with the config so UpdateAssignments sees them.
            var typeConfig = db.WorkspaceTypeConfigs.Query.Include(c=>c.Assignments).First(c => c.TypeKey == typeKey);
            WorkspaceDbService.UpdateAssignments(db, roleAssignments, typeConfig, securityGroups, UserName,
                IsGlobalAdmin());
            db.SaveChanges();

            PagingInfo paging;
            return WorkspaceDbService.GetWorkspaceConfigs(db, securityGroups, UserName, IsGlobalAdmin(), WorkspaceDbService.GetWorkspaceConfigMode.Full, out paging, typeConfig.TypeKey).FirstOrDefault();
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToUpdateConfigs, ex);
        }
	}
}
