/*
 * Appends the user's UPN after ";;". An empty UPN adds nothing, and a missing one reads back as
 * null.
 */
namespace BRAREREN.MatchPoint.Config.Core.Token.Handlers;

public class UpnTokenHandler : BaseTokenHandler<string>
{
    public override string TokenDelimiter { get; } = ";;";

    protected override bool IsEmpty(string upn) => string.IsNullOrEmpty(upn);

    protected override string GetValue(string upn) => !string.IsNullOrEmpty(upn) ? upn : null;

    protected override string ValueToString(string tokenValue) => tokenValue;
}
