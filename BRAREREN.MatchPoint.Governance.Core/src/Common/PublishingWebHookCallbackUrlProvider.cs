/*
 * Publishing callback provider: routes web hooks to governance/publishing/webhooks under the base
 * provider's URL.
 */
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Common;

public class PublishingWebHookCallbackUrlProvider : GovernanceWebHookCallbackUrlProvider
{
    public PublishingWebHookCallbackUrlProvider(IWebHookCallbackUrlProvider baseCallbackUrlProvider) :
        base(baseCallbackUrlProvider)
    {
    }

    protected override string UrlSegment => "governance/publishing";
}
