using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Common.Events.FluentApi.Shared
{
    /// <summary>
    /// Additional properties of a Choice or MultiChoice field: its choices.
    /// </summary>
    public class AdditionalChoiceProps
    {
        public List<ChoiceOption> Choices { get; set; }
    }

    public class ChoiceOption
    {
        public string Value { get; set; }
    }
}
