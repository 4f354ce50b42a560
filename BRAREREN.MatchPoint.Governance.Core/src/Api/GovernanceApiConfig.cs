/*
 * Application settings bound from configuration. They also serve as the root web hook callback URL
 * provider.
 */
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Api;

public class GovernanceApiConfig : IAppConfig<AzureAdSettings>, IWebHookCallbackUrlProvider
{
    /// <summary>
    /// Settings for Azure AD registration
    /// </summary>
    public AzureAdSettings AzureAd { get; set; } = null!;

    public Dictionary<string, string> ConnectionStrings { get; set; } = null!;

    public Certificate AppRegistrationCertificate { get; set; } = null!;

    public string WebHookCallbackBaseUrl { get; set; } = null!;

    public bool UseMocks { get; set; } = false;

    /// <summary>
    /// Combines WebHookCallbackBaseUrl with an "api" segment. The webUrl argument does not affect
    /// the result.
    /// </summary>
    public string GetWebHookCallbackUrl(string webUrl)
    {
        return UrlUtil.Combine(WebHookCallbackBaseUrl, "api");
    }
    
}
