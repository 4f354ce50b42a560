/*
 * Supplies on-premises user information by using the principal's identity name as the UPN. No
 * other field is set.
 */
using BRAREREN.MatchPoint.Common.User;
using System.Security.Principal;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    public class OnPremIdentityUserInformationService : IIdentityUserInformationService
    {
        public IdentityUserInformation GetPersonalUserInformation(IPrincipal user)
        {
            return new IdentityUserInformation
            {
                Upn = user.Identity.Name
            };
        }
    }
}
