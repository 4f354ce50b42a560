/*
 * One field of a source or target: name, label, an optional typed value, free-form extra
 * properties and an optional write mode. ConfigMetadataHolder skips fields whose FieldValue is
 * null.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class MetadataFieldDefinition : IMetadataField
    {
        public string FieldName { get; set; }
        public MuiString Label { get; set; }
        public MetadataFieldValueDefinition FieldValue { get; set; }
        public object AdditionalProps { get; set; }

        public WriteFieldMode? WriteFieldMode { get; set; }

        public MetadataFieldDefinition(string fieldName)
        {
            FieldName = fieldName;
        }
        public MetadataFieldDefinition()
        {

        }
    }
}
