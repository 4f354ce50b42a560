/*
 * Extends a configuration result with the user's information and transformed user config.
 */
namespace BRAREREN.MatchPoint.Config.Core.Services.Hub;

public class HubResult : ConfigurationResult
{
    public BRAREREN.MatchPoint.Common.User.UserInformation UserInformation { get; set; }
    public ConfigurationResult UserConfig { get; set; }
}
