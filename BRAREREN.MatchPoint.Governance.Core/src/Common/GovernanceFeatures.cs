/*
 * Bit flags that combine with OR, so Publishing | Revisions = 3.
 */
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Common
{
    [Flags]
    public enum GovernanceFeatures
    {
        None = 0,
        Publishing = 1 << 0,
        Revisions = 1 << 1
    }
}
