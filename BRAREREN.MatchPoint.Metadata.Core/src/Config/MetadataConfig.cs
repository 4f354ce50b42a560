/*
 * A tenant-scoped row that stores a metadata definition as JSON in Value under a Key, with the URL
 * assignments that use it.
 */
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Metadata.Core.Activation;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class MetadataConfig : ITenantScopedEntity
    {
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        public int Id { get; set; }
        public string Value { get; set; }

        public string Key { get; set; }

        public MetadataDefinition ToDefinition()
        {
            // A missing or empty Value gives null rather than a definition.
            if (string.IsNullOrEmpty(Value))
            {
                return null;
            }

            var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<MetadataDefinition>(Value);
            MigrateFieldsFromRootToSource(parsed);
            return parsed;
        }

        private static void MigrateFieldsFromRootToSource(MetadataDefinition def)
        {
            if (def.Fields.Length == 0)
            {
                return;
            }
            
            // Fields move only when Source exists and has no fields; with a null Source they stay
            // at the root, and if both hold fields nothing changes.
            if (def.Source?.Fields.Length == 0)
            {
                def.Source.Fields = def.Fields;
                def.Fields = [];
            }
        }

        public virtual ICollection<UrlAssignment> UrlAssignments { get; set; } = new List<UrlAssignment>();
    }
}
