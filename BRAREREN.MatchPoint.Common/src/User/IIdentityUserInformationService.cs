/*
 * Declares building IdentityUserInformation for a given IPrincipal.
 */
using System.Security.Principal;

namespace BRAREREN.MatchPoint.Common.User
{
    public interface IIdentityUserInformationService
    {
        IdentityUserInformation GetPersonalUserInformation(IPrincipal user);
    }
}
