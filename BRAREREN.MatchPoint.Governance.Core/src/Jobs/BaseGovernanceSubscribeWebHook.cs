/*
 * Base for webhook subscribers that look up an already stored resource by URL in a tenant-scoped
 * set chosen by the subclass, then hand it to ResourceHelper.EnsureResource together with the
 * webhook subscriber and SharePoint helper. Subclasses supply only Resources; the lookup throws
 * instead of creating a record, so the resource row must exist before SubscribeWebHook is called.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Governance.Core.Jobs
{
    public abstract class BaseGovernanceSubscribeWebHook<TResource> : ISubscribeWebHook<TResource> where TResource : BaseResource, new()
    {
        private readonly ILogger logger;
        private readonly IWebHookSubscriber webHookSubscriber;
        private readonly ISharePointHelper spHelper;
        protected readonly TenantScopedGovernanceDb Db;

        protected BaseGovernanceSubscribeWebHook(ILogger logger, IWebHookSubscriber webHookSubscriber, ISharePointHelper spHelper, TenantScopedGovernanceDb db)
        {
            this.logger = logger;
            this.webHookSubscriber = webHookSubscriber;
            this.spHelper = spHelper;
            this.Db = db;
        }

        protected abstract ITenantScopedEntityWrapper<TResource> Resources { get; }

        public virtual async Task<TResource> SubscribeWebHook(string resourceUrl)
        {
            logger.LogTrace($"Getting the resource {resourceUrl} for subscribing to the webhook.");

            // Throws when no row matches, so EnsureResource below is reached only for resources
            // already in the set.
            var resource = await GetResource(resourceUrl);

            logger.LogTrace($"Ensuing resource {resourceUrl}");

            // The caller's resourceUrl is passed on as given, not the normalized form used for the
            // lookup; the factory builds an empty TResource, which the new() constraint allows.
            var ensuredResource =
                await
                    ResourceHelper.EnsureResource<TResource>(logger, webHookSubscriber, spHelper, Resources, resource,
                        () => new TResource { }, resourceUrl, true);

            logger.LogTrace($"Ensured resource {resourceUrl}");

            return ensuredResource;
        }

        private async Task<TResource> GetResource(string resourceUrl)
        {
            resourceUrl = UrlUtil.Normalize(resourceUrl);
            var resource = await Resources.Query.FirstOrDefaultAsync(x => x.ResourceUrl == resourceUrl);

            if (resource == null)
            {
                throw new Exception($"Resource with URL '{resourceUrl}' is not known or deleted.");
            }

            return resource;
        }
    }
}
