namespace BRAREREN.MatchPoint.Common.Events.FluentApi.Shared
{
    /// <summary>
    /// Additional properties of a Taxonomy or MultiTaxonomy field: the id of its term set.
    /// </summary>
    public class AdditionalTaxonomyProps
    {
        public string TermSetId { get; set; }
    }
}
