/*
 * Options for ConfigStoreInitializer.Initialize: whether to drop and recreate the database, and
 * which demo tenant ids to seed.
 */
namespace BRAREREN.MatchPoint.Config.Core.Database
{
    public class InitializeParameters
    {
        public bool DeleteDb { get; set; }
        public DemoParameters Demo { get; set; }
    }

    public class DemoParameters
    {
        public string[] TenantIds { get; set; }
    }
}
