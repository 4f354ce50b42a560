/*
 * Reads the field values stored on a site's workspace item and returns them keyed by field id,
 * each paired with that field's type and extra properties from the workspace type configuration.
 * ExecuteInternal opens a client context for the workspace URL, finds the workspace item, loads
 * the item's configuration from the database, and then joins each returned value with its matching
 * field definition.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Principal;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;
using File = Microsoft.SharePoint.Client.File;
using ListItem = Microsoft.SharePoint.Client.ListItem;
using Web = Microsoft.SharePoint.Client.Web;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public class GetWorkspaceFieldValuesAction : BaseWorkspaceAction<Dictionary<string, object>>
    {
        private readonly IGroupHandler groupHandler;

        public GetWorkspaceFieldValuesAction(
            ILogger logger,
            IRoleService roleService,
            Lazy<TenantScopedWorkspacesDb> lazyDb,
            string workspaceUrl,
            IClientContextFactory clientContextFactory,
            ISecurityGroupHandler securityGroupHandler,
            IPrincipal currentPrincipal,
            bool isOnPrem,
            IGroupHandler groupHandler = null) : base(logger, lazyDb, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.groupHandler = groupHandler;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToLoadFieldValues, ex);
        }

        /// <summary>
        /// Every caller passes this override; no role or group check is made here.
        /// </summary>
        protected override bool HasPermissions()
        {
            return true;
        }

        protected override Dictionary<string, object> ExecuteInternal()
        {
            using (var clientContext = ClientContextFactory.Create(WorkspaceUrl))
            {
                var workspaceItem = WorkspaceHelper.GetWorkspaceItem(clientContext);

                // A site without a workspace item ends the action with an exception rather than an
                // empty dictionary.
                if (workspaceItem == null)
                {
                    throw new Exception($"Cannot find workspace with URL '{WorkspaceUrl}'");
                }

                var wsConfig = WorkspaceHelper.GetWorkspaceConfigFromItem(workspaceItem, LazyDb.Value);

                return WorkspaceHelper.GetWorkspaceItemValues(wsConfig, workspaceItem, clientContext, groupHandler)
                    .Select(field =>
                    {
                        // First throws if a returned key has no configured field with the same Id,
                        // so every key produced by GetWorkspaceItemValues must be a configured
                        // field id.
                        var fieldInfo = wsConfig.Fields.First(f => field.Key == f.Id);
                        // Each value becomes an anonymous object with Type, Value and
                        // AdditionalProps under the same key, and ToDictionary throws if a key
                        // appears twice.
                        return new KeyValuePair<string, object>(field.Key, new
                        {
                            fieldInfo.Type,
                            field.Value,
                            fieldInfo.AdditionalProps
                        });
                    })
                    .ToDictionary(x => x.Key, x => x.Value);
            }
        }
    }
}
