/*
 * Turns on revision tracking for one SharePoint list, or changes the interval of an existing
 * revisions resource, then returns its payload. ExecuteInternal looks up the stored
 * RevisionsResource for the list. If one exists with a different interval, it saves the new
 * interval and resyncs in the background. Otherwise it enables revisions, ensures the resource,
 * and syncs items in the background. Background work runs through StartAsyncTask with a fresh
 * database context and a fresh client context.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions
{
    public class EnableRevisionsAction : BaseGovernanceAction<RevisionsApiResource>
    {
        private readonly ISharePointHelper spHelper;
        private readonly IWebHookSubscriber webHookSubscriber;
        /// <summary>
        /// The requested interval, compared with the stored one to pick the update path or the
        /// enable path.
        /// </summary>
        private readonly int revisionInterval;

        /// <summary>
        /// Only IsDev is read, and it is forwarded to both background sync calls.
        /// </summary>
        private readonly EnvSettings envSettings;

        public EnableRevisionsAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory,
            ISharePointHelper spHelper, TenantScopedGovernanceDb db, IWebHookSubscriber webHookSubscriber, string webUrl, string listId, int revisionInterval,
            EnvSettings envSettings)
            : base(logger, roleService, clientContextFactory, db, webUrl, listId)
        {
            this.spHelper = spHelper;
            this.webHookSubscriber = webHookSubscriber;
            this.revisionInterval = revisionInterval;
            this.envSettings = envSettings;
        }

        protected override RevisionsApiResource ExecuteInternal()
        {
            using (var ctx = ClientContextFactory.Create(WebUrl, false))
            {
                var list = ctx.Web.GetListById(Guid.Parse(ListId));
                // A null result here means the list has no stored revisions resource yet.
                var resource = GovernanceResourceHelper.GetResourceFromList<RevisionsResource>(Db.RevisionResources, list);
                // An existing resource with an equal interval also falls to the else branch, so
                // revisions are enabled and the resource is ensured again.
                if (resource != null && this.revisionInterval != resource.RevisionInterval)
                {
                    // A stored interval of zero or less is treated as the default. For example,
                    // stored 90 and requested 30 gives old 90, while stored 0 and requested 30
                    // gives Constants.DefaultRevisionInterval.
                    var oldRevisionInterval = resource.RevisionInterval > 0 ? resource.RevisionInterval : Constants.DefaultRevisionInterval;
                    resource.RevisionInterval = this.revisionInterval;
                    // The entity returned by AddOrUpdate replaces the local one, so both the
                    // closure and the payload use the saved record.
                    resource = Db.RevisionResources.AddOrUpdate(resource);
                    // The background task opens its own client context, since the using block
                    // disposes ctx once the method returns.
                    StartAsyncTask(scopedDb =>
                    {
                        using (var taskCtx = ClientContextFactory.Create(WebUrl, false))
                            RevisionsHelper.SyncResourceRevisionInterval(scopedDb, taskCtx.Web.GetListById(Guid.Parse(ListId)), taskCtx, resource, oldRevisionInterval, envSettings.IsDev);
                    });
                }
                else
                {
                    // Reached for a list without a resource, or when the interval is unchanged.
                    list.EnableRevisions();
                    // The factory builds a RevisionsResource carrying the requested interval.
                    resource = GovernanceResourceHelper.EnsureResource(Logger, Db.RevisionResources, webHookSubscriber, spHelper, list,
                        () => new RevisionsResource { RevisionInterval = this.revisionInterval });
                    StartAsyncTask(scopedDb =>
                        {
                            using (var taskCtx = ClientContextFactory.Create(WebUrl, false))
                                RevisionsHelper.SyncItems(scopedDb, resource, taskCtx.Web.GetListById(Guid.Parse(ListId)), envSettings.IsDev, Logger);
                        });
                }
                // Returned immediately, while either background sync may still be running.
                return RevisionsApiResource.FromResource(resource);
            }
        }

        protected override void EnsurePreChecks()
        {
            Db.Tenant.EnsureRevisionFeature();
        }
        
        // Start an async task using a scoped database to avoid potential conflicts with the db context
        private void StartAsyncTask(Action<TenantScopedGovernanceDb> action)
        {
            // Values are copied before Task.Run so the task never touches the request-scoped Db.
            var connectionString = Db.ConnectionString;
            var tenantId = this.Db.Tenant.TenantId;
            Task.Run(() =>
            {
                using (var context = new GovernanceDbContext(connectionString))
                {
                    var scopedDb = new TenantScopedGovernanceDb(context, new TenantInfo { TenantId = tenantId });
                    action.Invoke(scopedDb);
                }
            });
        }
    }
}
