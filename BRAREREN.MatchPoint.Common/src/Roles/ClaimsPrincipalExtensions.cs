/*
 * Reads identity and role data from a ClaimsPrincipal by finding claims by their type URI. The
 * getters return null rather than throwing when the principal or the claim is absent.
 * GetIdentityUserInformation bundles the name getters into one object, and the two role helpers
 * read the same role claim type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using BRAREREN.MatchPoint.Common.User;

namespace BRAREREN.MatchPoint.Common.Roles
{
    public static class ClaimsPrincipalExtensions
    {
        private const string MpClaimsRole = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

        public static string GetTenantId(this ClaimsPrincipal principal)
        {
            return principal?.Claims?
                .FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/identity/claims/tenantid")?.Value;
        }

        public static string GetUpn(this ClaimsPrincipal principal)
        {
            
            var upn = principal?.Claims?.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")?.Value;

            // With no upn claim, the identity name is used instead: it is lowercased and only the
            // text after the last '#' is kept, e.g. "a#b#User@X" becomes "user@x"; a name without
            // '#' is only lowercased.
            return upn ?? principal?.Identity.Name?.ToLower().Split('#').Last();
        }

        public static string GetSurName(this ClaimsPrincipal principal)
        {
            return principal?.Claims?.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname")?.Value;
        }

        public static string GetGivenName(this ClaimsPrincipal principal)
        {
            return principal?.Claims?.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname")?.Value;
        }

        public static string GetName(this ClaimsPrincipal principal)
        {
            return principal?.Claims?.FirstOrDefault(c => c.Type == "name")?.Value;
        }

        public static IdentityUserInformation GetIdentityUserInformation(this ClaimsPrincipal principal)
        {
            return new IdentityUserInformation
            {
                Upn = principal.GetUpn(),
                FirstName = principal.GetGivenName(),
                SurName = principal.GetSurName(),
                Name = principal.GetName()
            };
        }

        public static bool IsInMpRole(this ClaimsPrincipal principal, string roleName)
        {
            if (principal == null)
            {
                return false;
            }

            // An unauthenticated identity never passes, even if it carries the role claim.
            return principal.Identity.IsAuthenticated && principal.HasClaim(MpClaimsRole, roleName);
        }
        
        public static HashSet<string> GetUserMpRoles(this ClaimsPrincipal principal)
        {
            // Duplicate role claims collapse into one entry; a null principal yields an empty set,
            // never null.
            return principal?.Claims?.Where(c => c.Type == MpClaimsRole).Select(c => c.Value).ToHashSet() ?? new HashSet<string>();
        }
    }
}
