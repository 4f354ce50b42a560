/*
 * Gives the provisioning engine a WebProvisioningTemplateStrategy whatever the template name; each
 * call makes a new strategy on the client context factory passed at construction.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using BRAREREN.MatchPoint.Common.Context;
    using BRAREREN.MatchPoint.Provisioning.Core;

    internal class OnpremProvisioningStrategyFactory : IProvisioningStrategyFactory
    {
        private readonly IClientContextFactory clientContextFactory;

        public OnpremProvisioningStrategyFactory(IClientContextFactory clientContextFactory)
        {
            this.clientContextFactory = clientContextFactory;
        }

        public override IProvisioningStrategy GetProvisioningStrategy(string templateName)
        {
            return new WebProvisioningTemplateStrategy(clientContextFactory);
        }
    }
}
