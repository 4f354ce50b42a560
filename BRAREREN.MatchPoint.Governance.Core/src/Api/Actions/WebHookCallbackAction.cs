/*
 * Request handling for SharePoint list webhook calls. A request carrying a validation token is the
 * subscription handshake, and the token is echoed back. Otherwise the JSON body is parsed into
 * notifications. Each notification is processed against the stored resources with the supplied
 * sync function, using a client context factory created for that notification's tenant. An empty
 * string is returned once all are processed.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions
{
    public class WebHookCallbackAction<TItem, TResource> : BaseApiAction<string> where TItem : IBaseItem<TResource> where TResource : BaseResource
    {
        private readonly GovernanceDbContext db;
        private readonly IClientContextFactoryFactory clientContextFactoryFactory;
        private readonly DbSet<TResource> dbResources;
        private readonly Func<TenantScopedGovernanceDb, TResource, ListItem, int, List<ChangeType>, TItem> syncFunc;
        /// <summary>
        /// When set, this value overwrites each notification's TenantId. The overwrite happens
        /// after the client context factory was created from the original tenant ID, so SharePoint
        /// access uses the sender's tenant while processing sees the farm ID.
        /// </summary>
        private readonly Guid? farmId;
        private readonly string validationToken;
        private readonly string requestBody;

        public override LicenseFeature RequiredLicense => LicenseFeature.ListsLimited;

        public WebHookCallbackAction(ILogger logger, GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory, string validationToken, string requestBody, DbSet<TResource> dbResources, Func<TenantScopedGovernanceDb, TResource, ListItem, int, List<ChangeType>, TItem> syncFunc, Guid? farmId = null) : base(logger)
        {
            this.db = db;
            this.clientContextFactoryFactory = clientContextFactoryFactory;
            this.dbResources = dbResources;
            this.syncFunc = syncFunc;
            this.farmId = farmId;
            this.validationToken = validationToken;
            this.requestBody = requestBody;
        }

        protected override string ExecuteInternal()
        {
            // SharePoint sends a validation token when a webhook is registered and expects it
            // echoed back. The request body is not read in that case.
            if (!string.IsNullOrEmpty(validationToken))
            {
                return validationToken;
            }

            ResponseModel<NotificationModel> responses = JsonConvert.DeserializeObject<ResponseModel<NotificationModel>>(requestBody);

            // Notifications are processed one after another. An exception in one stops the rest,
            // since nothing here catches it.
            foreach (NotificationModel notification in responses.Value.ToArray())
            {
                IClientContextFactory clientContextFactory = clientContextFactoryFactory.Create(notification.TenantId);

                if (farmId.HasValue)
                {
                    notification.TenantId = farmId.Value.ToString();
                }

                GovernanceResourceHelper.ProcessWebHookNotification(this.db, this.dbResources, clientContextFactory, this.syncFunc, notification, Logger);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returning false here and true from HasPermissions lets the call through the base checks
        /// without a signed-in user.
        /// </summary>
        protected override bool IsGlobalAdmin()
        {
            // This is an unauthenticated API call
            return false;
        }

        protected override bool HasPermissions()
        {
            return true;
        }
    }
}
