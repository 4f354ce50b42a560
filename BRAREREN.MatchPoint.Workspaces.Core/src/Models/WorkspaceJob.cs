/*
 * Tenant-scoped record of a queued workspace job. A new instance starts as Initialized, with the
 * current UTC time and a queued message, and FinishedDate stays null until it is set. The tenant
 * and config links are excluded from JSON, so a serialized job shows only its own columns.
 */
using BRAREREN.MatchPoint.Common.Database;
using Newtonsoft.Json;
using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class WorkspaceJob : ITenantScopedEntity
    {
        public int Id { get; set; }
        [JsonIgnore]
        public int TenantId { get; set; }
        [JsonIgnore]
        public Tenant Tenant { get; set; }

        public string WorkspaceUrl { get; set; }
        [JsonIgnore]
        public int WorkspaceTypeConfigId { get; set; }
        [JsonIgnore]
        public virtual WorkspaceTypeConfig WorkspaceTypeConfig { get; set; }
        public string Creator { get; set; }
        public WorkspaceJobStatus Status { get; set; } = WorkspaceJobStatus.Initialized;
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime? FinishedDate { get; set; }

        public string WorkspaceInformation { get; set; } = "Workspace job has been queued.";
    }
}
