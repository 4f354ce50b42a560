/*
 * API view of a publishing resource that exposes only whether it is enabled.
 */
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Payloads;

public class PublishingApiResource : IApiResource
{
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Returns null for a null resource. Otherwise IsEnabled is true only when a web hook
    /// subscription ID is set.
    /// </summary>
    public static PublishingApiResource? FromResource(PublishingResource? resource)
    {
        if (resource == null) return null;

        return new PublishingApiResource()
        {
            IsEnabled = GovernanceResourceHelper.IsResourceEnabled(resource)
        };
    }
}
