/*
 * Creates or updates the workspace type config for a type key from caller-posted JSON, saves, and
 * returns that config re-read in full. Security groups are looked up only for non-admins. The same
 * groups, user name and admin flag go to both the write and the read in WorkspaceDbService.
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
	public class AddOrUpdateWorkspaceConfigAction : BaseWorkspaceDbAction<ConfigDTO>
	{
        private readonly string typeKey;
        private readonly string json;

		public AddOrUpdateWorkspaceConfigAction( ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, IPrincipal currentPrincipal, ISecurityGroupHandler securityGroupHandler,  string typeKey, string json, bool isOnPrem ) : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.typeKey = typeKey;
            this.json = json;
		}
        
        /// <summary>
        /// The action rejects no caller here; the user's groups and admin flag are passed on to
        /// WorkspaceDbService.
        /// </summary>
        protected override bool HasPermissions()
        {
            return true;
        }

        protected override ConfigDTO ExecuteInternal()
        {
            var db = LazyDb.Value;
            var config = JsonConvert.DeserializeObject<WorkspaceTypeConfigDTO>(json);
            string[] securityGroups = new String[0];
            if (!IsGlobalAdmin())
            {
                securityGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            }
            // The re-read below uses the TypeKey of the entity returned here, not the
            // constructor's typeKey.
            var typeConfig = WorkspaceDbService.AddOrUpdateWorkspaceConfig(db, typeKey, config, securityGroups, UserName, IsGlobalAdmin());
            db.SaveChanges();

            PagingInfo paging;
            return WorkspaceDbService.GetWorkspaceConfigs(db, securityGroups, UserName, IsGlobalAdmin(), WorkspaceDbService.GetWorkspaceConfigMode.Full, out paging, typeConfig.TypeKey).FirstOrDefault();
        }

        /// <summary>
        /// The base class already maps UnauthorizedAccessException to MissingPermissions; every
        /// other failure becomes FailedToUpdateConfigs.
        /// </summary>
        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToUpdateConfigs, ex);
        }
	}
}
