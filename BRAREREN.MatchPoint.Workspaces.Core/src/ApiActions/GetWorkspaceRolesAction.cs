/*
 * Returns the set of role names from the role service, under the Basic license feature. It never
 * treats the caller as a global admin, lets every caller through the permission check, and wraps
 * any failure with the generic Exception error code.
 */
using System;
using System.Collections.Generic;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public class GetWorkspaceRolesAction : BaseWorkspaceApiAction<HashSet<string>>
    {
        private readonly IRoleService roleService;

        public override LicenseFeature RequiredLicense => LicenseFeature.Basic;

        public GetWorkspaceRolesAction(ILogger logger, IRoleService roleService) : base(logger)
        {
            this.roleService = roleService;
        }

        protected override HashSet<string> ExecuteInternal()
        {
            return roleService.GetRoles();
        }

        /// <summary>
        /// The caller is reported as not a global admin whatever their identity.
        /// </summary>
        protected override bool IsGlobalAdmin()
        {
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.Exception, ex);
        }
    }
}
