/*
 * Stores the account and ADFS settings that a service application uses to sign in to SharePoint
 * sites, and turns them into client contexts, network credentials or a federation cookie header.
 * It is a persisted child object named AuthenticationConfig under its parent, so its fields are
 * saved with the farm configuration when Update is called. For each site URL it opens the site and
 * checks whether that zone's IIS settings use a trusted claims provider. If they do, it signs in
 * through the ADFS username-mixed endpoint; otherwise it uses Windows network credentials.
 */
using System.Net;
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core;
using OfficeDevPnP.Core.IdentityModel.TokenProviders.ADFS;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    [System.Runtime.InteropServices.Guid("b5b97a0f-91dc-416e-99ff-11c3f65057bf")]
    public class AuthenticationConfig : SPPersistedObject, IClientContextFactory
    {
        [Persisted]
        public string UserName;

        [Persisted]
        public string Password;

        [Persisted]
        public string Domain;

        [Persisted]
        public string AdfsHostName;

        [Persisted]
        public string AdfsRelyingPartyIdentifier;

        public AuthenticationConfig()
        {
        }

        public AuthenticationConfig(SPPersistedObject parent) : base("AuthenticationConfig", parent)
        {
        }

        /// <summary>
        /// Setting addFormsBasedAuthHeaders overrides the claims check, so network credentials are
        /// used and every request gets the forms header handler.
        /// </summary>
        public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false)
        {
            using (SPSite site = new SPSite(webUrl))
            {
                // The site is opened only to read its zone settings, and it is disposed before the
                // context is returned.
                var useAdfs = site.WebApplication.GetIisSettingsWithFallback(site.Zone).UseTrustedClaimsAuthenticationProvider;
                if (addFormsBasedAuthHeaders)
                {
                    useAdfs = false;
                }

                ClientContext context = CreateContext(webUrl, useAdfs);

                if (addFormsBasedAuthHeaders)
                {
                    context.ExecutingWebRequest += _formsBasedAuthRequestHeaders;
                }

                return context;
            }
        }

        public string GetCookieHeader(string webUrl)
        {
            using (SPSite site = new SPSite(webUrl))
            {
                if (site.WebApplication.GetIisSettingsWithFallback(site.Zone).UseTrustedClaimsAuthenticationProvider)
                {
                    // The ADFS endpoint URL is built from AdfsHostName, and the account is passed
                    // as Domain\UserName.
                    return new UsernameMixed().GetFedAuthCookie(webUrl, Domain + "\\" + UserName, Password,
                        new System.Uri("https://" + AdfsHostName + "/adfs/services/trust/13/usernamemixed"),
                        AdfsRelyingPartyIdentifier, 10).GetCookieHeader(new System.Uri(webUrl));
                }
                // A site without a trusted claims provider gets null instead of a cookie header.
                return null;
            }
        }

        public NetworkCredential GetCredentials()
        {
            return new NetworkCredential(UserName, Password, Domain);
        }

        /// <summary>
        /// The farm signs in with its credentials or the federation cookie; no access token is
        /// issued on premises.
        /// </summary>
        public string GetAccessToken(string resource, string scope = null)
        {
            throw new System.NotSupportedException("Access tokens are not available on premises; use the credentials or the cookie header.");
        }

        private ClientContext CreateContext(string webUrl, bool useAdfs)
        {
            if (useAdfs)
            {
                return new OfficeDevPnP.Core.AuthenticationManager()
                    .GetADFSUserNameMixedAuthenticatedContext(webUrl, this.UserName, this.Password, this.Domain, AdfsHostName, AdfsRelyingPartyIdentifier, 10); 
            }
        
            return new OfficeDevPnP.Core.AuthenticationManager()
                    .GetNetworkCredentialAuthenticatedContext(webUrl, this.UserName, this.Password, this.Domain);
        }

        private static void _formsBasedAuthRequestHeaders(object sender, WebRequestEventArgs e)
        {
            // Removes the header from the executor's own header set, then adds it with the value f
            // to the underlying web request.
            e.WebRequestExecutor.RequestHeaders.Remove("X-FORMS_BASED_AUTH_ACCEPTED");
            e.WebRequestExecutor.WebRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
        }
    }
}
