/*
 * Declares a synchronous site-creation call that takes site properties, a client context factory,
 * creation options and the workspace payload, and returns a creation result.
 */
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation
{
    public interface IAdvancedSiteCreator
    {
        SiteCollectionCreationResult TryCreate(SiteCreationProperties properties, IClientContextFactory clientContextFactory, CreationOptions creationOptions, WorkspacePayload payload);
    }
}
