/*
 * Flag set of UI actions; each named value is its own bit, so they combine with bitwise OR.
 */
using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    [Flags]
    public enum UICapabilities
    {
        None = 0,
        Create = 1,
        Manage = 2,
        MyRequests = 4,
        PendingRequests = 8
    }
}
