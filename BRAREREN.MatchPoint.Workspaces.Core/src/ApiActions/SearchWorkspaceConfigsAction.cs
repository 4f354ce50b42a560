/*
 * Pages through the workspace type configurations the current user can see, filtered and sorted by
 * the parameters given to the constructor. ExecuteInternal makes sure the workspace roles exist in
 * the database and resolves the user's security groups. It then passes everything to
 * WorkspaceDbService.GetWorkspaceConfigs, whose paging output fills HasMore and TotalResults.
 */
using System;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public class SearchWorkspaceConfigsAction : BaseWorkspaceDbAction<PagingResult<ConfigDTO>>
    {
        /// <summary>
        /// These search parameters are held unchanged for a single query; lcid defaults to 1033,
        /// and skip and take default to 0, with their handling left to GetWorkspaceConfigs.
        /// </summary>
        private readonly string typeKey;
        private readonly int lcid;
        private readonly string query;
        private readonly int skip;
        private readonly int take;
        private readonly OrderByKey? orderBy;
        private readonly OrderByKey? orderBySecondaryKey;
        private readonly SortDirection? sortDirection;
        private readonly SortDirection? sortDirectionSecondaryKey;
        private readonly FetchMode? fetchMode;

        public SearchWorkspaceConfigsAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, ISecurityGroupHandler securityGroupHandler, IPrincipal currentPrincipal, bool isOnPrem,
            string typeKey = null, int skip = 0, int take = 0, int lcid = 1033,
            string query = null, OrderByKey? orderBy = null, OrderByKey? orderBySecondaryKey = null,
            SortDirection? sortDirection = null, SortDirection? sortDirectionSecondaryKey = null,
            FetchMode? fetchMode = null)
            : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.typeKey = typeKey;
            this.lcid = lcid;
            this.query = query;
            this.skip = skip;
            this.take = take;
            this.orderBy = orderBy;
            this.orderBySecondaryKey = orderBySecondaryKey;
            this.sortDirection = sortDirection;
            this.sortDirectionSecondaryKey = sortDirectionSecondaryKey;
            this.fetchMode = fetchMode;
        }

        /// <summary>
        /// Filtering is left to the query, which receives the user name, groups and admin status,
        /// so this check lets every caller through.
        /// </summary>
        protected override bool HasPermissions()
        {
            return true;
        }

        protected override PagingResult<ConfigDTO> ExecuteInternal()
        {
            var db = LazyDb.Value;
            // Roles are ensured on the same database before any configuration is read.
            WorkspaceDbService.EnsureWorkspaceRoles(db);

            var securityGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;

            // Without a type key the mode is IncludeWorkspaces; giving one switches it to
            // ExcludeWorkspaces.
            var mode = typeKey == null
                ? WorkspaceDbService.GetWorkspaceConfigMode.IncludeWorkspaces
                : WorkspaceDbService.GetWorkspaceConfigMode.ExcludeWorkspaces;

            var searchResult = WorkspaceDbService.GetWorkspaceConfigs(db, securityGroups, this.UserName,
                this.IsGlobalAdmin(), mode,
                out var paging, typeKey, lcid, query, skip, take, orderBy, orderBySecondaryKey, sortDirection,
                sortDirectionSecondaryKey, fetchMode);

            return new PagingResult<ConfigDTO>
            {
                HasMore = paging.HasMore,
                TotalResults = paging.TotalResults,
                Result = searchResult
            };
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToLoadConfigs, ex);
        }
    }
}
