/*
 * Records that a web hook notification arrived for a tenant's Resource. WebHookProcessor creates
 * it with ProcessedOn null, and a null ProcessedOn is what it checks to treat a trigger as still
 * open.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using System;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks
{
    public class ResourceTrigger : ITenantScopedEntity
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }
        public int ResourceId { get; set; }
        public Resource Resource { get; set; }
        /// <summary>
        /// Optional link to a Job; WebHookProcessor leaves it unset.
        /// </summary>
        public int? JobId { get; set; }
        public Job Job { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ProcessedOn { get; set; }
    }
}
