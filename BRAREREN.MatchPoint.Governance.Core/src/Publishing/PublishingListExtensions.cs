using BRAREREN.MatchPoint.Common;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Governance.Core.Publishing
{
    /// <summary>
    /// Extension methods that prepare a SharePoint list for scheduled publishing: draft visibility,
    /// versioning, and the publish, unpublish and published-state columns.
    /// </summary>
    public static class PublishingListExtensions
    {
        /// <summary>
        /// Safe to call again on a configured list: each setting is assigned outright and the
        /// fields are ensured rather than added.
        /// </summary>
        public static void EnablePublishing(this List list)
        {
            // Only the Reader setting is lowered to Author; an Approver setting is stricter
            // already and is left as it is.
            if (list.EnsureProperty(l => l.DraftVersionVisibility) == DraftVisibilityType.Reader)
            {
                // Change draft item visibility to "Only users who can edit items"
                list.DraftVersionVisibility = DraftVisibilityType.Author;
            }

            // Enable versioning
            list.EnableVersioning = true;

            // Enable minor (draft) versions
            list.EnableMinorVersions = true;

            // The list settings and a load of its fields go in one round trip, so the field
            // ensures that follow see the current field collection.
            list.Update();
            list.Context.Load(list, l => l.Fields);
            list.Context.ExecuteQuery();

            // Ensure the base fields, i.e. the start and end dates for publishing
            list.Fields.EnsureDateTime(Constants.PublishDateFieldDisplayName, new()
            {
                { 1040, "Data di pubblicazione" },
                { 1055, "Yayın tarihi" },
                { 1043, "Publiceer Datum" },
                { 1041, "掲載日" },
                { 1036, "Date de publication" },
                { 1034, "Fecha de publicación" },
                { 1031, "Publikationsdatum" },
                { 1028, "出版日期" },
                { 1033, Constants.PublishDateFieldDisplayName }
            }, internalName: Constants.PublishDateFieldInternalName);

            // Keys are locale IDs; 1033 keeps the constant display name so the English title
            // matches the name the field is ensured by.
            list.Fields.EnsureDateTime(Constants.UnpublishDateFieldDisplayName, new()
            {
                { 1040, "Data di depubblicazione" },
                { 1055, "Yayınlanma tarihi" },
                { 1043, "Onuitgegeven datum" },
                { 1041, "発行日" },
                { 1036, "Date de depublication" },
                { 1034, "Fecha de despublicación" },
                { 1031, "Depublikationsdatum" },
                { 1028, "未公布日期" },
                { 1033, Constants.UnpublishDateFieldDisplayName }
            }, internalName: Constants.UnpublishDateFieldInternalName);

            // Ensure field to mark the item as Published or Not Published
            EnsureIsPublishedField(list);

            // Apply the field configuration
            list.Context.ExecuteQuery();
        }

        /// <summary>
        /// Ensures that the <b>IsPublished</b> <b>SharePoint</b> field exists in the list,
        /// and if not - creates a <c>Boolean</c> column with a <i>Yes/No</i> toggle for it.<br/>
        /// </summary>
        public static Field EnsureIsPublishedField(this List list)
        {

            // The internal name is passed explicitly because the publishing jobs read and write
            // the column by its internal name, not by the translated title.
            var isPublishedField = list.Fields.EnsureBoolean(Constants.IsPublishedFieldDisplayName, new()
            {
                { 1040, "Pubblicato" },
                { 1055, "Yayınlandı" },
                { 1043, "Gepubliceerd" },
                { 1041, "公開された" },
                { 1036, "Publié" },
                { 1034, "Publicado" },
                { 1031, "Publiziert" },
                { 1028, "发布时间" },
                { 1033, Constants.IsPublishedFieldDisplayName }
            }, internalName: Constants.IsPublishedFieldInternalName);
            // "0" makes new items start as not published; this change only reaches the server with
            // the caller's next ExecuteQuery.
            isPublishedField.DefaultValue = "0";
            isPublishedField.Update();

            return isPublishedField;
        }
    }
}
