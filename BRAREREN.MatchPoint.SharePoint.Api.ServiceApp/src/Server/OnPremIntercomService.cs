/*
 * On-premises intercom service whose GetHash ignores the UPN and returns an empty string.
 */
using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    public class OnPremIntercomService : BRAREREN.MatchPoint.Config.Core.Services.Intercom.IIntercomService
    {
        public string GetHash(string upn)
        {
            return string.Empty;
        }
    }
}
