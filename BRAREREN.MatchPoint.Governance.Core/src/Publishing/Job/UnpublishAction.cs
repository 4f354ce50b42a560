/*
 * Scheduled unpublish step: selects stored items marked published whose unpublish date has passed,
 * and for each one that SharePoint's versions still show as published, clears a publish date that
 * is not after the unpublish date, sets IsPublished to false and unpublishes the list item.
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
    public class UnpublishAction : BaseItemsAction<PublishingItem, PublishingResource,
        GovernanceFeatures>
    {
        /// <summary>
        /// Keeps its own copy of the logger that is also passed to the base, used for the trace
        /// entry in ProcessItem.
        /// </summary>
        private ILogger logger;
        protected override GovernanceFeatures RequiredFeatures => GovernanceFeatures.Publishing;

        public UnpublishAction(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory,
            ILogger logger) : base(db, clientContextFactoryFactory, logger)
        {
            this.logger = logger;
        }

        public override IQueryable<PublishingItem> GetItemsQueryable(DbSet<PublishingItem> dbSet)
        {
            // DateTime.UtcNow needed here, because it gets executed in SQL
            return dbSet.Where(i => i.IsPublished
                                && i.UnpublishDate < DateTime.UtcNow
            );
        }

        public override void ProcessItem(PublishingItem dbItem, ListItem spItem)
        {
            if (PublishingHelper.IsItemPublishedBasedOnVersions(spItem))
            {
                // Example: publish time 08:00 and unpublish time 12:00 on the item; 08:00 <=
                // 12:00, so the publish date is removed, leaving only the unpublish date now being
                // applied; equal times also clear it.
                if (spItem[Constants.PublishDateFieldInternalName] is not null &&
                    spItem[Constants.UnpublishDateFieldInternalName] is not null &&
                    Convert.ToDateTime(spItem[Constants.PublishDateFieldInternalName]) <=
                        Convert.ToDateTime(spItem[Constants.UnpublishDateFieldInternalName]))
                {
                    // Remove publish dates, if they are (before) the same unpublish dates.
                    spItem[Constants.PublishDateFieldInternalName] = null;
                }

                logger.LogTrace("Unpublishing item using the Publishing feature");

                spItem[Constants.IsPublishedFieldInternalName] = false;
                spItem.SystemUpdate();

                PublishingHelper.UnpublishListItem(spItem);
            }
        }
    }
}
