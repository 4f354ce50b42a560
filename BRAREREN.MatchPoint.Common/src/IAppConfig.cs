/*
 * Configuration exposing Azure AD settings, covariant in their type, and the app registration
 * certificate.
 */
namespace BRAREREN.MatchPoint.Common
{
    public interface IAppConfig<out T> where T : AzureAdSettings
    {
        T AzureAd { get; }
        Certificate AppRegistrationCertificate { get; }
    }
}
