/*
 * Diagnostic API action that builds its reply only from properties of the service application
 * passed in, without touching a database or SharePoint content.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions
{
    /// <summary>
    /// Answers with the facts of the service application: name, type and version, farm,
    /// database and licence holder. Needs no licence and no role.
    /// </summary>
    public class PingAction : BaseApiAction<string>
    {
        private readonly ApiServiceApplication serviceApplication;

        public override LicenseFeature RequiredLicense => LicenseFeature.None;

        public PingAction(ILogger logger, ApiServiceApplication serviceApplication) : base(logger)
        {
            this.serviceApplication = serviceApplication;
        }

        protected override string ExecuteInternal()
        {
            // Database and LicenseInformation may be null and then leave their quoted slot empty,
            // as in database ''. Service and its Farm are read without ?., so both must be set.
            return string.Format("{0} '{1}' version {2}; farm {3}; database '{4}'; license holder '{5}'",
                serviceApplication.TypeName,
                serviceApplication.Name,
                serviceApplication.ApplicationVersion,
                serviceApplication.Service.Farm.Id,
                serviceApplication.Database?.Name,
                serviceApplication.LicenseInformation?.LicenseHolder);
        }

        protected override bool IsGlobalAdmin()
        {
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
