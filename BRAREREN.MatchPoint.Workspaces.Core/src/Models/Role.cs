/*
 * Tenant-scoped role with a key, label and permission mask. Its Assignments link it to identities,
 * and PermissionMaskExtensions reads Mask to decide who may edit it.
 */
using BRAREREN.MatchPoint.Common.Database;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class Role : ITenantScopedEntity
    {
        public int Id { get; set; }
        public string RoleKey { get; set; }
        public string Label { get; set; }
        public PermissionMask Mask { get; set; }
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        public virtual ICollection<Assignment> Assignments { get; set; }
    }
}
