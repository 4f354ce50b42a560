/*
 * Contract for a metadata field identified by its field name.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public interface IMetadataField
    {
        string FieldName { get; set; }
    }
}
