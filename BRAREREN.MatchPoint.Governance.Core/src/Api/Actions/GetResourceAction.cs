/*
 * Reads the stored governance resource for one SharePoint list and turns it into an API shape.
 * ExecuteInternal opens a client context on the web URL and asks GovernanceResourceHelper for the
 * stored resource matching the list. Any match goes to the subclass's Transform. Subclasses supply
 * Transform and their own prechecks.
 */
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Database;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions
{
    public abstract class GetResourceAction<TResource, TApiResource> : BaseGovernanceAction<TApiResource> where TResource : BaseResource where TApiResource: IApiResource
    {
        private readonly ITenantScopedEntityWrapper<TResource> dbResources;

        protected GetResourceAction(ILogger logger, IRoleService roleService,
            IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db,
            ITenantScopedEntityWrapper<TResource> dbResources, string webUrl, string listId)
            : base(logger, roleService, clientContextFactory, db, webUrl, listId)
        {
            this.dbResources = dbResources;
        }

        protected override TApiResource ExecuteInternal()
        {
            using var context = ClientContextFactory.Create(WebUrl);
            TResource resource = GovernanceResourceHelper.GetResourceFromList(context, dbResources, ListId);
            // When no stored resource matches the list, default is returned and Transform is not
            // called, so Transform never receives null.
            return resource == null ? default : Transform(resource);
        }

        protected abstract TApiResource Transform(TResource resource);
    }
}
