/*
 * Permission flags that combine bitwise; several members are composites of more than one bit.
 */
using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    [Flags]
    public enum PermissionMask
    {
        None = 0b00_00_00_00,
        Create = 0b00_00_00_01,
        Edit = 0b00_00_00_10,
        ManageUsers = 0b00_00_01_00,
        /// <summary>
        /// Holds the ManageUsers bit (4) plus 8, a bit no single member names.
        /// </summary>
        ManageAll = 0b00_00_11_00,
        Request = 0b00_01_00_00,
        /// <summary>
        /// Has the same value as Admin (47), so the two compare equal.
        /// </summary>
        ClearRequest = 0b00_10_11_11,
        Approve = 0b00_10_00_01,
        Admin = 0b00_10_11_11,
    };
}
