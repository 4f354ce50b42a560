/*
 * Tells a User identity apart from an AdGroup identity.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public enum IdentityType
    {
        User,
        AdGroup
    }
}
