/*
 * Two switches gate tenant registration and database reset operations.
 */
namespace BRAREREN.MatchPoint.Config.Core.Services.Management;

public class ManagementSettings
{
    public const string Key = "ManagementSettings";
    public bool TenantRegistrationEnabled { get; set; }
    public bool ResetDatabase { get; set; }
}
