/*
 * Wraps another callback URL provider and combines its URL with a per-feature segment plus
 * "webhooks", which gives each governance feature its own web hook endpoint. Subclasses only
 * supply UrlSegment.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Common;

public abstract class GovernanceWebHookCallbackUrlProvider : IWebHookCallbackUrlProvider
{
    private readonly IWebHookCallbackUrlProvider baseCallbackUrlProvider;

    protected GovernanceWebHookCallbackUrlProvider(IWebHookCallbackUrlProvider baseCallbackUrlProvider)
    {
        this.baseCallbackUrlProvider = baseCallbackUrlProvider;
    }

    public string GetWebHookCallbackUrl(string webUrl)
    {
        return UrlUtil.Combine(baseCallbackUrlProvider.GetWebHookCallbackUrl(webUrl), $"{UrlSegment}/webhooks");
    }

    protected abstract string UrlSegment { get; }
}
