/*
 * Disables governance on one SharePoint list. It opens a context on WebUrl, resolves the list by
 * the ListId GUID, and finds the stored resource whose ResourceUrl equals the normalized absolute
 * list URL. It then removes the web hook through ResourceHelper.UnsubscribeWebHook with updateDb
 * set, blocks on that task, and returns true.
 */
using System;
using System.Data.Entity;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Governance.Core.Database;
using System.Linq;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.SharePoint.Client;
using List = Microsoft.SharePoint.Client.List;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions;

public abstract class DisableResourceAction<T> : BaseGovernanceAction<bool> where T : BaseResource
{
    private readonly ITenantScopedEntityWrapper<T> dbResources;
    private readonly IWebHookSubscriber webHookSubscriber;

    protected DisableResourceAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db, ITenantScopedEntityWrapper<T> dbResources, IWebHookSubscriber webHookSubscriber, string webUrl, string listId) : base(logger, roleService, clientContextFactory, db, webUrl, listId)
    {
        this.dbResources = dbResources;
        this.webHookSubscriber = webHookSubscriber;
    }

    protected override bool ExecuteInternal()
    {
        using var listContext = ClientContextFactory.Create(WebUrl, false);
        // Guid.Parse throws a FormatException if ListId is not a GUID.
        var list = listContext.Web.GetListById(Guid.Parse(ListId));
        var listUrl = UrlUtil.Normalize(UrlUtil.GetAbsoluteListUrl(list));
        // When no stored URL matches, resource is null and is still passed on to
        // UnsubscribeWebHook.
        var resource = dbResources.Query.FirstOrDefault(r => r.ResourceUrl == listUrl);

        _ = ResourceHelper.UnsubscribeWebHook(Logger, webHookSubscriber, dbResources, resource, WebUrl, updateDb: true).Result;

        return true;
    }
}
