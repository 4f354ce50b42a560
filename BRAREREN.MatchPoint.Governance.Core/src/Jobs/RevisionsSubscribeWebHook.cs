/*
 * Revisions variant of the governance webhook subscriber: it points the base lookup at the
 * tenant-scoped RevisionResources set and logs at trace level when constructed, leaving lookup,
 * error handling and webhook ensuring to the base class.
 */
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;

namespace BRAREREN.MatchPoint.Governance.Core.Jobs
{
    public class RevisionsSubscribeWebHook : BaseGovernanceSubscribeWebHook<RevisionsResource>
    {
        protected override ITenantScopedEntityWrapper<RevisionsResource> Resources => Db.RevisionResources;


        public RevisionsSubscribeWebHook(ILogger logger, IWebHookSubscriber webHookSubscriber, ISharePointHelper spHelper, TenantScopedGovernanceDb db) : base(logger, webHookSubscriber, spHelper, db)
        {
            logger.LogTrace("Constructed the WebHook subscriber.");
        }
    }
}
