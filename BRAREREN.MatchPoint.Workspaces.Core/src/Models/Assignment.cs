/*
 * Tenant-scoped link granting one role to one identity. The nullable foreign key optionally ties
 * the grant to a workspace type config.
 */
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class Assignment : ITenantScopedEntity
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public virtual Role Role { get; set; }
        public int IdentityId { get; set; }
        public virtual Identity Identity { get; set; }
        public int? WorkspaceTypeConfigId { get; set; }
        public virtual WorkspaceTypeConfig WorkspaceTypeConfig { get; set; }

        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
    }
}
