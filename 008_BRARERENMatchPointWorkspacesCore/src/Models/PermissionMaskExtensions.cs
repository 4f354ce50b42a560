namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public static class PermissionMaskExtensions
    {
        /// <summary>
        /// Roles with the Create, Request or Approve mask can be edited by a holder of the
        /// TaxManage, TargetManage and DefineWebHook flags. Editing any other role requires All.
        /// </summary>
        public static bool HasRoleEditPermission(this PermissionMask permission, Role role)
        {
            return permission.Has(role.Mask == PermissionMask.Create || role.Mask == PermissionMask.Request || role.Mask == PermissionMask.Approve
                ? PermissionMask.TaxManage | PermissionMask.TargetManage | PermissionMask.DefineWebHook
                : PermissionMask.All);
        }
    }
}
