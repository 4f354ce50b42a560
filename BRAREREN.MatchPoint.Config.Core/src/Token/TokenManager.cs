/*
 * Builds and parses the composite change token by layering tenant, role and UPN segments onto a
 * base config token, with the tenant innermost and the UPN outermost.
 */
using BRAREREN.MatchPoint.Config.Core.Token.Handlers;

namespace BRAREREN.MatchPoint.Config.Core.Token;

public static class TokenManager
{
    private static readonly RoleTokenHandler roleTokenHandler = new();
    private static readonly UpnTokenHandler upnTokenHandler = new();
    private static readonly TenantTokenHandler tenantTokenHandler = new();

    /// <summary>
    /// Segments are peeled in reverse order of creation: UPN, then roles, then tenant. Example:
    /// "c1]]NjM3::QWRtaW4=;;YUBi" yields Upn "a@b", RoleNames {Admin}, TenantToken "637" and
    /// ConfigToken "c1".
    /// </summary>
    public static TokenResult SplitToken(string token)
    {
        var result = new TokenResult();
        var (t1, upn) = upnTokenHandler.SplitToken(token);

        result.Upn = upn;

        var (t2, roleNames) = roleTokenHandler.SplitToken(t1);

        result.RoleNames = roleNames;

        // The handler's first result is the remaining base token and its second is the tenant
        // value.
        var (configToken, tenantToken) = tenantTokenHandler.SplitToken(t2);
        result.TenantToken = tenantToken;
        result.ConfigToken = configToken;

        return result;
    }

    /// <summary>
    /// Each handler skips an empty value, so CreateToken("c1", null, [], null) returns "c1"
    /// unchanged.
    /// </summary>
    public static string CreateToken(string token, string tenant, HashSet<string> roles, string upn) =>
        upnTokenHandler.CreateToken(roleTokenHandler.CreateToken(tenantTokenHandler.CreateToken(token, tenant), roles), upn);
}

public class TokenResult
{
    public string Upn { get; set; }
    public HashSet<string> RoleNames { get; set; }
    public string ConfigToken { get; set; }
    public string TenantToken { get; set; }
}
