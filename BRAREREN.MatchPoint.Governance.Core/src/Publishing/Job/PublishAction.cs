/*
 * Scheduled publish step: selects stored publishing items that are unpublished and due, and for
 * each one whose SharePoint versions show it unpublished, clears a conflicting unpublish date,
 * sets the IsPublished field and publishes the list item. It declares Publishing as its required
 * feature.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Data.Entity;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Publishing.Job
{
    public class PublishAction : BaseItemsAction<PublishingItem, PublishingResource, GovernanceFeatures>
    {
        protected override GovernanceFeatures RequiredFeatures => GovernanceFeatures.Publishing;

        public PublishAction(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory, ILogger logger) : base(db, clientContextFactoryFactory, logger)
        {
        }

        public override IQueryable<PublishingItem> GetItemsQueryable(DbSet<PublishingItem> dbSet)
        {
            // Worked case: publish date one hour ago and unpublish date two hours ago still
            // qualifies, because PublishDate >= UnpublishDate, so the later publish wins over the
            // earlier unpublish; DateTime.UtcNow is part of the query expression, so stored dates
            // are compared against UTC.
            return dbSet.Where(i => !i.IsPublished &&
                                    i.PublishDate < DateTime.UtcNow &&
                                                (
                                                    // unpublish date has not been set OR has not passed OR is not after publish date
                                                    i.UnpublishDate == null ||
                                                    i.UnpublishDate > DateTime.UtcNow ||
                                                    i.PublishDate >= i.UnpublishDate
                                                )
                                );
        }

        public override void ProcessItem(PublishingItem dbItem, ListItem spItem)
        {
            // Acts only when the version check reports the item as not yet published, so an item
            // already published in SharePoint is left as it is.
            if (!PublishingHelper.IsItemPublishedBasedOnVersions(spItem))
            {
                if (spItem[Constants.UnpublishDateFieldInternalName] is not null &&
                    spItem[Constants.PublishDateFieldInternalName] is not null &&
                    Convert.ToDateTime(spItem[Constants.UnpublishDateFieldInternalName]) <=
                        Convert.ToDateTime(spItem[Constants.PublishDateFieldInternalName]))
                {
                    // Remove unpublish dates, if they now happen before dates for publishing.
                    spItem[Constants.UnpublishDateFieldInternalName] = null;
                }

                // The field change is queued with SystemUpdate rather than a regular Update,
                // before the helper publishes the item.
                spItem[Constants.IsPublishedFieldInternalName] = true;
                spItem.SystemUpdate();

                PublishingHelper.PublishListItem(spItem);
            }
        }
    }
}
