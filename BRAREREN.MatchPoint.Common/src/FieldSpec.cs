/*
 * Field types and the shape of a field specification: an id, a MuiString label, a type and untyped
 * extra properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BRAREREN.MatchPoint.Common
{
    public enum FieldType
    {
        Boolean,
        Choice,
        Date,
        MultiChoice,
        Number,
        Person,
        MultiPerson,
        String,
        [System.Obsolete("Use MultiPerson instead")]
        WorkspaceRole,
        Taxonomy,
        MultiTaxonomy,
        Raw
    }

    public interface IFieldSpec
    {
        string Id { get; }
        MuiString Label { get; }
        FieldType Type { get; }
        object AdditionalProps { get; }
    }
}
