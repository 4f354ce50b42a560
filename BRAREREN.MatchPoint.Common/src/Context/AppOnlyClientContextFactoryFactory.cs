/*
 * Holds one client id and one certificate shared by every tenant, and builds a fresh
 * AppOnlyContextFactory for the given tenant id on each Create call.
 */
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Common.Context
{
    public class AppOnlyClientContextFactoryFactory : IClientContextFactoryFactory
    {
        private readonly string clientId;
        private readonly AppOnlyCertificate appOnlyCertificate;

        public AppOnlyClientContextFactoryFactory(string clientId, AppOnlyCertificate appOnlyCertificate)
        {
            this.clientId = clientId;
            this.appOnlyCertificate = appOnlyCertificate;
        }

        public IClientContextFactory Create(string tenantId)
        {
            // Only the string tenant id is set; TenantDbId stays null.
            return new AppOnlyContextFactory(new TenantInfo{TenantId = tenantId}, clientId, appOnlyCertificate);
        }
    }
}
