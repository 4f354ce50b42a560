/*
 * Plugs publishing resources into the generic maintenance job runner: the base gets a wrapper over
 * the same GovernanceDbContext for its job sets, and this class supplies tenant-scoped database
 * views, per-tenant webhook subscribers and the resource query. Every tenant-scoped object is a
 * new TenantScopedGovernanceDb built over that one shared context, so changes made through any of
 * them are tracked by the same context.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Jobs
{
    public class
        PublishingMaintenanceJobRunner : BaseMaintenanceJobRunner<PublishingResource, PublishingResourceMaintenanceError,
            PublishingMaintenanceJob, PublishingTenantMaintenanceJob>
    {
        private readonly GovernanceDbContext db;
        private readonly Func<string, IWebHookSubscriber> createWebHookSubscriber;
        private readonly IClientContextFactoryFactory clientContextFactoryFactory;

        public PublishingMaintenanceJobRunner(ILogger logger, GovernanceDbContext db, Func<string, IWebHookSubscriber> createWebHookSubscriber, IClientContextFactoryFactory clientContextFactoryFactory) : base(logger, new PublishingMaintenanceDbContextWrapper(db))
        {
            this.db = db;
            this.createWebHookSubscriber = createWebHookSubscriber;
            this.clientContextFactoryFactory = clientContextFactoryFactory;
        }

        protected override ITenantScopedMaintenanceJobsDb<PublishingResource, PublishingResourceMaintenanceError, PublishingMaintenanceJob, PublishingTenantMaintenanceJob> CreateTenantScopedDb(string tenantId)
        {
            return CreateDb(tenantId);
        }

        protected override ISubscribeWebHook<PublishingResource> CreateWebHookSubscriber(string tenantId)
        {
            // Each call builds a fresh subscriber, webhook client, SharePoint helper and
            // tenant-scoped database for the given tenant id, all over the one database context.
            return new PublishingSubscribeWebHook(Logger, createWebHookSubscriber(tenantId), CreateSpHelper(tenantId), CreateDb(tenantId));
        }

        private TenantScopedGovernanceDb CreateDb(string tenantId)
        {
            return new TenantScopedGovernanceDb(db, new TenantInfo()
            {
                TenantId = tenantId
            });
        }

        protected override IQueryable<PublishingResource> GetBaseQuery()
        {
            // Returns the context's PublishingResources set directly, not through a tenant-scoped
            // wrapper, so no tenant filter is applied here.
            return db.PublishingResources;
        }

        private SharePointHelper CreateSpHelper(string tenantId) { 
            // The helper is built from a client context factory created for this tenant id, one
            // per call.
            return new SharePointHelper(clientContextFactoryFactory.Create(tenantId));
        }
    }
}
