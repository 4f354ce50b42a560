namespace BRAREREN.MatchPoint.Common
{
    /// <summary>
    /// The Azure AD settings section of an app config; derived settings types add their own values.
    /// </summary>
    public class AzureAdSettings
    {
    }
}
