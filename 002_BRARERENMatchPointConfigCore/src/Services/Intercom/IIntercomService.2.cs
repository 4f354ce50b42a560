namespace BRAREREN.MatchPoint.Config.Core.Services.Intercom
{
    /// <summary>
    /// Returns a hash for a user principal name.
    /// </summary>
    public interface IIntercomService
    {
        string GetHash(string upn);
    }
}
