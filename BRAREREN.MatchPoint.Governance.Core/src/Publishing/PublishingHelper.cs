/*
 * Keeps each list item's publishing state in step between SharePoint and the tenant's database.
 * SyncItems walks every item of a list and calls SyncItem for each one. SyncItem works out from
 * the file's version history whether the item is published, corrects the item's IsPublished and
 * date fields when they disagree, and then copies the dates and flag into a PublishingItem row.
 * PublishListItem and UnpublishListItem change the file's state through check-in, publish or
 * unpublish. Each CSOM call is queued until ExecuteQuery sends the batch.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Publishing
{
    public static class PublishingHelper
    {
        /// <summary>
        /// Each item gets its own try/catch, so one failing item is logged and the walk goes on.
        /// When utcNow is null, DateTime.UtcNow is read again for each item.
        /// </summary>
        public static void SyncItems(TenantScopedGovernanceDb db, PublishingResource resource, List list, bool isDev, DateTime? utcNow, ILogger logger)
        {
            list.DoForAllItems(item =>
            {
                try
                {
                    SyncItem(db, resource, item, item.Id, null, utcNow ?? DateTime.UtcNow);
                }
                catch (Exception e)
                {
                    logger?.LogError(e, $"Failed to sync publishing item {item.Id} on list {resource.ResourceUrl}: {e.Message}");
                }
            });
        }

        public static PublishingItem SyncItem(TenantScopedGovernanceDb db, PublishingResource resource, ListItem spItem, int spItemId, List<ChangeType> changes)
        {
            return SyncItem(db, resource, spItem, spItemId, changes, DateTime.UtcNow);
        }

        public static PublishingItem SyncItem(TenantScopedGovernanceDb db, PublishingResource resource, ListItem spItem, int spItemId, List<ChangeType> changes, DateTime utcNow)
        {
            // The row is matched on both the SharePoint item id and the resource, because item ids
            // repeat across lists.
            var item = db.PublishingItems.Query.FirstOrDefault(i => i.ItemId == spItemId && i.ResourceId == resource.Id);

            // A null spItem means the item is gone from the list, so its row is deleted and saved
            // right away.
            if (spItem == null)
            {
                if (item == null)
                {
                    return null;
                }
                db.PublishingItems.Remove(item);
                db.SaveChanges();
                return null;
            }

            object isPublished = spItem[Constants.IsPublishedFieldInternalName];
            var isPublishedBool = Convert.ToBoolean(isPublished);
            bool isItemPublishedBasedOnVersions = PublishingHelper.IsItemPublishedBasedOnVersions(spItem);
            // Convert.ToBoolean(null) gives false, so the null check forces a first write even for
            // an unpublished item whose flag field is still empty.
            if (isItemPublishedBasedOnVersions != isPublishedBool || isPublished == null)
            {
                var fieldName = isItemPublishedBasedOnVersions ? Constants.PublishDateFieldInternalName : Constants.UnpublishDateFieldInternalName;
                // A published item takes the creation time of its first listed version, marked
                // UTC. An unpublished one takes utcNow. Both are trimmed to whole seconds.
                var fieldValue = isItemPublishedBasedOnVersions ? DateTime.SpecifyKind(GetLatestVersion(spItem).Created.TrimToSecond(), DateTimeKind.Utc) : utcNow.TrimToSecond();
                spItem[fieldName] = fieldValue;
                spItem[Constants.IsPublishedFieldInternalName] = isItemPublishedBasedOnVersions;
                // When the item is published again, an unpublish date already in the past is
                // cleared. A future one is kept. For example, if it ran out yesterday it is
                // removed, and if it runs out tomorrow it stays.
                if (isItemPublishedBasedOnVersions
                    && spItem[Constants.UnpublishDateFieldInternalName] != null
                    && utcNow > Convert.ToDateTime(spItem[Constants.UnpublishDateFieldInternalName]))
                {
                    spItem[Constants.UnpublishDateFieldInternalName] = null;
                }

                // SystemUpdate writes the fields without a new version. Loading the item refreshes
                // the values read just below.
                spItem.SystemUpdate();
                spItem.Context.Load(spItem);
                spItem.Context.ExecuteQuery();
            }

            DateTime? PublishDate = spItem[Constants.PublishDateFieldInternalName] as DateTime?;
            DateTime? UnpublishDate = spItem[Constants.UnpublishDateFieldInternalName] as DateTime?;
            bool IsPublished = Convert.ToBoolean(spItem[Constants.IsPublishedFieldInternalName]);
            // If the item has neither date, it returns without touching the database, and any
            // existing row is left as it is.
            if (!PublishDate.HasValue && !UnpublishDate.HasValue)
            {
                return null;
            }

            if (item == null)
            {
                item = new PublishingItem
                {
                    ItemId = spItem.Id,
                    ResourceId = resource.Id
                };
            }

            item.PublishDate = PublishDate;
            item.UnpublishDate = UnpublishDate;
            item.IsPublished = IsPublished;

            return db.PublishingItems.AddOrUpdate(item);
        }

        /// <summary>
        /// Returns true as soon as any version in the collection is flagged current. An empty
        /// collection gives false.
        /// </summary>
        public static bool IsCurrentFilePublishedBasedOnVersion(FileVersionCollection versions)
        {
            foreach (FileVersion version in versions)
            {
                if (version.IsCurrentVersion) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the file exists and its minor version is 0. A missing file gives
        /// false.
        /// </summary>
        public static bool IsItemPublished(ListItem item)
        {
            item.EnsureProperty(i => i.File);
            item.File.EnsureProperties(i => i.Exists, i => i.MinorVersion);

            return (item.File.Exists && item.File.MinorVersion == 0);
        }

        public static bool isAlreadyPublished(ListItem item)
        {
            item.File.EnsureProperties(f => f.Versions);

            return IsCurrentFilePublishedBasedOnVersion(item.File.Versions);
        }

        /// <summary>
        /// The branches reduce to: published if the file is at a whole version such as 3.0, or else
        /// if its version history has an entry flagged current. For example, at 2.1 the result
        /// depends only on that history. If the file is missing, the result also comes from the
        /// history alone.
        /// </summary>
        public static bool IsItemPublishedBasedOnVersions(ListItem item)
        {
            bool isPublished = false;

            bool isAlreadyPublished = PublishingHelper.isAlreadyPublished(item);

            bool fileHasMinorVersion = !PublishingHelper.IsItemPublished(item);

            item.File.EnsureProperties(i => i.Exists, i => i.MinorVersion);

            if (isAlreadyPublished && fileHasMinorVersion)
            {
                isPublished = true;
            }
            else if (!isAlreadyPublished && fileHasMinorVersion)
            {
                isPublished = false;
            }
            else if (!fileHasMinorVersion)
            {
                isPublished = true;
            }

            return isPublished;
        }

        /// <summary>
        /// At a whole version the file is checked out (unless it already is) and checked in as a
        /// major version. Otherwise any checkout is undone and the minor draft is published. Both
        /// paths are sent by the final ExecuteQuery.
        /// </summary>
        public static void PublishListItem(ListItem item)
        {
            item.Context.Load(item, i => i.File, i => i[Constants.ModifiedSPFieldInternalName]);
            item.Context.ExecuteQuery();
            var isCheckedOut = item.File.CheckOutType != CheckOutType.None;
            if (item.File.MinorVersion == 0)
            {
                if (!isCheckedOut)
                {
                    item.File.CheckOut();
                }

                item.File.CheckIn($"Published by BrasaLio Governance Service", CheckinType.MajorCheckIn);
            }
            else
            {
                if (isCheckedOut)
                {
                     item.File.UndoCheckOut();
                }
                item.File.Publish($"Published by BrasaLio Governance Service");
            }
            item.Context.Load(item, i => i[Constants.ModifiedSPFieldInternalName]);
            item.Context.ExecuteQuery();
        }

        /// <summary>
        /// UnPublish and Update are queued and sent together in one ExecuteQuery.
        /// </summary>
        public static void UnpublishListItem(ListItem item, ILogger logger = null)
        {
            logger?.LogTrace($"Unpublishing Item with ID: {item.Id}");
            item.File.UnPublish($"Unpublished by BrasaLio Governance Service");
            item.File.Update();
            item.Context.Load(item);
            item.Context.ExecuteQuery();
        }

        static ListItemVersion GetLatestVersion(ListItem item)
        {
            item.EnsureProperty(i => i.Versions);
            ListItemVersionCollection ListItemVersionCol = item.Versions;

            if (ListItemVersionCol == null)
            {
                return null;
            }
            else
            {
                // Takes the first version, the newest in collection order. This is null when there
                // are no versions, and the caller would then throw when reading Created.
                return ListItemVersionCol.FirstOrDefault();
            }
        }
    }
}
