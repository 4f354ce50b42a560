/*
 * Declares the group operations a handler offers: updating a web from a string dictionary and
 * payload, creating a group site asynchronously with creation options, reading members, owners and
 * privacy through a client context, getting an e-mail address by group id, and checking a payload
 * against a form status.
 */
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation.SiteCollectionCreationResult;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public interface IGroupHandler
    {
        bool UpdateWeb(ClientContext ctx, Dictionary<string, string> webInfo, WorkspacePayload payload);
        Task<Core.SiteCollectionCreation.SiteCollectionCreationResult> CreateGroupSiteAsync(Microsoft.Online.SharePoint.TenantAdministration.SiteCreationProperties properties, WorkspacePayload payload, CreationOptions creationOptions);
        Task<List<string>> GetMembers(ClientContext ctx);
        Task<List<string>> GetOwners(ClientContext ctx);
        /// <summary>
        /// Returns a nullable bool, so null is a possible result besides true and false.
        /// </summary>
        Task<bool?> GetIsPrivate(ClientContext ctx);
        Task<string> GetEmailAddress(Guid groupId);
        Dictionary<string, string> ValidatePayloadInFormStatus(WorkspacePayload payload, FormStatus formStatus);
    }
}
