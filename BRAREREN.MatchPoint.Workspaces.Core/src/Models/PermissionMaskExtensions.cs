namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public static class PermissionMaskExtensions
    {
        /// <summary>
        /// Roles with the Create, Request or Approve mask can be edited by a holder of the
        /// ManageUsers flag. Editing any other role requires Admin.
        /// </summary>
        public static bool HasRoleEditPermission(this PermissionMask permission, Role role)
        {
            return permission.HasFlag(role.Mask == PermissionMask.Create || role.Mask == PermissionMask.Request || role.Mask == PermissionMask.Approve
                ? PermissionMask.ManageUsers
                : PermissionMask.Admin);
        }
    }
}
