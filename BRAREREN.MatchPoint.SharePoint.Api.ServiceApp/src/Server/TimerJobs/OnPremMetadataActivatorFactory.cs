/*
 * Builds a MetadataActivator for one tenant from the metadata database and client context factory
 * given at construction. Each Create call wraps the shared database in a TenantScopedMetadataDb
 * for the given tenant ID. It also makes a new helper, holder factory and webhook subscriber, so
 * activators share only the database and the client context factory.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using Microsoft.SharePoint.Administration;

    public class OnPremMetadataActivatorFactory : IMetadataActivatorFactory
    {
        private readonly MetadataDbContext db;
        private readonly IClientContextFactory clientContextFactory;

        public OnPremMetadataActivatorFactory(MetadataDbContext db, IClientContextFactory clientContextFactory)
        {
            this.db = db;
            this.clientContextFactory = clientContextFactory;
        }

        public IMetadataActivator Create(string tenantId)
        {
            var sharePointHelper = new SharePointHelper(clientContextFactory);

            // Here the webhook strategy is built from the client context factory, and
            // subscriptions get metadata callback URLs.
            return new MetadataActivator(new TenantScopedMetadataDb(db, new TenantInfo { TenantId = tenantId }),
                new SharePointMetadataHolderFactory(clientContextFactory, true),
                sharePointHelper,
                new WebHookSubscriber(new OnPremWebHookStrategy(clientContextFactory),
                    new MetadataWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider())), Logger.Current);
        }
    }
}
