/*
 * Shared values for revision governance: a default interval of 365 days, a warning threshold in
 * days, the internal and display names of the revision and publishing list fields, and the
 * root-folder property key that EnableRevisions sets when it has to switch on versioning and that
 * SyncItems reads back.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core
{
    /// <summary>
    /// DefaultRevisionInterval reaches the revision code as RevisionsHelper.DefaultIntervalInDays,
    /// which is used when neither the item nor the resource sets an interval.
    /// </summary>
    public static class Constants
    {
        //--- CUSTOMIZATION DATA -------------------------------------------------------
        public const int DefaultRevisionInterval = 365;
        /// <summary>
        /// Warning threshold in days.
        /// </summary>
        public const int WarningThreshold = 30;

        //--- INTERNAL NAMES, REVISIONS -------------------------------------------------
        public static readonly string NextRevisionDateFieldInternalName = "MP_RevisionDate";
        /// <summary>
        /// EnableRevisions passes these display names to FieldHelper as field titles and the MP_
        /// internal names as internal-name hints; ModifiedSPFieldInternalName is SharePoint's own
        /// field.
        /// </summary>
        public static readonly string NextRevisionDateFieldDisplayName = "RevisionDate";
        public static readonly string LastRevisionDateFieldInternalName = "MP_LastRevisionDate";
        public static readonly string LastRevisionDateFieldDisplayName = "LastRevisionDate";
        public static readonly string RevisionIntervalFieldInternalName = "MP_RevisionInterval";
        public static readonly string RevisionIntervalFieldDisplayName = "RevisionInterval";

        //--- INTERNAL NAMES, PUBLISHINGS -------------------------------------------------
        public static readonly string PublishDateFieldInternalName = "MP_PublishDate";
        public static readonly string PublishDateFieldDisplayName = "Publish Date";
        public static readonly string UnpublishDateFieldInternalName = "MP_UnpublishDate";
        public static readonly string UnpublishDateFieldDisplayName = "Depublish date";
        public static readonly string IsPublishedFieldInternalName = "MP_IsPublished";
        public static readonly string IsPublishedFieldDisplayName = "Published";

        //--- INTERNAL NAMES, SP INTERNAL -------------------------------------------------
        public static readonly string ModifiedSPFieldInternalName = "Modified";

        //--- PROPERTIES, SETTINGS --------------------------------------------------
        public static readonly string IsVersionHistoryDisabledBeforeRevisionsProperty = "IsVersionHistoryDisabledBeforeRevisions";
    }
}
