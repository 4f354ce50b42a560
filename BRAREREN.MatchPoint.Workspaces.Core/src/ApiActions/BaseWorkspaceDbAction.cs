/*
 * Shared base for workspace actions on the tenant-scoped database. It requires the WorkSpaces
 * license and keeps the injected services. In the constructor it builds, once, the claim-style
 * user name that subclasses pass on. Global admin status means holding the WSAdmin role, asked of
 * the role service on each call.
 */
using System;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.License.Core;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public abstract class BaseWorkspaceDbAction<T> : BaseWorkspaceApiAction<T>
    {
        protected readonly Lazy<TenantScopedWorkspacesDb> LazyDb;
        protected readonly ISecurityGroupHandler SecurityGroupHandler;
        protected readonly IRoleService RoleService;
        protected readonly IPrincipal CurrentPrincipal;
        protected readonly string UserName;

        public override LicenseFeature RequiredLicense { get { return LicenseFeature.WorkSpaces; } }
        protected BaseWorkspaceDbAction(ILogger logger, Lazy<TenantScopedWorkspacesDb> lazyDb, ISecurityGroupHandler securityGroupHandler, IRoleService roleService, IPrincipal currentPrincipal, bool isOnPrem) : base(logger)
        {
            LazyDb = lazyDb;
            SecurityGroupHandler = securityGroupHandler;
            // The name is lower-cased first. On-premises, "0#.w|dom\bob" becomes "i:0#.w|dom\bob"
            // and "dom\bob" stays unchanged. Online, "Bob" becomes "i:0#.f|membership|bob". A
            // principal with no identity name throws here.
            var unescapedUserName = currentPrincipal.Identity.Name.ToLowerInvariant();
            if (isOnPrem)
            {
                unescapedUserName = unescapedUserName.StartsWith("0") ? "i:" + unescapedUserName : unescapedUserName;
            }
            else
            {
                unescapedUserName = "i:0#.f|membership|" + unescapedUserName;
            }
            
            UserName = unescapedUserName;
            CurrentPrincipal = currentPrincipal;
            RoleService = roleService;
        }
        

        protected override bool IsGlobalAdmin()
        {
            return RoleService.IsUserInRole("WSAdmin");
        }
    }
}
