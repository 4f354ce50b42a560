/*
 * Names the ManagementSettings flag that blocked the requested operation.
 */
namespace BRAREREN.MatchPoint.Config.Core.Services.Management;

public class ManagementSettingNotEnabledException(string settingsName) : Exception($"Setting '{settingsName}' is not enabled in the 'ManagementSettings' settings!");
