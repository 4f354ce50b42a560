/*
 * Anything that exposes a settable list of target definitions.
 */
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public interface ITargetsDefiner
    {
        List<TargetDefinition> Targets { get; set; }
    }
}
