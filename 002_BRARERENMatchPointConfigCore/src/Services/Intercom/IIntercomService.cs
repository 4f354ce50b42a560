namespace BRAREREN.MatchPoint.Config.Core.Services.Intercom;

/// <summary>
/// Gives a per-user hash for Intercom. It may return null when hashing is not configured.
/// </summary>
public interface IIntercomService
{
    string GetHash(string upn);
}
