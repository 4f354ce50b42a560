/*
 * Per-list default interval; zero or less falls back to 365, and with isDev it is counted in
 * minutes.
 */
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class RevisionsResource : BaseResource
    {
        //--- REVISION INTERVAL ---------------------------------------------------------
        public int RevisionInterval { get; set; }
    }
}
