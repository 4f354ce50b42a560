/*
 * Maps any principal to identity information by wrapping it in a ClaimsPrincipal and delegating to
 * GetIdentityUserInformation.
 */
namespace BRAREREN.MatchPoint.Common.User
{
    using System.Security.Claims;
    using System.Security.Principal;
    using Roles;

    public class ClaimsIdentityUserInformationService : IIdentityUserInformationService
    {
        public IdentityUserInformation GetPersonalUserInformation(IPrincipal user)
        {
            var principal = new ClaimsPrincipal(user);
            return principal.GetIdentityUserInformation();
        }
    }
}
