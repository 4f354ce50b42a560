/*
 * Authorization handler that satisfies a RoleRequirement when the injected role service reports
 * the current user in the required role.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace BRAREREN.MatchPoint.Common.Roles
{
    public class RoleHandler : AuthorizationHandler<RoleRequirement>
    {
        private readonly IRoleService roleService;

        public RoleHandler(IRoleService roleService)
        {
            this.roleService = roleService;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, RoleRequirement requirement)
        {
            if (roleService.IsUserInRole(requirement.RoleName))
            {
                context.Succeed(requirement);
                return;
            }
            // Fail makes the whole authorization fail, even if another handler succeeds for the
            // same requirement.
            context.Fail();
        }
    }
}
