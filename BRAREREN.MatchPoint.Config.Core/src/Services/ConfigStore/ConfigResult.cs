/*
 * Holds a stored config, an optional nested user config and a changed flag.
 */
namespace BRAREREN.MatchPoint.Config.Core.Services.ConfigStore;

public class ConfigResult
{
    public Core.Database.Models.Config Config { get; set; }
    public ConfigResult UserConfig { get; set; }

    public bool IsChanged { get; set; }
}
