/*
 * Tenant-scoped workspace type configuration. The JSON in Value is stored with a version, a
 * modification time and an approval flag, and its assignments grant roles for this type.
 */
using BRAREREN.MatchPoint.Common.Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class WorkspaceTypeConfig : ITenantScopedEntity
    {
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        public int Id { get; set; }
        public string TypeKey { get; set; }
        public int Version { get; set; }
        public string Value { get; set; }
        public DateTime? Modified { get; set; } = DateTime.UtcNow;
        public bool IsApprovalEnabled { get; set; } = false;
        public virtual ICollection<Assignment> Assignments { get; set; }

        public WorkspaceTypeConfigDTO Config
        {
            get
            {
                // Builds a new DTO on each read. An empty Value or JSON null gives a blank DTO,
                // and TypeKey always comes from the entity. A workflow is added only when approval
                // is on and none was stored. Any workflow's IsEnabled is then overwritten by the
                // IsApprovalEnabled column.
                var config = JsonConvert.DeserializeObject<WorkspaceTypeConfigDTO>(Value) ??
                             new WorkspaceTypeConfigDTO();

                config.TypeKey = TypeKey;

                config.ApprovalWorkflow = config.ApprovalWorkflow ?? ( IsApprovalEnabled ? new ApprovalWorkflow() : null);
                if (config.ApprovalWorkflow != null)
                {
                    config.ApprovalWorkflow.IsEnabled = IsApprovalEnabled;
                }

                return config;
            }
        }
    }
}
