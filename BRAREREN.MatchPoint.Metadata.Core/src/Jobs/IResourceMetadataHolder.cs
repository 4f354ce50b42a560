/*
 * Metadata holder that also supplies a change token and checks itself against configured targets.
 */
using BRAREREN.MatchPoint.Metadata.Core.Config;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public interface IResourceMetadataHolder : IMetadataHolder
    {
        Task<string> GetChangeToken();

        bool IsAllowedTarget(List<TargetDefinition> configuredTargets);
    }
}
