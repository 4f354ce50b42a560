/*
 * Distinguishes whether a tracked resource acts as a target or source.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Activation
{
    public enum ResourceType
    {
        Target,
        Source,
    }
}
