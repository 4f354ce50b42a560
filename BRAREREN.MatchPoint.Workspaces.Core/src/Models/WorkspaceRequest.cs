/*
 * Tenant-scoped workspace request with its review. Each new instance gets a fresh Guid and a UTC
 * creation time. The requestor is required and the reviewer optional, and ApprovalState plus
 * Comment record the decision. Payload deserializes Value again on every read, so edits to the
 * returned object are not written back to Value.
 */
using BRAREREN.MatchPoint.Common.Database;
using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class WorkspaceRequest : ITenantScopedEntity
    {
        public int TenantId { get; set; }

        public virtual Tenant Tenant { get; set; }
        public int Id { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public DateTime? Created { get; set; } = DateTime.UtcNow;
        public string Value { get; set; }
        public string WorkspaceUrl { get; set; }
        public int WorkspaceTypeConfigId { get; set; }
        public virtual WorkspaceTypeConfig WorkspaceTypeConfig { get; set; }

        public int RequestorId { get; set; }
        public virtual Identity Requestor { get; set; }
        public int? ReviewerId { get; set; }
        public virtual Identity Reviewer { get; set; }
        public DateTime? Modified { get; set; }
        public ApprovalState ApprovalState { get; set; }
        public string Comment { get; set; }

        public WorkspacePayload Payload
        {
            get { return WorkspacePayload.Deserialize(Value); }
        }
    }
}
