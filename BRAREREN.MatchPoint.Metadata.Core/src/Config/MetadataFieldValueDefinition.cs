using BRAREREN.MatchPoint.Common;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    /// <summary>
    /// A typed value for a field. A parameterless construction defaults to String.
    /// </summary>
    public class MetadataFieldValueDefinition
    {
        public object Value { get; set; }
        public FieldType FieldType { get; set; } = FieldType.String;

        public MetadataFieldValueDefinition() { }

        public MetadataFieldValueDefinition(FieldType fieldType, object value)
        {
            FieldType = fieldType;
            Value = value;
        }
    }
}
