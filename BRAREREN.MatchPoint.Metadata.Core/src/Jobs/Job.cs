/*
 * Holds the per-tenant job record and the in-memory state carried while a job runs. A Job ties a
 * target URL to its URL assignment, a full or incremental mode, outcome fields and the resource
 * triggers that caused it. JobState pairs a job with its metadata definition and the set of URLs
 * already handled.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using System;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class JobState
    {
        public Config.MetadataDefinition MetadataDefinition { get; set; }

        public Job Job { get; set; }

        /// <summary>
        /// Starts empty so URLs can be added without a null check, and the set ignores duplicates.
        /// </summary>
        public HashSet<string> ProcessedUrls { get; set; } = new HashSet<string>();
    }

    public class Job : ITenantScopedEntity, IJobRecord
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }
        public string TargetUrl { get; set; }
        public UrlAssignment UrlAssignment { get; set; }
        public int UrlAssignmentId { get; set; }
        public JobMode JobMode { get; set; }
        public string ResultJson { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public bool HasException { get; set; }
        public int FailedItemsCount { get; set; }
        public bool IsDryRun { get; set; }
        public List<ResourceTrigger> Triggers { get; set; } = new List<ResourceTrigger>();
    }
}
