/*
 * Holds role-name constants whose values equal their field names, for string role checks such as
 * IsUserInRole.
 */
namespace BRAREREN.MatchPoint.Common.Roles
{
    public static class KnownRoles
    {
        public const string MPAdmin = "MPAdmin";
        public const string WSAdmin = "WSAdmin";
        public const string MetadataAdmin = "MetadataAdmin";
        public const string GovernanceAdmin = "GovernanceAdmin";
    }
}
