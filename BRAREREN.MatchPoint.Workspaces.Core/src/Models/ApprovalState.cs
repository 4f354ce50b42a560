/*
 * Approval states, numbered in order rather than as flags.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public enum ApprovalState
    {
        Pending,
        Approved,
        Rejected,
        /// <summary>
        /// Set to 4, so no member has the value 3.
        /// </summary>
        Created = 4
    }
}
