/*
 * Anything that exposes a settable array of metadata field definitions.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public interface IFieldsDefiner
    {
        MetadataFieldDefinition[] Fields { get; set; }
    }
}
