/*
 * Abstraction over an item that carries metadata: it finds its parent through a factory, lists
 * child holders for a definition with optional filters, reads values by field name, and ensures
 * fields and writes values, each returning a string array. The factory builds holders from URLs.
 */
using BRAREREN.MatchPoint.Metadata.Core.Config;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{

    public interface IMetadataHolder
    {
        string Url { get; }
        Task<IMetadataHolder> GetParent(IMetadataHolderFactory factory);
        Task<IMetadataHolder[]> GetChildHolders(MetadataDefinition definition, string[] filters = null);
        Task<MetadataValue[]> GetValues(string[] fieldNames);

        Task<MetadataFieldSpec[]> GetFieldSpecs(IFieldsDefiner fieldsDefiner);
        Task<string[]> EnsureFields(MetadataPayload payload);
        Task<string[]> SetValues(MetadataValue[] values);
    }


    public interface IMetadataHolderFactory
    {
        Task<IMetadataHolder> Create(string url);
    }
}
