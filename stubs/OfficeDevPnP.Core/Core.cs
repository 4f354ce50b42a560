// Stand-in for PnP Sites Core (OfficeDevPnP.Core), written for this project: authentication
// manager, ALM app manager, utilities and the namespaces the project imports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Enums;

namespace OfficeDevPnP.Core
{
    /// <summary>Hands out contexts on the in-memory SharePoint, signed in the way each method names.</summary>
    public class AuthenticationManager
    {
        /// <summary>App-only sign-in: every request of the context carries a bearer token made from tenant, client and certificate.</summary>
        public ClientContext GetAzureADAppOnlyAuthenticatedContext(string siteUrl, string clientId, string tenant, X509Certificate2 certificate)
        {
            var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{tenant}|{clientId}|{certificate?.Thumbprint}"));
            var ctx = new ClientContext(siteUrl);
            ctx.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + token;
            return ctx;
        }

        public ClientContext GetADFSUserNameMixedAuthenticatedContext(string siteUrl, string user, string password, string domain, string sts, string idpId, int logonTokenCacheExpirationWindow = 10)
        {
            var cookies = new IdentityModel.TokenProviders.ADFS.UsernameMixed().GetFedAuthCookie(siteUrl, domain + "\\" + user, password, new Uri("https://" + sts), idpId, logonTokenCacheExpirationWindow);
            var ctx = new ClientContext(siteUrl);
            ctx.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.CookieContainer = cookies;
            return ctx;
        }

        public ClientContext GetNetworkCredentialAuthenticatedContext(string siteUrl, string user, string password, string domain) =>
            new ClientContext(siteUrl) { Credentials = new NetworkCredential(user, password, domain) };
    }
}

namespace OfficeDevPnP.Core.IdentityModel.TokenProviders.ADFS
{
    public class UsernameMixed
    {
        /// <summary>Signs the user in against the directory of the in-memory SharePoint and returns the FedAuth cookie for the site.</summary>
        public CookieContainer GetFedAuthCookie(string siteUrl, string userName, string password, Uri userNameMixed, string relyingPartyIdentifier, int logonTokenCacheExpirationWindow)
        {
            var cookies = new CookieContainer();
            if (InMemorySharePoint.IsKnownUser(userName))
            {
                cookies.Add(new Uri(siteUrl), new Cookie("FedAuth", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName))));
            }

            return cookies;
        }
    }
}

namespace OfficeDevPnP.Core.Enums
{
    public enum AppCatalogScope { Tenant = 1, Site = 2 }
}

namespace OfficeDevPnP.Core.ALM
{
    public class AppMetadata
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }

    public class AppManager
    {
        private readonly ClientContext context;

        public AppManager(ClientContext context) { this.context = context; }

        /// <summary>Installs the catalog app on the context's web; a second install fails as SharePoint does.</summary>
        public bool Install(Guid id, AppCatalogScope scope = AppCatalogScope.Tenant)
        {
            context.Load(context.Web);
            context.ExecuteQuery();
            InMemorySharePoint.InstallApp(context.Web.Url, id);
            return true;
        }
    }
}

namespace OfficeDevPnP.Core.Utilities
{
    public static class UrlUtility
    {
        public static string Combine(string path, params string[] relativePaths) =>
            relativePaths.Aggregate(path ?? "", (a, b) => a.TrimEnd('/', '\\') + "/" + (b ?? "").TrimStart('/', '\\'));
    }

    /// <summary>An HttpClient over the given handler.</summary>
    public class PnPHttpProvider : HttpClient
    {
        public PnPHttpProvider(HttpMessageHandler innerHandler) : base(innerHandler, false) { }
    }
}

namespace OfficeDevPnP.Core.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>Adds every entry; a key already present throws.</summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> source, IDictionary<TKey, TValue> collection)
        {
            foreach (var entry in collection)
            {
                source.Add(entry.Key, entry.Value);
            }
        }
    }
}
