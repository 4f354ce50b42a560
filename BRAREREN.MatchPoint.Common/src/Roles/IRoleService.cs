/*
 * Declares a role check by name and retrieval of the role-name set.
 */
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Common.Roles
{
    public interface IRoleService
    {
        bool IsUserInRole(string roleName);
        HashSet<string> GetRoles();
    }
}
