/*
 * Prepares a SharePoint list for revisions: draft visibility, versioning, minor versions, and
 * read-only fields for the two revision dates, the interval and the published flag. The list
 * settings go out with the first ExecuteQuery, which also loads the field collection that
 * FieldHelper works on. The field updates queued afterwards are sent by the final ExecuteQuery at
 * the latest.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public static class RevisionsListExtensions
    {
        public static void EnableRevisions(this List list)
        {
            //--- enable drafts ----------------------------------------------
            if (list.EnsureProperty(l => l.DraftVersionVisibility) == DraftVisibilityType.Reader)
            {
                // Drafts visible to all readers are narrowed to authors; any other draft
                // visibility setting is kept.
                list.DraftVersionVisibility = DraftVisibilityType.Author;
            }

            //--- enable versions ----------------------------------------------
            list.EnsureProperty(l => l.EnableVersioning);
            if (!list.EnableVersioning)
            {
                list.EnableVersioning = true;
                // The flag records that the list had no version history before. SyncItems reads
                // it, and first syncs then start from today rather than from the item's last
                // revision date or last major version.
                list.RootFolder.Properties[Constants.IsVersionHistoryDisabledBeforeRevisionsProperty] = true;
                list.RootFolder.Update();
            }

            //--- always enable minor versions (needed for publishing process) ----------------------------------------------
            list.EnableMinorVersions = true;

            list.Update();

            // Pending list changes are sent here, and the field collection is loaded for the
            // helpers below.
            list.Context.Load(list, l => l.Fields);
            list.Context.ExecuteQuery();

            //--- ensure last revision date ------------------------------------------------------------

            var lrd = FieldHelper.EnsureDateTime(
                list.Fields,
                Constants.LastRevisionDateFieldDisplayName,
                new MuiString { { 1031, "Letzte Revision" }, { 1033, Constants.LastRevisionDateFieldDisplayName } },
                false,
                Constants.LastRevisionDateFieldInternalName,
                AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
            // Titles are given for locale IDs 1031 (German) and 1033 (English). Each revision
            // field is made read-only, so its value is set by code and not in list forms.
            lrd.ReadOnlyField = true;
            lrd.Update();

            //--- ensure revision interval ------------------------------------------------------------

            var ri = FieldHelper.EnsureNumber(
                list.Fields,
                Constants.RevisionIntervalFieldDisplayName,
                new MuiString { { 1031, "Revisionsintervall" }, { 1033, Constants.RevisionIntervalFieldDisplayName } },
                false,
                Constants.RevisionIntervalFieldInternalName,
                AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
            ri.ReadOnlyField = true;
            ri.Update();

            //--- ensure next revision date ------------------------------------------------------------

            var rd = FieldHelper.EnsureDateTime(
                list.Fields,
                Constants.NextRevisionDateFieldDisplayName,
                new MuiString { { 1031, "Fälligkeitsdatum" }, { 1033, Constants.NextRevisionDateFieldDisplayName } },
                false,
                Constants.NextRevisionDateFieldInternalName,
                AddFieldOptions.AddToAllContentTypes | AddFieldOptions.AddFieldInternalNameHint);
            rd.ReadOnlyField = true;
            rd.Update();

            //--- ensure published ------------------------------------------------------------

            var isPub = list.EnsureIsPublishedField();
            isPub.ReadOnlyField = true;
            isPub.Update();

            // The final Update and ExecuteQuery send the queued field and list changes and reload
            // the list.
            list.Update();
            list.Context.Load(list);
            list.Context.ExecuteQuery();
        }
    }
}
