/*
 * Fixed names shared by the workspace code: two add-in titles, the site metadata list, and the
 * content type, field and key names. It also holds the default role names for users, user
 * managers, editors, requestors and approvers.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public static class WorkspaceConstants
    {
        public static string[] WorkspaceAppTitles = new string[] { "BrasaLio Intranet Workspaces", "MatchPoint Workspaces" };
        public static string WorkspaceListName = "Site Metadata";
        public static string WorkspaceContentTypeName = "MatchPointWorkspace";
        public static string WorkspaceTypeFieldName = "WorkspaceType";
        public static string WorkspaceFieldName = "Workspace";
        public static string WorkspaceTypeKey = "TypeKey";
        /// <summary>
        /// The role names are readonly; the fields above them are plain static fields and can be
        /// reassigned.
        /// </summary>
        public static readonly string DefaultUserRoleName = "WorkspaceUser";
        public static readonly string DefaultUserManagerRoleName = "WorkspaceUserManager";
        public static readonly string DefaultEditorRoleName = "WorkspaceEditor";
        public static readonly string DefaultRequestorRoleName = "WorkspaceRequestor";
        public static readonly string DefaultApproverRoleName = "WorkspaceApprover";
    }
}
