/*
 * Enables publishing on one SharePoint list and returns its payload while item syncing continues
 * in the background. ExecuteInternal opens a client context for the web URL, turns on publishing
 * for the list found by ListId and ensures a stored PublishingResource. It then queues
 * PublishingHelper.SyncItems on a thread-pool task with its own database and client contexts, and
 * returns without waiting for that task.
 */
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing
{
    public class EnablePublishingAction : BaseGovernanceAction<PublishingApiResource>
    {
        /// <summary>
        /// Passed through to GovernanceResourceHelper.EnsureResource when the resource record is
        /// ensured.
        /// </summary>
        private readonly ISharePointHelper spHelper;
        /// <summary>
        /// Also handed to EnsureResource and not used elsewhere in this class.
        /// </summary>
        private readonly IWebHookSubscriber webHookSubscriber;

        public EnablePublishingAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory,
            ISharePointHelper spHelper, TenantScopedGovernanceDb db, IWebHookSubscriber webHookSubscriber, string webUrl, string listId)
            : base(logger, roleService, clientContextFactory, db, webUrl, listId)
        {
            this.spHelper = spHelper;
            this.webHookSubscriber = webHookSubscriber;
        }

        protected override PublishingApiResource ExecuteInternal()
        {
            using (var ctx = ClientContextFactory.Create(WebUrl, false))
            {
                // Guid.Parse throws FormatException if ListId is not a GUID, so a bad id fails
                // here before anything on the list changes.
                var list = ctx.Web.GetListById(Guid.Parse(ListId));
                list.EnablePublishing();
                // Passes null where EnableRevisionsAction passes a factory for a new resource.
                var resource = GovernanceResourceHelper.EnsureResource<PublishingResource>(Logger, Db.PublishingResources, webHookSubscriber, spHelper, list, null);
                // The background task opens its own client context, since ctx is disposed once
                // the method returns.
                StartAsyncTask(scopedDb =>
                {
                    using (var taskCtx = ClientContextFactory.Create(WebUrl, false))
                        PublishingHelper.SyncItems(scopedDb, resource, taskCtx.Web.GetListById(Guid.Parse(ListId)), false, null, null);
                });
                // The payload is built from the resource as ensured above and can be returned
                // before the background sync has finished.
                return PublishingApiResource.FromResource(resource);
            }
        }

        protected override void EnsurePreChecks()
        {
            Db.Tenant.EnsurePublishingFeature();
        }
        
        // Start an async task using a scoped database to avoid potential conflicts with the db context
        private void StartAsyncTask(Action<TenantScopedGovernanceDb> action)
        {
            // Connection string and tenant id are read here on the calling thread, so the task
            // lambda only captures these two values and not Db.
            var connectionString = Db.ConnectionString;
            var tenantId = Db.Tenant.TenantId;
            // The task is not awaited, so StartAsyncTask returns at once and the sync runs after
            // the request's action has completed.
            Task.Run(() =>
            {
                using (var context = new GovernanceDbContext(connectionString))
                {
                    var scopedDb = new TenantScopedGovernanceDb(context, new BRAREREN.MatchPoint.Common.Database.TenantInfo { TenantId = tenantId });
                    action.Invoke(scopedDb);
                }
            });
        }
    }
}
