// Stand-in for the product's licence library (BRAREREN.License.Core): the licensed features the code names.
namespace BRAREREN.License.Core
{
    public enum LicenseFeature
    {
        None,
        Basic,
        MatchPoint,
        WorkSpaces,
        Provisioning,
        Publishing,
        ListsLimited,
        AddOnGovernance
    }
}
