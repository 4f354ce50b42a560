/*
 * Appends the tenant stamp after "]]". An empty stamp adds nothing, and an absent one reads back
 * as null.
 */
namespace BRAREREN.MatchPoint.Config.Core.Token.Handlers;

public class TenantTokenHandler : BaseTokenHandler<string>
{
    public override string TokenDelimiter { get; } = "]]";

    protected override bool IsEmpty(string t) => string.IsNullOrEmpty(t);

    protected override string GetValue(string t) => !string.IsNullOrEmpty(t) ? t : null;

    protected override string ValueToString(string tokenValue) => tokenValue;
}
