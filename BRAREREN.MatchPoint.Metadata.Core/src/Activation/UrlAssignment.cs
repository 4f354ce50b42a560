/*
 * Binds a container URL within a tenant to one metadata config, and holds the resources under it;
 * IsDeleted marks a removed record.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core.Activation
{
    public class UrlAssignment : IDeletableTenantScopedEntity
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        /// <summary>
        /// GetConfigForSite compares this with a normalized web URL by plain equality, so it only
        /// matches when stored normalized.
        /// </summary>
        public string ContainerUrl { get; set; }

        public int ConfigId { get; set; }
        public MetadataConfig Config { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public virtual List<Resource> Resources { get; set; } = [];
    }
}
