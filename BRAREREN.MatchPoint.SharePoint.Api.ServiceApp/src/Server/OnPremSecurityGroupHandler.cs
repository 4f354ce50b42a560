/*
 * Builds the list of group identifiers for the current claims identity, which the role service
 * matches against administrator entries. Primary SID and group SID claim values are added raw.
 * Role, group SID and is-authenticated claims are added as SharePoint-encoded claim strings, so a
 * group SID appears in both forms. The returned task is already complete.
 */
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint.Administration.Claims;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Roles;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    public class OnPremSecurityGroupHandler : ISecurityGroupHandler
    {
        private readonly IClaimsIdentity ClaimsIdentity;

        public OnPremSecurityGroupHandler(IClaimsIdentity claimsIdentity)
        {
            ClaimsIdentity = claimsIdentity;
        }

        /// <summary>
        /// Returns the AD Groups
        /// </summary>
        public Task<string[]> GetAllSecurityGroups(string objectId = null)
        {
            List<string> groupIds = new List<string>();

            foreach (Claim claim in ClaimsIdentity.Claims)
            {
                // The raw SID strings allow matching against entries that hold a plain SID.
                if (claim.ClaimType == "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid" || claim.ClaimType == "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid")
                {
                    groupIds.Add(claim.Value);
                }

                if (claim.ClaimType == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" || claim.ClaimType == "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid" || claim.ClaimType == SPClaimTypes.IsAuthenticated)
                {
                    // The encoded string is built from the claim's type, value, value type and
                    // original issuer. The same value from a different issuer therefore encodes
                    // differently.
                    groupIds.Add(SPClaimProviderManager.Local.EncodeClaim(new SPClaim(claim.ClaimType, claim.Value, claim.ValueType, claim.OriginalIssuer)));
                }
            }

            return Task.FromResult(groupIds.ToArray());
        }
    }
}
