/*
 * Common surface for getting a SharePoint ClientContext, an access token, a cookie header or
 * network credentials. AppOnlyContextFactory returns null for the last two.
 */
using System.Net;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Common.Context
{
    public interface IClientContextFactory
    {
        ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false);
        string GetCookieHeader(string webUrl);
        string GetAccessToken(string resource, string scope = null);
        NetworkCredential GetCredentials();
    }
}
