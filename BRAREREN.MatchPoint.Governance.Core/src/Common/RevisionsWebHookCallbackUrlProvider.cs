/*
 * Revisions callback provider: routes web hooks to governance/revisions/webhooks under the base
 * provider's URL.
 */
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Common;

public class RevisionsWebHookCallbackUrlProvider : GovernanceWebHookCallbackUrlProvider
{
    public RevisionsWebHookCallbackUrlProvider(IWebHookCallbackUrlProvider baseCallbackUrlProvider) : base(baseCallbackUrlProvider)
    {
    }

    protected override string UrlSegment => "governance/revisions";
}
