/*
 * Grants roles to one user by matching the user's name or security groups against a configured
 * administrator list. A match yields MPAdmin, WSAdmin and MetadataAdmin together. Otherwise, or
 * when no list is configured, the set is empty. IsUserInRole rebuilds the full set on each call.
 */
using BRAREREN.MatchPoint.Common.Roles;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;

    public class OnPremRoleService : IRoleService
    {
        // Fields
        private readonly List<string> administrators;

        private readonly ISecurityGroupHandler securityGroupHandler;

        private readonly IPrincipal user;

        public OnPremRoleService(IPrincipal user, List<string> administrators, ISecurityGroupHandler securityGroupHandler)
        {
            this.administrators = administrators;
            this.securityGroupHandler = securityGroupHandler;
            this.user = user;
        }

        /// <summary>
        /// Returns true if the user has the roleName
        /// </summary>
        public bool IsUserInRole(string roleName)
        {
            return this.GetRoles().Any(r => r == roleName);
        }

        /// <summary>
        /// Gets all Roles of the current User
        /// </summary>
        public HashSet<string> GetRoles()
        {
            var roles = new HashSet<string>();

            if (this.administrators == null)
            {
                // No administrator configured, no roles are granted
                return roles;
            }

            // Resolve user roles
            var userName = this.user.Identity.Name.ToLowerInvariant();
            // Result blocks until the group lookup has finished.
            var adGroups = this.securityGroupHandler.GetAllSecurityGroups()
                .Result;

            // A leading 'i:' prefix is removed case-insensitively, then each entry is lowered.
            var administrators = this.administrators.Select(a => a.StartsWith("i:", System.StringComparison.OrdinalIgnoreCase) ? a.Substring(2) : a).Select(a => a.ToLowerInvariant());
            // An entry matches if it equals the lowered user name, or if it equals any of the
            // user's group strings ignoring case. For example, the entry 'i:Corp\Admin1' becomes
            // 'corp\admin1' and matches the user 'CORP\Admin1'.
            if (!administrators.Any(a => a == userName || adGroups.Contains(a, System.StringComparer.OrdinalIgnoreCase)))
            {
                return roles;
            }

            // Current user is an administrator
            roles.Add("MPAdmin");
            roles.Add("WSAdmin");
            roles.Add("MetadataAdmin");

            return roles;
        }
    }
}
