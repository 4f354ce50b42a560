/*
 * Extends identity information with an IntercomHash string and a set of role names.
 */
namespace BRAREREN.MatchPoint.Common.User
{
    using System.Collections.Generic;

    public class UserInformation : IdentityUserInformation
    {
        public string IntercomHash { get; set; }

        public HashSet<string> Roles { get; set; }

        public UserInformation()
        {
        }
        /// <summary>
        /// Copies Upn, FirstName and SurName from the given information. Roles stays null until
        /// assigned.
        /// </summary>
        public UserInformation(IdentityUserInformation identityInformation)
        {
            this.Upn = identityInformation.Upn;
            this.FirstName = identityInformation.FirstName;
            this.SurName = identityInformation.SurName;
        }

    }
}
