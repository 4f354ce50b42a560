/*
 * Modes for writing a field: always, only if empty, break inheritance.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public enum WriteFieldMode
    {
        Always,
        OnlyIfEmpty,
        BreakInheritance,
    }
}
