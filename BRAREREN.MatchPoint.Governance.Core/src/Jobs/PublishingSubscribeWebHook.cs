/*
 * Publishing variant of the governance webhook subscriber: it points the base lookup at the
 * tenant-scoped PublishingResources set and otherwise reuses the base class unchanged, so
 * subscribing resolves a publishing resource by URL and ensures its webhook.
 */
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;

namespace BRAREREN.MatchPoint.Governance.Core.Jobs
{
    public class PublishingSubscribeWebHook : BaseGovernanceSubscribeWebHook<PublishingResource>
    {
        protected override ITenantScopedEntityWrapper<PublishingResource> Resources => Db.PublishingResources;

        public PublishingSubscribeWebHook(ILogger logger, IWebHookSubscriber webHookSubscriber, ISharePointHelper spHelper, TenantScopedGovernanceDb db) : base(logger, webHookSubscriber, spHelper, db)
        {
        }
    }
}
