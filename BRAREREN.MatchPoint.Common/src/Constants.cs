/*
 * Shared names: the relative path of the on-premises API service and a list title.
 */
namespace BRAREREN.MatchPoint.Common
{
    public static class Constants
    {
        public const string OnPremApiUrl = "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/";
        public const string WorkspaceListName = "Site Metadata";
    }
}
