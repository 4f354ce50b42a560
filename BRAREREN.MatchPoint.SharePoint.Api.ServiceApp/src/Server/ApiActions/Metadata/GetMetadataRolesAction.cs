/*
 * API action that returns the set of role names from the injected role service and requires only
 * the Basic licence feature. It overrides both permission hooks: the action never counts as global
 * administration and always reports that the caller has permission.
 */
using System.Collections.Generic;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata
{
    /// <summary>
    /// The caller's roles, from which the metadata UI decides what it offers.
    /// </summary>
    public class GetMetadataRolesAction : BaseApiAction<HashSet<string>>
    {
        private readonly IRoleService roleService;

        public override LicenseFeature RequiredLicense => LicenseFeature.Basic;

        public GetMetadataRolesAction(ILogger logger, IRoleService roleService) : base(logger)
        {
            this.roleService = roleService;
        }

        protected override HashSet<string> ExecuteInternal()
        {
            // The set comes straight from the role service, with no filtering or copying here.
            return roleService.GetRoles();
        }

        protected override bool IsGlobalAdmin()
        {
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
