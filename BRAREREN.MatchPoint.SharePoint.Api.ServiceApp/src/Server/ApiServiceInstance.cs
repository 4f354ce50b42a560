/*
 * Describes the per-server instance of the Api service in the SharePoint farm and decides which
 * server roles may run it. Application, single-server, single-server-farm, custom and
 * application-with-search roles accept it. Web front end, distributed cache, search and invalid
 * roles do not. ShouldProvision and IsReadyForRoleConversion apply the same split, and a role
 * value outside both lists raises ArgumentOutOfRangeException.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    using System;
    using System.Collections.Generic;
    using global::Microsoft.SharePoint;
    using global::Microsoft.SharePoint.Administration;

    public class ApiServiceInstance : SPIisWebServiceInstance
    {
        public ApiServiceInstance()
        {
        }
        public ApiServiceInstance(SPServer server, ApiService service) : base(server, service)
        {
        }

        public override bool ShouldProvision(SPServerRole serverRole)
        {
            // A role value missing from both groups falls through to the exception below rather
            // than defaulting to false.
            switch (serverRole)
            {
                case SPServerRole.Invalid:
                case SPServerRole.WebFrontEnd:
                case SPServerRole.DistributedCache:
                case SPServerRole.Search:
                case SPServerRole.WebFrontEndWithDistributedCache:
                    return false;
                case SPServerRole.Application:
                case SPServerRole.SingleServer:
                case SPServerRole.Custom:
                case SPServerRole.SingleServerFarm:
                case SPServerRole.ApplicationWithSearch:
                    return true;
            }
            throw new ArgumentOutOfRangeException("serverRole", serverRole, null);
        }

        public override bool IsReadyForRoleConversion(SPServerRole newRole, out IEnumerable<string> errorMessages)
        {
            switch (newRole)
            {
                case SPServerRole.Invalid:
                case SPServerRole.WebFrontEnd:
                case SPServerRole.DistributedCache:
                case SPServerRole.Search:
                case SPServerRole.WebFrontEndWithDistributedCache:
                    // The refusal message names the target role. For example, converting to
                    // WebFrontEnd yields "Conversion to new role 'WebFrontEnd' not supported.".
                    errorMessages = new List<string> { "Conversion to new role '" + newRole + "' not supported." };
                    return false;
                case SPServerRole.Application:
                case SPServerRole.SingleServer:
                case SPServerRole.Custom:
                case SPServerRole.SingleServerFarm:
                case SPServerRole.ApplicationWithSearch:
                    // A supported conversion returns an empty message list rather than null.
                    errorMessages = new List<string>();
                    return true;
            }
            throw new ArgumentOutOfRangeException("newRole", newRole, null);
        }

        public override string TypeName
        {
            get { return "MatchPoint Config Service Instance"; }
        }
    }
}
