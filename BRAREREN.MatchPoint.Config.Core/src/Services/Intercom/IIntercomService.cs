/*
 * Defines how a hash string is derived from a user's UPN.
 */
namespace BRAREREN.MatchPoint.Config.Core.Services.Intercom;

public interface IIntercomService
{
    string GetHash(string upn);
}
