namespace BRAREREN.MatchPoint.Common.Events.FluentApi.Shared
{
    /// <summary>
    /// Additional properties of a String field.
    /// </summary>
    public class AdditionalStringProps
    {
        public bool Multiline { get; set; }
    }
}
