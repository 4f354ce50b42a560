/*
 * Compares a value: same, different, default, or missing entirely.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public enum ValueAvailability
    {
        AvailableAndSame,
        AvailableAndDifferent,
        AvailableAndDefault,
        Missing,
    }
}
