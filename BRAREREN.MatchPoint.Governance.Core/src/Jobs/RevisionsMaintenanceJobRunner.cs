/*
 * Plugs revisions resources into the generic maintenance job runner, mirroring the publishing
 * runner: the base receives a wrapper over the shared GovernanceDbContext for the revisions job
 * sets, while this class creates tenant-scoped database views, per-tenant webhook subscribers and
 * SharePoint helpers, and the resource query. Each factory step writes a trace log entry, so a run
 * can be followed at trace level.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Jobs
{
    public class
        RevisionsMaintenanceJobRunner : BaseMaintenanceJobRunner<RevisionsResource, RevisionsResourceMaintenanceError,
            RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob>
    {
        private readonly GovernanceDbContext db;
        private readonly Func<string, IWebHookSubscriber> createWebHookSubscriber;
        private readonly IClientContextFactoryFactory clientContextFactoryFactory;

        public RevisionsMaintenanceJobRunner(ILogger logger, GovernanceDbContext db, Func<string, IWebHookSubscriber> createWebHookSubscriber, IClientContextFactoryFactory clientContextFactoryFactory) : base(logger, new RevisionsMaintenanceDbContextWrapper(db))
        {
            this.db = db;
            this.createWebHookSubscriber = createWebHookSubscriber;
            this.clientContextFactoryFactory = clientContextFactoryFactory;
        }

        protected override ITenantScopedMaintenanceJobsDb<RevisionsResource, RevisionsResourceMaintenanceError, RevisionsMaintenanceJob, RevisionsTenantMaintenanceJob> CreateTenantScopedDb(string tenantId)
        {
            return CreateDb(tenantId);
        }

        protected override ISubscribeWebHook<RevisionsResource> CreateWebHookSubscriber(string tenantId)
        {
            // Builds its own TenantScopedGovernanceDb for the subscriber, separate from any
            // returned by CreateTenantScopedDb, though both wrap the same context.
            return new RevisionsSubscribeWebHook(Logger, createWebHookSubscriber(tenantId), CreateSpHelper(tenantId), CreateDb(tenantId));
        }

        private TenantScopedGovernanceDb CreateDb(string tenantId)
        {
            Logger.LogTrace("Created database");
            return new TenantScopedGovernanceDb(db, new TenantInfo()
            {
                TenantId = tenantId
            });
        }

        protected override IQueryable<RevisionsResource> GetBaseQuery()
        {
            Logger.LogTrace("Got base query");
            // Reads the context's RevisionsResources set directly rather than through a
            // tenant-scoped wrapper, so no tenant filter is applied here.
            return db.RevisionsResources;
        }

        private SharePointHelper CreateSpHelper(string tenantId)
        {
            Logger.LogTrace("Created SP Helper");
            // The helper is built from a client context factory created for the given tenant id,
            // one per call.
            return new SharePointHelper(clientContextFactoryFactory.Create(tenantId));
        }
    }
}
