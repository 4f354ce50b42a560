/*
 * Keeps the revision fields of each SharePoint list item and its database record in step, and
 * computes due dates. SyncItems walks a list and calls SyncItem for each item. SyncItem finds or
 * creates the record, asks GetDiff for two change sets, one per side, and applies them with
 * ApplyItemValues, saving or writing back only what changed. UpdateItem writes caller changes to
 * SharePoint, reloads the item and then runs SyncItem. SyncResourceRevisionInterval reuses
 * UpdateItem for items that followed a resource's old interval. AddInterval takes the item
 * interval, else the resource interval, else 365, counted in days or, with isDev, in minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Common;
using Microsoft.SharePoint.Client;

using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class RevisionsHelper
    {
        //--- CONSTANTS -------------------------------------------------------
        public const int DefaultIntervalInDays = Constants.DefaultRevisionInterval;

        /// <summary>
        /// Shortcut for a non-dev sync of a whole list; when the logger is null, item failures go
        /// unreported.
        /// </summary>
        public static void SyncItems(TenantScopedGovernanceDb db, RevisionsResource resource, List list, ILogger logger = null)
        {
            SyncItems(db, resource, list, isDev: false, logger: logger);
        }

        public static void SyncItems(TenantScopedGovernanceDb db, RevisionsResource resource, List list, bool isDev, ILogger logger)
        {
            // True only when the root folder's property bag holds the flag that EnableRevisions
            // sets on a list whose versioning it switched on. In that case, a first sync in
            // GetDiff ignores SharePoint's last revision date and the last major version date, and
            // falls back to today.
            var shouldSetLastRevisionDateEmpty = list.RootFolder.Properties.FieldValues.ContainsKey(Constants.IsVersionHistoryDisabledBeforeRevisionsProperty)
                                                 && Convert.ToBoolean(list.RootFolder.Properties[Constants.IsVersionHistoryDisabledBeforeRevisionsProperty]);

            // Each item is synced on its own. An exception is logged with the item id and the list
            // URL and then swallowed, so one failing item does not stop the rest.
            list.DoForAllItems(item =>
            {
                try
                {
                    SyncItem(db, resource, new SpRevisionItem(item), isDev: isDev, shouldSetLastRevisionDateEmpty: shouldSetLastRevisionDateEmpty);
                }
                catch (Exception e)
                {
                    logger?.LogError(e, $"Failed to sync revisions item {item.Id} on list {resource.ResourceUrl}: {e.Message}");
                }
            });
        }

        //--- HELPER FUNCTION TO GET A REVISION ITEM BASED ON A ID -------------------------------
        /// <summary>
        /// Get an item by a given ID to make a SP item dynamic
        /// </summary>
        public static RevisionsItem SyncItem(
            TenantScopedGovernanceDb db,
            RevisionsResource resource,
            ListItem spItem,
            int spItemId,
            List<ChangeType> changes,
            bool isDev,
            bool isOnPrem)
        {
            // A null list item is passed on as null, so the core overload treats it as deleted and
            // removes the record for spItemId.
            return SyncItem(db, resource, spItem == null ? null : new SpRevisionItem(spItem), spItemId, isDev: isDev, isOnPrem: isOnPrem);
        }

        public static RevisionsItem SyncItem(
            TenantScopedGovernanceDb db,
            RevisionsResource resource,
            SpRevisionItem spItem,
            bool isDev = false,
            bool isOnPrem = false,
            bool shouldSetLastRevisionDateEmpty = false)
        {
            // This overload takes the id from the item itself, so it cannot express a deletion;
            // the overload with an explicit spItemId handles that case.
            if (spItem == null)
            {
                throw new Exception("Item must not be null");
            }

            return SyncItem(db, resource, spItem, spItem.ItemId, isDev: isDev, isOnPrem: isOnPrem, shouldSetLastRevisionDateEmpty: shouldSetLastRevisionDateEmpty);
        }


        //--- SYNC ITEM ------------------------------------------------------------

        public static RevisionsItem SyncItem(
            TenantScopedGovernanceDb db,
            RevisionsResource resource,
            SpRevisionItem spItem,
            int spItemId,
            bool isDev,
            bool isOnPrem,
            bool shouldSetLastRevisionDateEmpty = false)
        {
            // The resource is required even for deletions, because the record lookup uses its id.
            if (resource == null)
            {
                throw new Exception("Resource must not be null.");
            }

            // The record is found by the pair of list item id and resource id, the same two values
            // that are given to a new record below.
            RevisionsItem dbItem = db.RevisionItems.Query.FirstOrDefault(i => i.ItemId == spItemId && i.ResourceId == resource.Id);

            // --- NULL SP ITEM IMPLIES: DELETE DB ITEM --- 

            if (spItem == null)
            {
                // A record already flagged IsDeleted is left alone, so a repeated delete causes no
                // second removal or save; every deletion returns null.
                if (dbItem != null && !dbItem.IsDeleted)
                {
                    db.RevisionItems.Remove(dbItem);
                    db.SaveChanges();
                }
                return null;
            }

            // --- IF THERE IS NO DB ITEM, CREATE DB ITEM ---------------

            dbItem = dbItem ?? new RevisionsItem()
            {
                ItemId = spItemId,
                ResourceId = resource.Id
            };      

            //--- COMPUTE DIFF BEWTEEN DB ITEM AND SP ITEM -------------------------------------------

            RevisionsItemsDiff diff = GetDiff(dbItem, spItem, resourceInterval: resource.RevisionInterval, isDev: isDev, LastMajorVersionDate: spItem.LastMajorVersionDate, shouldSetLastRevisionDateEmpty: shouldSetLastRevisionDateEmpty);

            // A new record has null dates and interval, so IsEmpty holds and GetDiff takes its
            // first-sync path; the DbItem half then names every field that GetDiff set, and those
            // names drive the copy below.
            string[] changedDbPropNames = diff.DbItem.ChangedPropNames;
            
            //--- UPDATE ITEM BASED ON DIFFERENCES TO PERSIST CHANGES IN DATABASE -------------------------------

            if (changedDbPropNames.Any())
            {
                //--- UPDATE ITEM --------------
                ApplyItemValues(source: diff.DbItem, target: dbItem, fieldNames: changedDbPropNames);
            }

            // if there are changed properties, or if dbItem is new, update db item
            if (changedDbPropNames.Any() || dbItem.Id == 0)
            {
                // Id 0 marks a record that was never saved, so a new record is stored even when
                // the diff is empty; the entity returned by AddOrUpdate is what this method hands
                // back.
                dbItem = db.RevisionItems.AddOrUpdate(dbItem);
            }

            string[] changedSpPropNames = diff.SpItem.ChangedPropNames;

            // SharePoint is written only when its half of the diff is non-empty, so an item that
            // is already in step causes no write.
            if (changedSpPropNames.Any())
            {
                //--- UPDATE ITEM --------------
                ApplyItemValues(source: diff.SpItem, target: spItem, fieldNames: changedSpPropNames);

                spItem.Update(isNewPublishedVersion: true);
            }           

            return dbItem;
        }

        //--- REVISIONS DIFF HELPER -------------------------------------------------------------------------

        public static RevisionsItemsDiff GetDiff(
            IRevisionsItem dbItem,
            IRevisionsItem spItem,
            int resourceInterval = 0,
            bool isDev = false,
            DateTime? LastMajorVersionDate = null,
            bool shouldSetLastRevisionDateEmpty = false)
        {
            // Works out what must change on each side without touching either item; SyncItem
            // applies the result. One instant, cut to whole seconds, serves as today for every
            // date set below.
            DateTime toDay = DateTimeExtensions.TrimToSecond(DateTime.UtcNow);

            // Both halves start empty, and the sections below only add keys. A later section
            // overwrites a key set by an earlier one, so the order of the checks decides the
            // result when several changes arrive together.
            var diff = new RevisionsItemsDiff();

            if (dbItem.IsEmpty())
            {
                DateTime? lastRevisionDate;
                if (!shouldSetLastRevisionDateEmpty)
                {
                    lastRevisionDate = spItem.LastRevisionDate ?? LastMajorVersionDate;
                }
                else
                {
                    lastRevisionDate = null;
                }

                // A null last major version date makes this comparison false. For a version older
                // than ten months, the item is taken as revised ten months ago and due in two
                // months, whatever its interval; for example, a version 14 months old gives last =
                // today minus 10 months and next = today plus 2 months.
                if (LastMajorVersionDate < toDay.AddMonths(-10))
                {
                    diff.DbItem.LastRevisionDate = toDay.AddMonths(-10);
                    diff.SpItem.LastRevisionDate = toDay.AddMonths(-10);
                    diff.DbItem.NextRevisionDate = toDay.AddMonths(2);
                }
                else
                {
                    // Example, not dev, no item interval, resource interval 0, no SharePoint
                    // dates, last major version on day D: last = D and next = D + 365 days.
                    diff.DbItem.LastRevisionDate = lastRevisionDate ?? toDay;
                    diff.DbItem.NextRevisionDate = spItem.NextRevisionDate ?? AddInterval(lastRevisionDate ?? toDay, spItem, resourceInterval, isDev);
                }

                // The interval and IsPublished are taken from SharePoint into the record, and both
                // keys are recorded even when their values are null or false.
                diff.DbItem.RevisionInterval = spItem.RevisionInterval;
                diff.DbItem.IsPublished = spItem.IsPublished;

                // This copies only the three default fields, never IsPublished. Because the empty
                // SharePoint half reads null for each field, only non-null values are copied.
                ApplyItemValues(source: diff.DbItem, target: diff.SpItem);

                return diff;
            }
            else if (dbItem.IsEqualTo(spItem))
            {
                // no change required
                return diff;
            }

            //--- Check if and RevisionInterval change took place  ---------------------
            if (spItem.RevisionInterval != dbItem.RevisionInterval)
            {
                // On an interval change, the next date is recomputed from the stored last date (or
                // today) with SharePoint's new interval. Example: last on day D, interval changed
                // from 365 to 180, not dev: next becomes D + 180, and SharePoint is corrected if
                // it holds any other date.
                DateTime newNextRevisionDate = AddInterval(dbItem.LastRevisionDate ?? toDay, spItem, resourceInterval, isDev);

                // Check if a intervall change is happened
                diff.DbItem.RevisionInterval = spItem.RevisionInterval;
                diff.DbItem.NextRevisionDate = newNextRevisionDate;


                if (spItem.NextRevisionDate != newNextRevisionDate)
                {
                    diff.SpItem.NextRevisionDate = newNextRevisionDate;
                }
            }

            //--- Check if a revision incidence has occurred --------------------------
            if (dbItem.LastRevisionDate != spItem.LastRevisionDate)
            {
                // update revision date when a revision is done
                SetLastRevisionDate(dbItem, spItem, diff, toDay, resourceInterval, isDev, LastMajorVersionDate);

                // check if there is a change in publishing
                if (!spItem.IsPublished)
                {
                    // Any difference in the last revision date counts as a revision done now:
                    // SetLastRevisionDate uses today, not SharePoint's value, and restarts the
                    // interval from today. It also marks as published whichever side is not yet
                    // published.
                    diff.SpItem.IsPublished = true;
                }

                if (!dbItem.IsPublished)
                {
                    diff.DbItem.IsPublished = true;
                }
            }

            //--- Check if the next revision date has been changed -----------------
            if (dbItem.NextRevisionDate != spItem.NextRevisionDate)
            {
                // the revision interval is set to null in case of forced update by user
                // in order not to override the custom revision data
                if (spItem.RevisionInterval != null)
                {
                    diff.SpItem.RevisionInterval = null;
                }

                if (dbItem.RevisionInterval != null)
                {
                    diff.DbItem.RevisionInterval = null;
                }

                //--- on empty next revision date: use profile revision date instead ----------
                DateTime finalRevisionDate = spItem.NextRevisionDate ?? AddInterval(dbItem.LastRevisionDate ?? toDay, dbItem, resourceInterval, isDev);

                // save revision date in database item
                diff.DbItem.NextRevisionDate = finalRevisionDate;

                //-- revert revision date in site list if the revision date has been changed but does not match --
                if (spItem.NextRevisionDate != finalRevisionDate)
                {
                    // If SharePoint's next date was cleared, the date recomputed from the record's
                    // last date and the record's stored interval (or the resource interval, or
                    // 365) is written back. A date set in SharePoint equals finalRevisionDate and
                    // is kept.
                    diff.SpItem.NextRevisionDate = diff.DbItem.NextRevisionDate;
                }
            }

            //--- check if there is a visibilty change
            if (dbItem.IsPublished != spItem.IsPublished)
            {
                // A newly published SharePoint item counts as revised today and gets a new next
                // date; unpublishing only mirrors the flag. Both halves record the flag.
                if (spItem.IsPublished) 
                {
                    SetLastRevisionDate(dbItem, spItem, diff, toDay, resourceInterval, isDev, LastMajorVersionDate);
                }

                diff.DbItem.IsPublished = spItem.IsPublished;
                diff.SpItem.IsPublished = spItem.IsPublished;
            }
            
            return diff;
        }

        /// <summary>
        /// The review date parameter is always today. The next date uses
        /// spItem's interval, the one this diff stores.
        /// </summary>
        private static void SetLastRevisionDate(IRevisionsItem dbItem, IRevisionsItem spItem, RevisionsItemsDiff diff, DateTime lastRevisionDate, int resourceInterval, bool isDev, DateTime? LastMajorVersionDate = null)
        {
            diff.DbItem.LastRevisionDate = lastRevisionDate;

            var newNextRevisionDate = AddInterval(lastRevisionDate, spItem, resourceInterval, isDev);

            // compute new next revision date and set fields accordingly in SP item
            diff.DbItem.NextRevisionDate = newNextRevisionDate;

            // The record always takes both dates. SharePoint gets only the ones it does not
            // already hold, which keeps the write in SyncItem limited to real changes.
            if (spItem.NextRevisionDate != newNextRevisionDate)
            {
                diff.SpItem.NextRevisionDate = newNextRevisionDate;
            }

            if (spItem.LastRevisionDate != lastRevisionDate)
            {
                diff.SpItem.LastRevisionDate = lastRevisionDate;
            }
        }

        //--- HANDLE INCOMING CHANGE OVER API ------------------------------------------------------------

        /// <summary>
        /// Update a given list item
        /// </summary>
        public static ApiRevisionsItem UpdateItem(
            TenantScopedGovernanceDb db,
            ClientContext context,
            List list,
            RevisionItemChanges itemChanges,
            string userName = null,
            bool isDev = false,
            bool isOnPrem = false)
        {
            //--- VALIDATE CHANGES -----------------------------------------------------------------

            //--- VALIDATE PUBLISHING CHANGES
            itemChanges.EnsureValid();

            //--- GET LISTDEF -----------------------------------------------------------------

            RevisionsResource resource = GovernanceResourceHelper.GetResourceFromList<RevisionsResource>(db.RevisionResources, list);

            // no resource found --> exception
            if (resource == null)
            {
                // Only lists registered as revision resources can be changed through this path.
                throw new Exception($"Revisions not enabled on list.");
            }

            //--- GET ITEM -----------------------------------------------------------------

            ListItem spItem = list.GetItemById(itemChanges.ItemId);

            //--- Load item properties ----------------------------------------------

            context.Load(spItem);
            // The item is loaded before the permission check and before its fields are wrapped.
            context.ExecuteQuery();

            //--- Check if user has permission to edit item for current list  ----------------------

            //--- if a user is given, ensure that user has appropriate permission
            if (userName != null
                && !Util.HasItemPermissions(context, spItem, userName, PermissionKind.EditListItems))
            {
                // The check runs only when a user name is given; calls without one, such as those
                // from SyncResourceRevisionInterval, skip it.
                throw new Exception($"User '{userName}' does not have enough permissions to edit list items.");
            }

            //--- UPDATE SP ITEM  ----------------------

            var spRevisionItem = new SpRevisionItem(spItem);

            // Copies the fields named in ChangedPropNames; an empty list falls back to the default
            // set in ApplyItemValues, which is both dates and the interval.
            ApplyItemValues(itemChanges, spRevisionItem, itemChanges.ChangedPropNames);

            // No new published version here, unlike the write in SyncItem.
            spRevisionItem.Update(isNewPublishedVersion: false);

            //--- RELOAD SP ITEM -------------------------

            spItem = list.GetItemById(itemChanges.ItemId);

            // The item is fetched again after the write, so SyncItem works on the values
            // SharePoint now holds and not on the local wrapper.
            context.Load(spItem);
            context.ExecuteQuery();

            //--- HANDLE HISTORY ITEM ------------------------------------------------------------

            RevisionsItem dbItem = SyncItem(db, resource, new SpRevisionItem(spItem), isDev: isDev);

            //--- RETURN CHANGES -------------------------------------------------------------

            return new ApiRevisionsItem()
            {
                ItemId = itemChanges.ItemId,
                LastRevisionDate = dbItem.LastRevisionDate,
                NextRevisionDate = dbItem.NextRevisionDate,
                RevisionInterval = dbItem.RevisionInterval,
                IsPublished = dbItem.IsPublished
            };
        }

        /// <summary>
        /// Names outside the four known fields are ignored, and an empty list means both dates and
        /// the interval but never IsPublished.
        /// </summary>
        private static void ApplyItemValues(IRevisionsItem source, IRevisionsItem target, params string[] fieldNames)
        {
            string[] fieldsToApply = fieldNames.Any() ? fieldNames : new[] { "LastRevisionDate", "NextRevisionDate", "RevisionInterval" };

            foreach (string fieldToApply in fieldsToApply)
            {
                switch (fieldToApply)
                {
                    case "NextRevisionDate":
                        // Each field is assigned only when it differs, because assigning to a
                        // RevisionsItemDiff target adds the key to Values and so marks the field
                        // as changed even when the value is the same.
                        if (target.NextRevisionDate != source.NextRevisionDate)
                        {
                            target.NextRevisionDate = source.NextRevisionDate;
                        }
                        break;

                    case "LastRevisionDate":
                        if (target.LastRevisionDate != source.LastRevisionDate)
                        {
                            target.LastRevisionDate = source.LastRevisionDate;
                        }
                        break;

                    case "RevisionInterval":
                        if (target.RevisionInterval != source.RevisionInterval)
                        {
                            target.RevisionInterval = source.RevisionInterval;
                        }
                        break;

                    case "IsPublished":
                        if (target.IsPublished != source.IsPublished)
                        {
                            target.IsPublished = source.IsPublished;
                        }
                        break;
                }
            }
        }
              
        private static int GetRevisionInterval(IRevisionsItem spItem, int resourceInterval)
        {
            // Example: item interval null and resource interval 0 give DefaultIntervalInDays, 365;
            // an item interval of 30 wins over any resource value.
            return spItem.RevisionInterval ?? (resourceInterval > 0 ? resourceInterval : DefaultIntervalInDays);
        }

        private static DateTime AddInterval(DateTime lastRevisionDate, IRevisionsItem spItem, int resourceInterval, bool isDev)
        {
            int revisionInterval = GetRevisionInterval(spItem, resourceInterval);
            // In dev mode the interval counts minutes, so an interval of 30 makes an item due 30
            // minutes after its last revision rather than 30 days.
            if (!isDev)
            {
                return lastRevisionDate.AddDays(revisionInterval);
            }
            else
            {
                return lastRevisionDate.AddMinutes(revisionInterval);
            }
        }

        //--- HANDLE CROSS-LIST INTERVAL CHANGE ------------------------------------------------------

        public static void SyncResourceRevisionInterval(
            TenantScopedGovernanceDb db, 
            List list, 
            ClientContext ctx, 
            RevisionsResource resource,
            int oldRevisionInterval,
            bool isDev = false)
        {
            //--- FILTER ALL DB ITEMS THAT DON'T HAVE A CUSTOM REVISION INTERVAL AND COMPUTED DAYS to NEXT-DUE-DATE = OLD-REVISION-INTERVAL ------

            IQueryable<RevisionsItem> filteredDbItemsQuery = db.RevisionItems.Query
                .Where(i => i.ResourceId == resource.Id
                    && i.RevisionInterval == null
                    && (
                        isDev
                        ? System.Data.Entity.DbFunctions.DiffMinutes(i.LastRevisionDate, i.NextRevisionDate) == oldRevisionInterval
                        : System.Data.Entity.DbFunctions.DiffDays(i.LastRevisionDate, i.NextRevisionDate) == oldRevisionInterval));

            //--- EXECUTE FOR EACH ITEM -------------------------------------------------------------------------------------

            foreach (RevisionsItem item in filteredDbItemsQuery.ToArray())
            {
                // Selected items have no interval of their own, and their next date lies exactly
                // the old interval after their last date (in days, or in minutes in dev); a null
                // date makes DiffDays null, so such items are not matched. Each selected item has
                // its next date cleared through UpdateItem, so the sync inside it recomputes the
                // date with the interval of the resource that UpdateItem loads. The query is
                // materialized by ToArray before the loop.
                UpdateItem(db, ctx, list, new RevisionItemChanges() { ItemId = item.ItemId, NextRevisionDate = null }, isDev: isDev);
            }
        }
    }
}
