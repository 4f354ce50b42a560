/*
 * A User identity matches on an exact, case-sensitive claim; an AdGroup identity matches when its
 * key is in the user's groups.
 */
using System.Linq;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public static class IdentityExtensions
    {
        public static bool MatchesUser(this Identity identity, string userName, string[] securityGroups)
        {
            return (identity.Type == IdentityType.User && identity.Claim == userName) ||
                   (identity.Type == IdentityType.AdGroup && securityGroups.Contains(identity.Key));
        }
    }
}
