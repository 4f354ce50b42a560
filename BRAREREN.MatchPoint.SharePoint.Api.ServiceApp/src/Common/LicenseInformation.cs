using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common
{
    /// <summary>
    /// The licence of a service application, persisted as its child object beside the
    /// AuthenticationConfig.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3c1f7a52-8d0e-4b6f-9a27-5e4d1c9b0f63")]
    public class LicenseInformation : SPPersistedObject
    {
        [Persisted]
        public string LicenseKey;

        [Persisted]
        public string LicenseHolder;

        public LicenseInformation()
        {
        }

        public LicenseInformation(SPPersistedObject parent) : base("LicenseInformation", parent)
        {
        }
    }
}
