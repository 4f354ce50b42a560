/*
 * Flags naming what changed, with powers of two so they combine.
 */
using System;

namespace BRAREREN.MatchPoint.Config.Core.Services.Hub
{
    [Flags]
    public enum ChangeTrigger
    {
        None = 0,
        Config = 1,
        Roles = 2,
        Upn = 4,
        Tenant = 8
    }
}
