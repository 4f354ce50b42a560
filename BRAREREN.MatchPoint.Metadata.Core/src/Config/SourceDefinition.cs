/*
 * Where metadata comes from, given as a source type and a URL, with its fields, empty by default.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class SourceDefinition : IFieldsDefiner
    {
        public SourceType SourceType { get; set; }
        public string Url { get; set; }

        public MetadataFieldDefinition[] Fields { get; set; } = [];
    }
}
