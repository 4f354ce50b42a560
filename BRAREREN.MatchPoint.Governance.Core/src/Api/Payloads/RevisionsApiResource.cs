/*
 * API view of a revisions resource that exposes its enabled state and its revision interval.
 */
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Payloads;

public class RevisionsApiResource : IApiResource
{
    public bool IsEnabled { get; set; }

    public int RevisionInterval { get; set; }

    /// <summary>
    /// A null resource gives null. IsEnabled is true only when the resource has a non-empty web
    /// hook subscription ID.
    /// </summary>
    public static RevisionsApiResource? FromResource(RevisionsResource? resource)
    {
        if (resource == null) return null;

        return new RevisionsApiResource()
        {
            IsEnabled = GovernanceResourceHelper.IsResourceEnabled(resource),
            RevisionInterval = resource.RevisionInterval
        };
    }
    
}
