// Stands in for Windows Identity Foundation's claims model (Microsoft.IdentityModel.Claims) and SharePoint Server's
// claim encoding (written for this project). A SharePoint caller is a ClaimsPrincipal whose identity is named by its
// "userid" claim, the encoded logon claim without "i:" (e.g. 0#.w|contoso\alice). EncodeClaim writes a claim as
// "<i|c>:0<claim type><value type><issuer>|[<issuer name>|]<value>", e.g. c:0+.w|s-1-5-21-... for a Windows group.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.IdentityModel.Claims
{
    public static class ClaimTypes
    {
        public const string Name = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        public const string Role = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
        public const string GroupSid = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid";
        public const string Upn = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
        public const string Email = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
    }

    public static class ClaimValueTypes
    {
        public const string String = "http://www.w3.org/2001/XMLSchema#string";
    }

    public class Claim
    {
        public Claim(string claimType, string value, string valueType = ClaimValueTypes.String, string issuer = "LOCAL AUTHORITY", string originalIssuer = null)
        {
            ClaimType = claimType;
            Value = value;
            ValueType = valueType ?? ClaimValueTypes.String;
            Issuer = issuer;
            OriginalIssuer = originalIssuer ?? issuer;
        }

        public string ClaimType { get; }

        public string Value { get; }

        public string ValueType { get; }

        public string Issuer { get; }

        public string OriginalIssuer { get; }
    }

    public class ClaimCollection : Collection<Claim>
    {
    }

    public interface IClaimsIdentity : IIdentity
    {
        ClaimCollection Claims { get; }

        string NameClaimType { get; }

        string RoleClaimType { get; }
    }

    public interface IClaimsPrincipal : IPrincipal
    {
        IClaimsIdentity ClaimsIdentity { get; }
    }

    /// <summary>An identity made of claims; it is authenticated when it has an authentication type.</summary>
    public class ClaimsIdentity : IClaimsIdentity
    {
        public ClaimsIdentity(IEnumerable<Claim> claims, string authenticationType, string nameClaimType = ClaimTypes.Name, string roleClaimType = ClaimTypes.Role)
        {
            foreach (var claim in claims ?? Enumerable.Empty<Claim>())
                Claims.Add(claim);
            AuthenticationType = authenticationType;
            NameClaimType = nameClaimType;
            RoleClaimType = roleClaimType;
        }

        public ClaimCollection Claims { get; } = new ClaimCollection();

        public string NameClaimType { get; }

        public string RoleClaimType { get; }

        public string AuthenticationType { get; }

        public bool IsAuthenticated => !string.IsNullOrEmpty(AuthenticationType);

        public string Name => Claims.FirstOrDefault(c => c.ClaimType == NameClaimType)?.Value;
    }

    public class ClaimsPrincipal : IClaimsPrincipal
    {
        public ClaimsPrincipal(IClaimsIdentity identity)
        {
            ClaimsIdentity = identity;
        }

        public IClaimsIdentity ClaimsIdentity { get; }

        public IIdentity Identity => ClaimsIdentity;

        public bool IsInRole(string role)
        {
            return ClaimsIdentity.Claims.Any(c => c.ClaimType == ClaimsIdentity.RoleClaimType && c.Value == role);
        }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public static class SPClaimTypes
    {
        public const string UserIdentifier = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userid";
        public const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";
        public const string IsAuthenticated = "http://sharepoint.microsoft.com/claims/2009/08/isauthenticated";
    }

    public sealed class SPClaim
    {
        public SPClaim(string claimType, string value, string valueType, string originalIssuer)
        {
            ClaimType = claimType;
            Value = value;
            ValueType = valueType;
            OriginalIssuer = originalIssuer;
        }

        public string ClaimType { get; }

        public string Value { get; }

        public string ValueType { get; }

        public string OriginalIssuer { get; }
    }

    public sealed class SPClaimProviderManager
    {
        internal const string Windows = "Windows";
        internal const string SecurityTokenService = "SecurityTokenService";

        private static readonly Dictionary<string, char> TypeChars = new Dictionary<string, char>
        {
            { SPClaimTypes.UserIdentifier, '"' },
            { SPClaimTypes.UserLogonName, '#' },
            { SPClaimTypes.IsAuthenticated, '(' },
            { ClaimTypes.GroupSid, '+' },
            { ClaimTypes.Role, '-' },
            { ClaimTypes.Email, '5' },
            { ClaimTypes.Upn, 'e' },
            { "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid", '&' }
        };

        private SPClaimProviderManager()
        {
        }

        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();

        public string EncodeClaim(SPClaim claim)
        {
            char typeChar;
            lock (TypeChars)
            {
                // A claim type missing from the table gets the next character from U+01F5 on. That
                // character is kept only in this process's static table, so it depends on the
                // order in which types are first seen. SharePoint keeps this mapping in the farm,
                // so there it is the same in every process.
                if (!TypeChars.TryGetValue(claim.ClaimType, out typeChar))
                    TypeChars[claim.ClaimType] = typeChar = (char)(0x1F5 + TypeChars.Count);
            }

            var issuer = claim.OriginalIssuer ?? string.Empty;
            var colon = issuer.IndexOf(':');
            var issuerKind = colon < 0 ? issuer : issuer.Substring(0, colon);
            var issuerText = issuerKind == Windows ? "w"
                : issuerKind == SecurityTokenService ? "s"
                : (issuerKind == "TrustedProvider" ? "t" : issuerKind == "Forms" ? "f" : "c") + "|" + (colon < 0 ? issuer : issuer.Substring(colon + 1)).ToLowerInvariant();
            var identity = claim.ClaimType == SPClaimTypes.UserLogonName ? "i" : "c";
            // The value type is always written as '.', the character for a string, and
            // claim.ValueType is never read. SharePoint writes the character of the claim's own
            // value type.
            return identity + ":0" + typeChar + "." + issuerText + "|" + claim.Value;
        }

        /// <summary>The encoded logon claim of a Windows account; an already encoded claim is returned as it is.</summary>
        internal static string EncodeLogin(string login)
        {
            if (login.StartsWith("i:0", StringComparison.OrdinalIgnoreCase) || login.StartsWith("c:0", StringComparison.OrdinalIgnoreCase))
                return login;
            return Local.EncodeClaim(new SPClaim(SPClaimTypes.UserLogonName, login, ClaimValueTypes.String, Windows));
        }
    }
}
