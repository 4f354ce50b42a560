using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class ConfigMetadataHolder : IMetadataHolder
    {
        private readonly MetadataDefinition metadataDefinition;
        public string Url => "config://" + metadataDefinition.Key;

        public ConfigMetadataHolder(MetadataDefinition metadataDefinition)
        {
            this.metadataDefinition = metadataDefinition;
        }

        public Task<IMetadataHolder> GetParent(IMetadataHolderFactory factory)
        {
            return Task.FromResult<IMetadataHolder>(null);
        }
        public Task<IMetadataHolder[]> GetChildHolders(MetadataDefinition definition, string[] filters = null)
        {
            return Task.FromResult(Array.Empty<IMetadataHolder>());
        }

        /// <summary>
        /// fieldNames is ignored: every source field with a value is returned, whatever was asked
        /// for. Source must be set, or the query throws.
        /// </summary>
        public Task<MetadataValue[]> GetValues(string[] fieldNames)
        {
            return Task.FromResult((from field in metadataDefinition.Source.Fields where field.FieldValue != null select MetadataValue.Create(field)).ToArray());
        }

        public Task<MetadataFieldSpec[]> GetFieldSpecs(IFieldsDefiner fieldsDefiner)
        {
            return Task.FromResult((from field in metadataDefinition.Source.Fields
                                    where field.FieldValue != null
                                    select new MetadataFieldSpec(field.FieldName, field.FieldValue.FieldType) { AdditionalProps = field.AdditionalProps, Label = field.Label }).ToArray());
        }
        public Task<string[]> EnsureFields(MetadataPayload payload)
        {
            return Task.FromResult(Array.Empty<string>());
        }

        public Task<string[]> SetValues(MetadataValue[] values)
        {
            return Task.FromResult(Array.Empty<string>());
        }
    }
}
