/*
 * Adapts a SharePoint list item to IRevisionsItem. The revision properties read and write the
 * item's field values directly, and dates are trimmed to whole seconds. The constructor works out
 * IsPublished from the file's version state. Setters only change the local field values; nothing
 * reaches SharePoint until Update runs ExecuteQuery.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.SharePoint.Client;
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class SpRevisionItem : IRevisionsItem
    {
        private readonly ListItem spItem;

        public int ItemId => spItem.Id;

        public bool IsPublished { get; set; }

        public bool IsAlreadyPublished { get; set; }

        public bool HasMinorVersion { get; set; }

        public DateTime? LastRevisionDate
        {
            get
            {
                object lastRev = spItem[Constants.LastRevisionDateFieldInternalName];
                if (lastRev != null)
                {
                    return Convert.ToDateTime(lastRev).TrimToSecond();
                }
                return null;
            }
            set
            {
                spItem[Constants.LastRevisionDateFieldInternalName] = value;
            }
        }

        public DateTime? NextRevisionDate
        {
            get
            {
                object nextRev = spItem[Constants.NextRevisionDateFieldInternalName];
                if (nextRev != null)
                {
                    return Convert.ToDateTime(nextRev).TrimToSecond();
                }
                return null;
            }
            set
            {
                spItem[Constants.NextRevisionDateFieldInternalName] = value;
            }
        }

        /// <summary>
        /// Each read costs a round trip. A published file returns its last-modified time. Otherwise
        /// the versions are scanned from the end for the label of the current major version. For
        /// example, at 3.2 it looks for "3.0" and returns that version's creation time, or null if
        /// there is none.
        /// </summary>
        public DateTime? LastMajorVersionDate
        {
            get
            {
                spItem.Context.Load(spItem.File, f => f.Versions, f => f.Level, f => f.TimeLastModified, f => f.MajorVersion);
                spItem.Context.ExecuteQuery();

                if (spItem.File.Level == FileLevel.Published)
                {
                    return spItem.File.TimeLastModified;
                }

                FileVersionCollection versions = spItem.File.Versions;
                for (int i = versions.Count - 1; i >= 0; i--)
                {
                    if (versions[i].VersionLabel == $"{spItem.File.MajorVersion}.0")
                    {
                        return versions[i].Created;
                    }
                }

                return null;
            }
        }

        public int? RevisionInterval
        {
            get
            {
                object interval = spItem[Constants.RevisionIntervalFieldInternalName];
                if (interval != null)
                {
                    return Convert.ToInt32(interval);
                }
                return null;
            }
            set
            {
                spItem[Constants.RevisionIntervalFieldInternalName] = value;
            }
        }

        /// <summary>
        /// Uses the same rule as PublishingHelper.IsItemPublishedBasedOnVersions. The item counts
        /// as published at a whole version, or otherwise if its version history has an entry
        /// flagged current. A missing file gives HasMinorVersion false, so IsPublished becomes
        /// true.
        /// </summary>
        public SpRevisionItem(ListItem spItem)
        {
            this.spItem = spItem;
            this.IsAlreadyPublished = PublishingHelper.isAlreadyPublished(spItem);
            this.HasMinorVersion = FileHasMinorVersion();

            spItem.File.EnsureProperties(i => i.Exists, i => i.MinorVersion);

            if (IsAlreadyPublished && HasMinorVersion)
            {
                this.IsPublished = true;
                return;
            }
            else if (!IsAlreadyPublished && HasMinorVersion)
            {
                this.IsPublished = false;
                return;
            }
            else if (!HasMinorVersion)
            {
                this.IsPublished = true;
            }
        }

        /// <summary>
        /// Returns true when any version in the collection is flagged current. An empty collection
        /// gives false.
        /// </summary>
        public bool IsCurrentFilePublishedBasedOnVersion(FileVersionCollection versions)
        {
            foreach (FileVersion version in versions)
            {
                if (version.IsCurrentVersion) { return true; }
            }

            return false;
        }

        /// <summary>
        /// True only for an existing file with a non-zero minor version, such as 2.1. A missing
        /// file gives false.
        /// </summary>
        public bool FileHasMinorVersion()
        {
            spItem.EnsureProperty(i => i.File);
            spItem.File.EnsureProperties(i => i.Exists, i => i.MinorVersion);

            return (spItem.File.Exists && spItem.File.MinorVersion != 0);
        }

        /// <summary>
        /// The flag write is sent by PublishListItem's first ExecuteQuery when publishing happens,
        /// or by the final ExecuteQuery otherwise. With isNewPublishedVersion false, only the flag
        /// is written.
        /// </summary>
        public void Update(bool isNewPublishedVersion = true)
        {
            spItem[Constants.IsPublishedFieldInternalName] = IsPublished;
            spItem.SystemUpdate();
            spItem.Context.Load(spItem);

            if (IsPublished && isNewPublishedVersion)
            {
                PublishingHelper.PublishListItem(spItem);
            }

            spItem.Context.ExecuteQuery();
        }
    }
}
