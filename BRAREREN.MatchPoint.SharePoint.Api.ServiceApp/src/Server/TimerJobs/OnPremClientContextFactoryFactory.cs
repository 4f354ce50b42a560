/*
 * Hands out the one client context factory given at construction: Create ignores the tenant ID, so
 * every tenant shares that factory.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using BRAREREN.MatchPoint.Common.Context;

    public class OnPremClientContextFactoryFactory : IClientContextFactoryFactory
    {
        private readonly IClientContextFactory clientContextFactory;

        public OnPremClientContextFactoryFactory(IClientContextFactory clientContextFactory)
        {
            this.clientContextFactory = clientContextFactory;
        }

        public IClientContextFactory Create(string tenantId)
        {
            return clientContextFactory;
        }
    }
}
