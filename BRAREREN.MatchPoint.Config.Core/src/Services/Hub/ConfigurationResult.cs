/*
 * Carries a config value back to callers with its key, version, creation time and tenant details,
 * plus the combined change token and the flags naming what changed.
 */
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Config.Core.Services.Hub;

public class ConfigurationResult
{
    public object HubConfig { get; set; }
    public object Config { get; set; }
    public string SubscriptionManager { get; set; }
    public Tenant LicenseInformation { get; set; }
    public string Key { get; set; }
    public DateTime Created { get; set; }
    public int VersionNumber { get; set; }
    public string ChangeToken { get; set; }
    public ChangeTrigger ChangeTriggers { get; set; }
}
