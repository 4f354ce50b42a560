/*
 * Two revisions API actions and one result type. DisableRevisionsResourceAction reuses the generic
 * disable flow and adds only the tenant's revisions feature check.
 * GetListNotificationsForUrlAction finds lists below a site URL that have revision items due soon
 * and counts those items per list. It then keeps only the lists where the calling user can edit
 * items. Each kept list is returned as a RevisionListNotification.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions
{
    public class DisableRevisionsResourceAction : DisableResourceAction<RevisionsResource>
    {
        public DisableRevisionsResourceAction(ILogger logger, IRoleService roleService,
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            ITenantScopedEntityWrapper<RevisionsResource> dbResources, IWebHookSubscriber webHookSubscriber,
            string webUrl, string listId)
            : base(logger, roleService,                  
                  clientContextFactory, db, dbResources, webHookSubscriber,
                  webUrl, listId)
        {
        }

        /// <summary>
        /// This feature check on the tenant is the only revisions-specific step added to the
        /// inherited disable action.
        /// </summary>
        protected override void EnsurePreChecks()
        {
            FeatureFlags.EnsureRevisionFeature(this.Db.Tenant);
        }
    }

    /// <summary>
    /// One list with due revision items: its URL, its list GUID and how many matching items it has.
    /// </summary>
    public class RevisionListNotification
    {
        public string ListUrl { get; set; }
        public Guid ListId { get; set; }
        public int Count { get; set; }
    }

    public class GetListNotificationsForUrlAction : BaseApiAction<RevisionListNotification[]>
    {
        private readonly TenantScopedGovernanceDb db;
        private readonly string url;
        private readonly IClientContextFactory clientContextFactory;
        private readonly ISharePointHelper spHelper;
        private readonly string userName;

        /// <summary>
        /// Resolved on the first list checked and reused for the others, so EnsureUser runs once
        /// per action. If that first attempt throws, the field stays null and the next list tries
        /// again.
        /// </summary>
        private string userLoginName;

        public override BRAREREN.License.Core.LicenseFeature RequiredLicense => License.Core.LicenseFeature.ListsLimited;

        public GetListNotificationsForUrlAction(ILogger logger, TenantScopedGovernanceDb db, IClientContextFactory clientContextFactory, ISharePointHelper spHelper, string userName, string url)
            : base(logger)
        {
            this.db = db;
            this.url = UrlUtil.Normalize(url);
            this.clientContextFactory = clientContextFactory;
            this.spHelper = spHelper;
            this.userName = userName;
            this.userLoginName = null;
        }

        protected override RevisionListNotification[] ExecuteInternal()
        {
            // An item qualifies when its next revision date is at most WarningThreshold days from
            // now, its resource has a webhook subscription, its resource URL lies below the given
            // URL, and it is not deleted. A past-due date gives a negative day difference, so it
            // qualifies too. The appended "/" keeps a sibling such as ".../siteA2" from matching
            // ".../siteA". Items are grouped by resource so each list yields one count.
            var revisionsResources = this.db.RevisionItems.Query
                .Where(i => System.Data.Entity.DbFunctions.DiffDays(DateTime.UtcNow, i.NextRevisionDate).Value <= Constants.WarningThreshold
                            && i.Resource.WebHookSubscriptionId != null
                            && i.Resource.ResourceUrl.StartsWith(url + "/")
                            && !i.IsDeleted)
                .GroupBy(i => i.Resource);

            // The projection and count run in the database, and ToArray materializes them. The
            // per-list permission check that follows runs in memory, because it needs a SharePoint
            // call for every list.
            return revisionsResources
                .Select(i => new
                {
                    i.Key.ResourceId,
                    i.Key.ResourceUrl,
                    Count = i.Count()
                })
                .ToArray()
                .Select(i => new RevisionListNotification
                {
                    Count = i.Count,
                    ListId = Guid.Parse(i.ResourceId),
                    ListUrl = i.ResourceUrl,
                })
                .Where(i =>
                {
                    using ClientContext context = this.clientContextFactory.Create(this.spHelper.GetWebUrl(i.ListUrl));
                    // Any failure, such as an unresolvable user, a missing list or no access,
                    // drops that list from the result instead of failing the whole call.
                    try
                    {
                        if (userLoginName == null)
                        {
                            User user = context.Web.EnsureUser(Util.CheckClaimsUser(userName));
                            context.Load(user, u => u.LoginName, u => u.IsSiteAdmin);
                            context.ExecuteQuery();
                            userLoginName = user.LoginName;
                        }

                        // The user must hold EditListItems on that particular list; a user with
                        // only read access gets no notification for it.
                        ClientResult<BasePermissions> userEffectivePermissions = context.Web.Lists.GetById(i.ListId).GetUserEffectivePermissions(userLoginName);
                        context.ExecuteQuery();

                        return userEffectivePermissions.Value.Has(PermissionKind.EditListItems);
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToArray();
        }

        /// <summary>
        /// Both base role checks pass for every caller. The only per-user filter is the
        /// EditListItems check in ExecuteInternal.
        /// </summary>
        protected override bool IsGlobalAdmin()
        {
            return true;
        }

        protected override bool HasPermissions()
        {
            return true;
        }

        protected override void EnsurePreChecks()
        {
            FeatureFlags.EnsureRevisionFeature(this.db.Tenant);
        }
    }
}
