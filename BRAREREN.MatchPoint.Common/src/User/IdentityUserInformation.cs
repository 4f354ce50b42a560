/*
 * Holds a user's Upn, FirstName, SurName and Name as plain settable properties.
 */
namespace BRAREREN.MatchPoint.Common.User
{
    public class IdentityUserInformation
    {
        public string Upn { get; set; }

        public string FirstName { get; set; }

        public string SurName { get; set; }

        public string Name { get; set; }
    }
}
