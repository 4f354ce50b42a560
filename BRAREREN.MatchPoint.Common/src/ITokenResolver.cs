/*
 * Derives a provisioning token or a metadata token from a current token.
 */
namespace BRAREREN.MatchPoint.Common
{
    public interface ITokenResolver
    {
        string GetProvisioningToken(string currentToken);
        string GetMetadataToken(string currentToken);
    }
}
