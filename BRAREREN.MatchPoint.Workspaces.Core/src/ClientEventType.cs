// ReSharper disable InconsistentNaming, UnusedMember.Global

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    /// <summary>
    /// Kinds of client-side change events.
    /// </summary>
    public enum ClientEventType
    {
        Create, Update, Delete
    }
}
