/*
 * Supplies SharePoint client contexts and access tokens for one tenant through Azure AD app-only
 * authentication with a certificate. Create goes through the PnP AuthenticationManager.
 * GetAccessToken goes through ADAL after normalizing the resource. The cookie and credential
 * methods return null.
 */
using System;
using System.Globalization;
using System.Net;
using BRAREREN.MatchPoint.Common.Database;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core;

namespace BRAREREN.MatchPoint.Common.Context
{
    public class AppOnlyContextFactory : IClientContextFactory
    {
        private readonly string tenantId;
        private readonly string clientId;
        private readonly AppOnlyCertificate certificate;

        public AppOnlyContextFactory(TenantInfo tenantInfo, string clientId, AppOnlyCertificate certificate)
        {
            tenantId = tenantInfo.TenantId;
            this.clientId = clientId;
            this.certificate = certificate;
        }

        public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false)
        {
            // addFormsBasedAuthHeaders is not read; every context is app-only.
            return new OfficeDevPnP.Core.AuthenticationManager()
                .GetAzureADAppOnlyAuthenticatedContext(webUrl, clientId, tenantId, certificate.Certificate);
        }

        public string GetAccessToken(string resource, string scope = null)
        {
            resource = CleanResource(resource);
            var authContext = new AuthenticationContext(
                string.Format(CultureInfo.InvariantCulture, "{0}/{1}/", "https://login.windows.net", tenantId));
            var assertionCertificate = new ClientAssertionCertificate(clientId, certificate.Certificate);
            // Blocks on the async token request, so a failed acquisition surfaces as an
            // AggregateException from Result.
            return authContext.AcquireTokenAsync(resource, assertionCertificate).Result.AccessToken;
        }

        private string CleanResource(string resource, string scope = null)
        {
            if (resource.ToLower().StartsWith("https://"))
            {
                var uri = new Uri(resource);
                resource = uri.Authority;
            }

            if (
                resource.ToLower().Contains(".sharepoint."))
            {
                return "https://" + resource;
            }

            return scope != null ? "https://" + resource + "/" + scope : "https://" + resource;
        }

        public string GetCookieHeader(string webUrl)
        {
            return null;
        }

        public NetworkCredential GetCredentials()
        {
            return null;
        }
    }
}
