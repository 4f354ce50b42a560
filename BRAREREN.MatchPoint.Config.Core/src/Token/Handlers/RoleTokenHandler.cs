/*
 * Encodes a role set as names joined with ";;" behind "::"; for example {Admin, User} becomes
 * "Admin;;User" before Base64. Missing roles read back as an empty set, not null.
 */
namespace BRAREREN.MatchPoint.Config.Core.Token.Handlers;

public class RoleTokenHandler : BaseTokenHandler<HashSet<string>>
{
    public const string RoleDelimiter = ";;";
    public override string TokenDelimiter { get; } = "::";

    protected override bool IsEmpty(HashSet<string> roles) => roles == null || !roles.Any();

    protected override HashSet<string> GetDefaultValue() => [];

    protected override HashSet<string> GetValue(string decodedRoleString) =>
        [.. decodedRoleString.Split([RoleDelimiter], StringSplitOptions.RemoveEmptyEntries).Where(r => !string.IsNullOrEmpty(r))];

    protected override string ValueToString(HashSet<string> roles) => string.Join(RoleDelimiter, roles);
}
