/*
 * Carries the single role name that RoleHandler checks through the role service.
 */
using Microsoft.AspNetCore.Authorization;

namespace BRAREREN.MatchPoint.Common.Roles
{
    public class RoleRequirement : IAuthorizationRequirement
    {
        public string RoleName { get; }

        public RoleRequirement(string roleName)
        {
            RoleName = roleName;
        }
    }

}
