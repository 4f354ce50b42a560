using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Common.Roles
{
    /// <summary>
    /// Base role service mainly containing the logic imnplemented InRole and GetRoles.
    /// </summary>
    public abstract class BaseRoleService : IRoleService
    {
        /// <summary>
        /// Role name granted to the tenant's subscription manager.
        /// </summary>
        protected abstract string AdminRoleName { get; }
        private readonly Tenant tenant;
        private readonly ClaimsPrincipal claimsUser;

        protected BaseRoleService(ClaimsPrincipal claimsUser, Tenant tenant)
        {
            this.claimsUser = claimsUser;
            this.tenant = tenant;
        }

        /// <summary>
        /// Returns an indication whether the current user has the given role either from the token or from the database.
        /// </summary>
        /// <param name="roleName">The name of the role for which the check shall be performed.</param>
        public bool IsUserInRole(string roleName)
        {
            // Without a principal there are no roles at all, not even the database admin role.
            if (claimsUser == null)
            {
                return false;
            }
            // A role is held if any source grants it: the role claim, the subscription-manager
            // check, or the identity's own IsInRole.
            return claimsUser.IsInMpRole(roleName) || GetDbRoles().Contains(roleName) || claimsUser.IsInRole(roleName);
        }

        /// <summary>
        /// Provide the roles of the current user.
        /// </summary>
        public HashSet<string> GetRoles()
        {
            if (claimsUser == null)
            {
                return new HashSet<string>();
            }
            // IsInRole is not consulted here, so roles known only to the identity do not appear in
            // this set.
            return claimsUser.GetUserMpRoles().Union(GetDbRoles()).ToHashSet();
        }

        /// <summary>
        /// Provide the roles of the current user from our database. The only one provided here is the admin role.
        /// </summary>
        private HashSet<string> GetDbRoles()
        {
            var roles = new HashSet<string>();
            // The admin role is the only role that comes from tenant data.
            if (IsSubscriptionManager())
            {
                roles.Add(AdminRoleName);
            }
            return roles;
        }

        /// <summary>
        /// Returns an indication whether the current user is the subscription manager of the current tenant.
        /// </summary>
        public bool IsSubscriptionManager()
        {
            // The UPN comparison ignores case. A tenant with no subscription manager never
            // matches.
            return tenant?.SubscriptionManager != null &&
                   string.Equals(tenant.SubscriptionManager, claimsUser.GetUpn(),
                       StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
