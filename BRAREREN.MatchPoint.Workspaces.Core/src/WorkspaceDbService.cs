/*
 * Reads and writes workspace type configs, their role assignments, the identities behind them and
 * workspace requests in a tenant-scoped store, applying per-user permission rules along the way.
 * The list methods first load whole configs with their assignments and then filter by visibility,
 * by fetch mode and by search, and then sort and page in memory. CurrentUserPermissions is the
 * shared rule that the visibility filter, the DTO projection, the fetch-mode filter and
 * UpdateAssignments all rely on, and it requires Assignments to be loaded. The write paths ensure
 * the default roles exist and move assignments between roles when approval is switched. Most of
 * them finish with SaveChanges.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core
{
    using BRAREREN.MatchPoint.Common;
    using BRAREREN.MatchPoint.Common.Context;
    using BRAREREN.MatchPoint.Workspaces.Core.Models;
    using Microsoft.Online.SharePoint.TenantAdministration;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Taxonomy;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Security;

    public static class WorkspaceDbService
    {
        /// <summary>
        /// IncludeWorkspaces and ExcludeWorkspaces both have the value 1, the same as Full. The
        /// three names cannot be told apart at runtime, so only Basic changes what
        /// GetWorkspaceConfigs returns.
        /// </summary>
        public enum GetWorkspaceConfigMode
        {
            Basic = 0,
            Full = 1,
            IncludeWorkspaces = Full,
            ExcludeWorkspaces = Full,
        }

        /// <summary>
        /// Falls back to lcid 1033 when the requested language has no value; the result can still
        /// be null if neither exists or there is no string at all.
        /// </summary>
        private static string GetMuiStringValue(MuiString muiString, int lcid)
        {
            string mui = null;
            muiString?.TryGetValue(lcid, out mui);
            if (mui == null)
            {
                muiString?.TryGetValue(1033, out mui);
            }
            return mui;
        }

        public static WorkspaceRequestDTO[] GetApproverWorkspaceRequests(TenantScopedWorkspacesDb db, string[] securityGroups, string userName, bool isGlobalAdmin, int lcid = 1033)
        {
            // Uses the same visibility and fetch-mode rules as the config list, but with
            // FetchMode.Approve. That keeps only the configs where the user holds Approve or
            // ClearRequest, or is a global admin. Paging is off because skip and take are 0, the
            // paging info is discarded, and lcid has no effect because there is no search text.
            var relevantWorkspaceConfigIds = ExecuteWorkspaceConfigsSearchQuery(
                    db,
                    securityGroups,
                    userName,
                    isGlobalAdmin,
                    out _,
                    null,
                    lcid,
                    null,
                    0,
                    0,
                    null,
                    null,
                    null,
                    null,
                    FetchMode.Approve
                ).Select(c => c.Id).ToList();
            
            // Returns only pending requests for those config ids, newest first. An empty id list
            // yields no requests.
            var requests = db.WorkspaceRequests.Query
                .Where(r => r.ApprovalState == ApprovalState.Pending && relevantWorkspaceConfigIds.Contains(r.WorkspaceTypeConfigId))
                .OrderByDescending(r => r.Created);

            return GetWorkspaceRequestDTOs(requests);
        }

        public static WorkspaceRequestDTO[] GetMyWorkspaceRequests(TenantScopedWorkspacesDb db, string userName, int lcid = 1033)
        {
            // Matches the requestor by an exact comparison of the stored Claim with userName.
            // Identities whose Claim is still null never match.
            var requests = db.WorkspaceRequests.Query
                .Where(r => r.Requestor.Claim == userName)
                .OrderByDescending(r => r.Created);

            return GetWorkspaceRequestWithApproversDTOs(requests, db);
        }

        public static WorkspaceRequestDTO[] GetWorkspaceRequestDTOs(IQueryable<WorkspaceRequest> requests)
        {
            // ToList runs the query first, so the mapping below runs in memory. SpecifyKind only
            // labels the stored dates as UTC without shifting them. Reviewer may be null and maps
            // to null, while Requestor is dereferenced without a check.
            return requests.ToList().Select(r => new WorkspaceRequestDTO
            {
                Guid = r.Guid,
                Modified = r.Modified.HasValue ? DateTime.SpecifyKind((DateTime)r.Modified, DateTimeKind.Utc) : (DateTime?)null,
                Created = r.Created.HasValue ? DateTime.SpecifyKind((DateTime)r.Created, DateTimeKind.Utc) : (DateTime?)null,
                WorkspaceUrl = r.WorkspaceUrl,
                Payload = r.Payload,
                Reviewer = r.Reviewer == null ? null : new IdentityDTO
                {
                    Key = r.Reviewer.Key,
                    Name = r.Reviewer.Name,
                    Type = r.Reviewer.Type,
                },
                Requestor = new IdentityDTO
                {
                    Key = r.Requestor.Key,
                    Name = r.Requestor.Name,
                    Type = r.Requestor.Type,
                },
                ApprovalState = r.ApprovalState,
                Comment = r.Comment,
            }).ToArray();
        }

        public static WorkspaceRequestDTO[] GetWorkspaceRequestWithApproversDTOs(IQueryable<WorkspaceRequest> requests, TenantScopedWorkspacesDb db)
        {
            // The list and the DTO array both come from enumerating the same query, so index i in
            // one must be the same request as index i in the other. That pairing is how the
            // approvers get attached.
            var requestList = requests.ToList();
            var requestDtos = WorkspaceDbService.GetWorkspaceRequestDTOs(requests);
            for (var i = 0; i < requestList.Count; i++)
            {
                var request = requestList.ElementAt(i);
                // Approvers are read from the config's assignments in the default approver role,
                // not from the request itself. This costs one query per request.
                var approvers = db.Assignments.Query.Where(r => r.WorkspaceTypeConfigId == request.WorkspaceTypeConfigId && r.Role.RoleKey.Equals(WorkspaceConstants.DefaultApproverRoleName)).ToList().Select(a => new IdentityDTO
                {
                    Key = a.Identity.Key,
                    Name = a.Identity.Name,
                    Type = a.Identity.Type,
                }).ToArray();
                requestDtos[i].Approvers = approvers;
            }
            return requestDtos;
        }

        public static ConfigDTO[] GetWorkspaceConfigs(
            TenantScopedWorkspacesDb db,
            string[] securityGroups,
            string userName,
            bool isGlobalAdmin,
            GetWorkspaceConfigMode mode,
            out PagingInfo pagingInfo,
            string configTypeKey = null,
            int lcid = 1033,
            string searchQuery = null,
            int skip = 0,
            int take = 0,
            OrderByKey? orderBy = null,
            OrderByKey? orderBySecondaryKey = null,
            SortDirection? sortDirection = null,
            SortDirection? sortDirectionSecondaryKey = null,
            FetchMode? fetchMode = FetchMode.All)
        {
            return ExecuteWorkspaceConfigsSearchQuery(db, securityGroups, userName, isGlobalAdmin, out pagingInfo, configTypeKey, lcid, searchQuery, skip, take, orderBy, orderBySecondaryKey, sortDirection, sortDirectionSecondaryKey, fetchMode).Select(c =>
            {
                // Permissions are computed per config from its loaded assignments. The same mask
                // decides how much of the config is exposed and which role assignments are
                // returned.
                var userPermissions = CurrentUserPermissions(userName, isGlobalAdmin, c, securityGroups);
                
                return new ConfigDTO
                {
                    Config = mode == GetWorkspaceConfigMode.Basic || (!userPermissions.HasFlag(PermissionMask.Create) && !userPermissions.HasFlag(PermissionMask.Request) && !userPermissions.HasFlag(PermissionMask.Edit)) ? new WorkspaceTypeConfigDTO
                    {
                        TypeKey = c.Config?.TypeKey,
                        Label = c.Config?.Label,
                        Description = c.Config?.Description,
                        CreationOptions = new CreationOptions
                        {
                            UrlGeneration = c.Config?.CreationOptions?.UrlGeneration,
                        },
                        LogoUrl = c.Config?.LogoUrl,
                        ApprovalWorkflow = c.Config?.ApprovalWorkflow,
                        Category = c.Config?.Category,
                    } : c.Config,
                    CurrentUserPermissions = userPermissions,
                    RoleAssignments = mode == GetWorkspaceConfigMode.Basic ? null : c.Assignments.Where(a => userPermissions.HasRoleEditPermission(a.Role)).GroupBy(a => a.Role).Select(r => new RoleAssignment
                    {
                        RoleKey = r.Key.RoleKey,
                        RoleName = r.Key.Label,
                        Identities = r.Select(i => new IdentityDTO
                        {
                            Key = i.Identity.Key,
                            Name = i.Identity.Name,
                            Type = i.Identity.Type,
                        }).ToArray(),
                    }).ToArray(),
                    Modified = c.Modified.HasValue ? DateTime.SpecifyKind((DateTime)c.Modified, DateTimeKind.Utc) : (DateTime?)null,
                };
            }).ToArray();
        }

        /// <summary>
        /// Used by both the config list and the approver request list. It materialises the configs
        /// and then chains visibility, fetch-mode, search, sort and paging in memory, in that
        /// order.
        /// </summary>
        public static IEnumerable<WorkspaceTypeConfig> ExecuteWorkspaceConfigsSearchQuery(
            TenantScopedWorkspacesDb db,
            string[] securityGroups,
            string userName,
            bool isGlobalAdmin,
            out PagingInfo pagingInfo,
            string configTypeKey,
            int lcid,
            string searchQuery,
            int skip,
            int take,
            OrderByKey? orderBy,
            OrderByKey? orderBySecondaryKey,
            SortDirection? sortDirection,
            SortDirection? sortDirectionSecondaryKey,
            FetchMode? fetchMode)
        {
            // Identity and Role are eagerly loaded on every assignment. CurrentUserPermissions
            // throws when Assignments is null, and the filters that follow read a.Identity and
            // a.Role on the loaded list. A null configTypeKey loads every config.
            var localQuery = db.WorkspaceTypeConfigs.Query.Where(c => configTypeKey == null || c.TypeKey == configTypeKey).Include(c => c.Assignments.Select(a => a.Identity)).Include(c => c.Assignments.Select(a => a.Role)).ToList();
            // A config is visible if the caller is a global admin, if no assignment uses the
            // creator role, or if the user matches an assignment whose role mask is not None.
            // All() is true on an empty set, so a config with no assignments at all is visible to
            // everyone.
            return localQuery.Where(c => isGlobalAdmin || c.Assignments.All(a => a.Role.RoleKey != WorkspaceConstants.DefaultUserRoleName) || c.Assignments.Any(a => a.Identity.MatchesUser(userName, securityGroups) && a.Role.Mask != PermissionMask.None)).ApplyManageableFilter(fetchMode, userName, isGlobalAdmin, securityGroups).ApplyFiltering(lcid, searchQuery, skip, take, orderBy, orderBySecondaryKey, sortDirection, sortDirectionSecondaryKey, out pagingInfo);
        }

        /// <summary>
        /// The fetch mode narrows the visible configs to those the user can act on in that mode.
        /// Global admins and a null or unlisted mode, such as All, pass everything through
        /// unchanged.
        /// </summary>
        private static IEnumerable<WorkspaceTypeConfig> ApplyManageableFilter(this IEnumerable<WorkspaceTypeConfig> configs, FetchMode? fetchMode, string userName, bool isGlobalAdmin, string[] securityGroups)
        {
            if (isGlobalAdmin)
            {
                return configs;
            }
            switch (fetchMode)
            {
                case FetchMode.Manage:
                    // Manage keeps configs where the user holds ClearRequest, Edit, ManageUsers or
                    // ManageAll.
                    return configs.Where(c => {
                        var userPermissions = CurrentUserPermissions(userName, false, c, securityGroups);
                        return userPermissions.HasFlag(PermissionMask.ClearRequest) || userPermissions.HasFlag(PermissionMask.Edit) || userPermissions.HasFlag(PermissionMask.ManageUsers) || userPermissions.HasFlag(PermissionMask.ManageAll);
                    });
                case FetchMode.Create:
                    // Create keeps configs where the user holds ClearRequest, Create or Request.
                    // That includes the default Create or Request that CurrentUserPermissions
                    // grants when no gating role is assigned.
                    return configs.Where(c => {
                        var userPermissions = CurrentUserPermissions(userName, false, c, securityGroups);
                        return userPermissions.HasFlag(PermissionMask.ClearRequest) || userPermissions.HasFlag(PermissionMask.Create) || userPermissions.HasFlag(PermissionMask.Request);
                    });
                case FetchMode.Approve:
                    return configs.Where(c => {
                        var userPermissions = CurrentUserPermissions(userName, false, c, securityGroups);
                        return userPermissions.HasFlag(PermissionMask.ClearRequest) || userPermissions.HasFlag(PermissionMask.Approve);
                    });
            }
            return configs;
        }

        /// <summary>
        /// Searches, sorts and pages an already filtered sequence, and reports the total before
        /// paging. A take of 0 means no limit, and then HasMore is always false.
        /// </summary>
        private static IEnumerable<WorkspaceTypeConfig> ApplyFiltering(
            this IEnumerable<WorkspaceTypeConfig> localQuery,
            int lcid,
            string searchQuery,
            int skip,
            int take,
            OrderByKey? orderBy,
            OrderByKey? orderBySecondaryKey,
            SortDirection? sortDirection,
            SortDirection? sortDirectionSecondaryKey,
            out PagingInfo pagingInfo)
        {
            if (searchQuery != null)
            {
                // Matching is a case-insensitive substring test against the localized Label, the
                // TypeKey, the localized Description and the localized Category, resolved for lcid
                // with the 1033 fallback.
                searchQuery = searchQuery.ToLowerInvariant();
                // A Label, Description or Category without a value in the language or the
                // fallback does not match.
                localQuery = localQuery.Where(c => GetMuiStringValue(c.Config.Label, lcid)?.ToLowerInvariant().Contains(searchQuery) == true || c.TypeKey.ToLowerInvariant().Contains(searchQuery) || GetMuiStringValue(c.Config.Description, lcid)?.ToLowerInvariant().Contains(searchQuery) == true || (c.Config.Category != null && GetMuiStringValue(c.Config.Category, lcid)?.ToLowerInvariant().Contains(searchQuery) == true));
            }
            // Counted after the search but before paging, so TotalResults is the full number of
            // matches, not the page size.
            var totalResults = localQuery.Count();
            // A primary key alone sorts by that key. Any direction other than Desc, including
            // null, sorts ascending.
            if (orderBy != null && orderBySecondaryKey == null)
            {
                var selector = WorkspaceDbService.GetOrderBySelector(orderBy, lcid);
                localQuery = sortDirection == SortDirection.Desc ? localQuery.OrderByDescending(selector) : localQuery.OrderBy(selector);
            }
            else
            {
                // Both keys give a primary sort with a secondary sort for ties. A secondary key
                // without a primary key, or no keys at all, leaves the sequence unsorted.
                if (orderBy != null && orderBySecondaryKey != null)
                {
                    var primarySelector = WorkspaceDbService.GetOrderBySelector(orderBy, lcid);
                    var secondarySelector = WorkspaceDbService.GetOrderBySelector(orderBySecondaryKey, lcid);
                    if (sortDirection == SortDirection.Desc)
                    {
                        if (sortDirectionSecondaryKey == SortDirection.Desc)
                        {
                            localQuery = localQuery.OrderByDescending(primarySelector).ThenByDescending(secondarySelector);
                        }
                        else
                        {
                            localQuery = localQuery.OrderByDescending(primarySelector).ThenBy(secondarySelector);
                        }
                    }
                    else
                    {
                        if (sortDirectionSecondaryKey == SortDirection.Desc)
                        {
                            localQuery = localQuery.OrderBy(primarySelector).ThenByDescending(secondarySelector);
                        }
                        else
                        {
                            localQuery = localQuery.OrderBy(primarySelector).ThenBy(secondarySelector);
                        }
                    }
                }
            }
            // Runs after sorting, so when the primary key is Category, configs without a category
            // end up last whatever the direction.
            localQuery = localQuery.MoveNullValuesToTheEnd(orderBy);
            if (skip != 0)
            {
                localQuery = localQuery.Skip(skip);
            }
            if (take != 0)
            {
                // One extra item is fetched so that HasMore can be found without a second count.
                // For example, take 10 with 11 items left gives HasMore true and returns 10, while
                // take 10 with 5 items left gives 5 and HasMore false.
                localQuery = localQuery.Take(take + 1);
            }
            // Materialising here makes the search, sort and skip run once. The count above already
            // enumerated the searched sequence separately.
            var localQueryList = localQuery.ToList();
            var hasMore = take != 0 && localQueryList.Count > take;
            pagingInfo = new PagingInfo
            {
                HasMore = hasMore,
                TotalResults = totalResults,
            };
            if (take != 0)
            {
                // Drops the extra look-ahead item, if there is one, from the returned page.
                return localQueryList.Take(take);
            }
            return localQueryList;
        }

        /// <summary>
        /// The default comparer sorts a null key first in ascending order, so this step moves
        /// configs with no Category after the rest. Where keeps the sorted order inside each part.
        /// </summary>
        private static IEnumerable<WorkspaceTypeConfig> MoveNullValuesToTheEnd(this IEnumerable<WorkspaceTypeConfig> localQuery, OrderByKey? orderBy)
        {
            if (orderBy == OrderByKey.Category)
            {
                // Only a missing Category counts here. A Category with no text for lcid or for
                // 1033 sorts as null but stays in the first group.
                var configsWithoutCategory = localQuery.Where(c => c.Config.Category == null);
                return localQuery.Where(c => c.Config.Category != null).Concat(configsWithoutCategory);
            }
            return localQuery;
        }

        /// <summary>
        /// Returns a selector boxed to object so that string and date keys share one type. A null
        /// or unlisted key falls back to the localized Label.
        /// </summary>
        private static Func<WorkspaceTypeConfig, object> GetOrderBySelector(OrderByKey? orderBy, int lcid)
        {
            if (orderBy != null)
            {
                switch (orderBy)
                {
                    case OrderByKey.TypeKey:
                        return c => c.TypeKey;
                    case OrderByKey.Modified:
                        return c => c.Modified;
                    case OrderByKey.Category:
                        return c =>
                        {
                            if (c.Config.Category == null)
                            {
                                return null;
                            }
                            return GetMuiStringValue(c.Config.Category, lcid);
                        };
                }
            }
            return c => GetMuiStringValue(c.Config.Label, lcid);
        }

        /// <summary>
        /// Combines the masks of every assignment that matches the user or one of their groups. It
        /// then adds a default right unless the config restricts who may create or request. Callers
        /// must load Assignments, Role and Identity first.
        /// </summary>
        public static PermissionMask CurrentUserPermissions(string userName, bool isGlobalAdmin, WorkspaceTypeConfig config, string[] securityGroups)
        {
            if (config.Assignments == null)
            {
                throw new Exception("Config assignments cannot be null and need to be included");
            }
            bool containsRequestorRole = config.Assignments.Any(a => a.Role.RoleKey == WorkspaceConstants.DefaultRequestorRoleName);
            bool containsCreatorRole = config.Assignments.Any(a => a.Role.RoleKey == WorkspaceConstants.DefaultUserRoleName);
            // A global admin ignores assignments and starts from the ClearRequest mask.
            var assignedPermissions = isGlobalAdmin ? PermissionMask.ClearRequest : config.Assignments.Where(a => a.Identity.MatchesUser(userName, securityGroups)).Aggregate(PermissionMask.None, (acc, cur) => acc | cur.Role.Mask);
            // If the type has any assignment in the gating role (Requestor when approval is on,
            // Creator when it is off), the user gets only the masks of their own assignments.
            // Otherwise everyone gets a default on top: Create when approval is off, and Request
            // when approval is on, unless the user already holds Approve.
            var currentUserPermission = (PermissionMask)((config.IsApprovalEnabled ? containsRequestorRole : containsCreatorRole) ? (int)assignedPermissions : (int)assignedPermissions | (config.IsApprovalEnabled ? (assignedPermissions.HasFlag(PermissionMask.Approve) ? 0 : (int)PermissionMask.Request) : (int)PermissionMask.Create));
            // A user who holds both Request and Approve on an approval-enabled config keeps only
            // the bits present in ClearRequest.
            if (config.IsApprovalEnabled && assignedPermissions.HasFlag(PermissionMask.Request) && assignedPermissions.HasFlag(PermissionMask.Approve))
            {
                currentUserPermission &= PermissionMask.ClearRequest;
            }
            return currentUserPermission;
        }

        public static List<IdentityDTO> GetDirectApprovers(WorkspaceTypeConfig config)
        {
            // Only roles whose mask is exactly Approve are counted. A role combining Approve with
            // other bits is not treated as a direct approver.
            return config
                .Assignments
                .Where(a => a.Role.Mask == PermissionMask.Approve)
                .Select(a => a.Identity)
                .ToList()
                .Select(i => new IdentityDTO {
                    Key = i.Key,
                    Name = i.Name,
                    Type = i.Type,
                })
                .ToList();
        }

        /// <summary>
        /// Creates any of the five default roles that are missing, so it can be called repeatedly
        /// without duplicating roles. It does not call SaveChanges itself; the callers here save
        /// later in the same operation.
        /// </summary>
        public static void EnsureWorkspaceRoles(TenantScopedWorkspacesDb db)
        {
            if (db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultRequestorRoleName) == null)
            {
                db.Roles.AddOrUpdate(new Role
                {
                    Mask = PermissionMask.Request,
                    Label = "Site Requestor",
                    RoleKey = WorkspaceConstants.DefaultRequestorRoleName,
                });
            }
            if (db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultApproverRoleName) == null)
            {
                db.Roles.AddOrUpdate(new Role
                {
                    Mask = PermissionMask.Approve,
                    Label = "Site Approver",
                    RoleKey = WorkspaceConstants.DefaultApproverRoleName,
                });
            }
            if (db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultUserRoleName) == null)
            {
                db.Roles.AddOrUpdate(new Role
                {
                    Mask = PermissionMask.Create,
                    Label = "Site Creator",
                    RoleKey = WorkspaceConstants.DefaultUserRoleName,
                });
            }
            if (db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultUserManagerRoleName) == null)
            {
                db.Roles.AddOrUpdate(new Role
                {
                    Mask = PermissionMask.ManageUsers,
                    Label = "Site Creator Manager",
                    RoleKey = WorkspaceConstants.DefaultUserManagerRoleName,
                });
            }
            if (db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultEditorRoleName) == null)
            {
                db.Roles.AddOrUpdate(new Role
                {
                    Mask = PermissionMask.Edit,
                    Label = "Site Type Config Editor",
                    RoleKey = WorkspaceConstants.DefaultEditorRoleName,
                });
            }
        }

        public static WorkspaceTypeConfig AddOrUpdateWorkspaceConfig(
            TenantScopedWorkspacesDb db,
            string typeKey,
            WorkspaceTypeConfigDTO workspaceTypeConfig,
            string[] securityGroups,
            string userName,
            bool isGlobalAdmin)
        {
            // Loads the existing config by type key together with its assignments, which the edit
            // permission check below reads.
            var cfg = db.WorkspaceTypeConfigs.Query.Include(c => c.Assignments).FirstOrDefault(c => c.TypeKey == typeKey);
            // A null DTO turns the call into a plain lookup that returns the stored config or
            // null, with no permission check.
            if (workspaceTypeConfig == null)
            {
                return cfg;
            }

            if (typeKey != workspaceTypeConfig.TypeKey)
            {
                throw new Exception("Workspace config typeKey does not match the requested typeKey");
            }

            WorkspaceHelper.EnsureUniqueFieldKeys(workspaceTypeConfig);

            // Changes are detected by comparing this serialized JSON with the stored Value. Any
            // textual difference counts as an edit and raises the version.
            var configString = JsonConvert.SerializeObject(workspaceTypeConfig);
            if (cfg == null)
            {
                // Only global admins may create a new config. The new config starts at version 1
                // with the approval flag taken from the DTO, and false when there is no workflow.
                if (!isGlobalAdmin)
                {
                    throw new UnauthorizedAccessException("Only global workspace admins can add new workspace configs");
                }
                cfg = db.WorkspaceTypeConfigs.AddOrUpdate(new WorkspaceTypeConfig
                {
                    TypeKey = typeKey,
                    Value = configString,
                    Modified = DateTime.UtcNow,
                    IsApprovalEnabled = workspaceTypeConfig.ApprovalWorkflow?.IsEnabled ?? false,
                    Version = 1,
                });
            }
            else 
            {
                // Edit rights come from an assignment on this config whose role mask includes Edit
                // and which matches the user or one of their groups.
                bool hasPermissionToEdit = isGlobalAdmin || cfg.Assignments.Any(a => a.Identity.MatchesUser(userName, securityGroups) && a.Role.Mask.HasFlag(PermissionMask.Edit) && a.WorkspaceTypeConfigId == cfg.Id);
                // A user without edit rights is rejected only when the content differs.
                // Resubmitting identical JSON succeeds and changes nothing.
                if (!isGlobalAdmin && !hasPermissionToEdit && cfg.Value != configString)
                {
                    throw new UnauthorizedAccessException("Not allowed to edit config of type: " + cfg.TypeKey);
                }

                if (hasPermissionToEdit && cfg.Value != configString)
                {
                    EnsureWorkspaceRoles(db);
                    // Must run before IsApprovalEnabled is overwritten, because it compares the
                    // stored flag with the new one to decide whether any assignments must move.
                    EnsureRoleMigrations(db, cfg, workspaceTypeConfig.ApprovalWorkflow?.IsEnabled ?? false);
                    cfg.Version++;
                    cfg.Value = configString;
                    cfg.IsApprovalEnabled = workspaceTypeConfig.ApprovalWorkflow?.IsEnabled ?? false;
                    cfg.Modified = DateTime.UtcNow;
                }
            }

            db.SaveChanges();

            return cfg;
        }

        /// <summary>
        /// Keeps assignments valid for the approval mode. Turning approval on moves creators into
        /// the requestor role. Turning it off moves requestors back into the creator role and
        /// deletes approver assignments. If the flag is unchanged, nothing is done.
        /// </summary>
        private static void EnsureRoleMigrations(TenantScopedWorkspacesDb db, WorkspaceTypeConfig cfg, bool isApprovalEnabled)
        {
            if (cfg.IsApprovalEnabled == isApprovalEnabled)
            {
                return;
            }

            var creatorRole = db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultUserRoleName);
            var requestorRole = db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultRequestorRoleName);

            if (isApprovalEnabled)
            {
                WorkspaceDbService.MigrateRoleAssignmentsOnConfig(db, cfg, creatorRole, requestorRole);
            }
            else
            {
                WorkspaceDbService.MigrateRoleAssignmentsOnConfig(db, cfg, requestorRole, creatorRole);
                var approverRole = db.Roles.Query.FirstOrDefault(r => r.RoleKey == WorkspaceConstants.DefaultApproverRoleName);
                MigrateRoleAssignmentsOnConfig(db, cfg, approverRole, null);
            }
        }

        private static void MigrateRoleAssignmentsOnConfig(TenantScopedWorkspacesDb db, WorkspaceTypeConfig config, Role fromRole, Role toRole)
        {
            // Reads the from-role assignments for this config only, and builds a copy of each for
            // the target role with the same identity, tenant and config. A null target role means
            // the assignments are deleted without replacement.
            var fromRoleAssignments = db.Assignments.Query.Where(a => a.WorkspaceTypeConfigId == config.Id && a.Role.Id == fromRole.Id).ToList();
            var toRoleAssignments = toRole == null ? new List<Assignment>() : fromRoleAssignments.Select(a => new Assignment
            {
                IdentityId = a.IdentityId,
                RoleId = toRole.Id,
                TenantId = a.TenantId,
                WorkspaceTypeConfigId = a.WorkspaceTypeConfigId,
            }).ToList();

            // SPTAF-2391 found in version 1.2, needed to use list copies here, because it iterate the _db list and modify it at the same time. 
            db.Assignments.RemoveRange(new List<Assignment>(fromRoleAssignments));
            foreach (var ra in toRoleAssignments)
            {
                // The moved assignments are saved right away, before the caller updates the config
                // itself.
                db.Assignments.AddOrUpdate(ra);
            }
            db.SaveChanges();
        }

        /// <summary>
        /// Replaces the config's editable assignments with the submitted set: submitted pairs are
        /// kept or added, and the rest that the user may edit are removed. A null or empty list
        /// skips the ManageUsers check and removes every assignment the user can edit.
        /// </summary>
        public static void UpdateAssignments(TenantScopedWorkspacesDb db, RoleAssignment[] roleAssignments, WorkspaceTypeConfig config, string[] securityGroups, string userName, bool isGlobalAdmin)
        {
            if (roleAssignments == null)
            {
                roleAssignments = new RoleAssignment[0];
            }
            var currentUserPermission = CurrentUserPermissions(userName, isGlobalAdmin, config, securityGroups);
            if (!currentUserPermission.HasFlag(PermissionMask.ManageUsers) && roleAssignments.Length != 0)
            {
                throw new UnauthorizedAccessException($"No permissions to manage roles on config type {config.TypeKey}");
            }

            EnsureWorkspaceRoles(db);

            var updatedDbAssignments = new List<Assignment>();
            foreach (var roleAssignment in roleAssignments)
            {
                // Role keys must fit the approval mode. The creator role is refused when approval
                // is on, and the requestor and approver roles are refused when it is off.
                if (config.IsApprovalEnabled && roleAssignment.RoleKey == WorkspaceConstants.DefaultUserRoleName)
                {
                    throw new Exception($"Cannot assign users in the {WorkspaceConstants.DefaultUserRoleName} role when the approval workflow is enabled.");
                }
                if (!config.IsApprovalEnabled && new [] { WorkspaceConstants.DefaultRequestorRoleName, WorkspaceConstants.DefaultApproverRoleName }.Contains(roleAssignment.RoleKey))
                {
                    throw new Exception($"Cannot assign users in the {WorkspaceConstants.DefaultRequestorRoleName} or {WorkspaceConstants.DefaultApproverRoleName} roles when the approval workflow is disabled.");
                }
                var nonGlobalAdminRoleKeys = new List<string> { WorkspaceConstants.DefaultUserRoleName, WorkspaceConstants.DefaultRequestorRoleName, WorkspaceConstants.DefaultApproverRoleName };
                // Non-global admins may only set the creator, requestor and approver roles. Any
                // other key, such as the editor role, throws.
                if (!isGlobalAdmin && !nonGlobalAdminRoleKeys.Contains(roleAssignment.RoleKey))
                {
                    throw new UnauthorizedAccessException($"No permissions to manage roles other than the roles: {string.Join(",", nonGlobalAdminRoleKeys)}");
                }
                var identities = EnsureDbIdentities(db, roleAssignment.Identities);
                var assignments = EnsureDbAssignments(db, identities, config.Id, roleAssignment.RoleKey);
                updatedDbAssignments.AddRange(assignments);
            }

            // Except compares the stored assignments with the entities EnsureDbAssignments
            // returned. Assignments in roles the user cannot edit are never removed.
            var removedAssignments = db.Assignments.Query.Where(a => a.WorkspaceTypeConfigId == config.Id).ToList().Where(a => currentUserPermission.HasRoleEditPermission(a.Role)).Except(updatedDbAssignments).ToList();
            db.Assignments.RemoveRange(removedAssignments);

            // Identities left with no assignments are deleted, unless a workspace request refers
            // to them as requestor or reviewer.
            var identitiesWithNoAssignments = db.Identities.Query.Where(i => !i.Assignments.Any() && !db.WorkspaceRequests.Query.Any(r => r.Requestor.Id == i.Id || r.Reviewer.Id == i.Id)).ToList();
            db.Identities.RemoveRange(identitiesWithNoAssignments);
            db.SaveChanges();
        }

        /// <summary>
        /// Returns the assignment for each identity in the given role on the config, reusing a
        /// stored one or adding a new one. An empty identity list returns at once without looking
        /// up the role, and an unknown role key makes First throw.
        /// </summary>
        public static List<Assignment> EnsureDbAssignments(TenantScopedWorkspacesDb db, List<Identity> identities, int workspaceTypeConfigId, string roleKey)
        {
            var assignments = new List<Assignment>();
            if (identities.Count <= 0)
            {
                return assignments;
            }
            var role = db.Roles.Query.First(r => r.RoleKey == roleKey);
            foreach (var identity in identities)
            {
                var assignment = db.Assignments.Query.FirstOrDefault(a => a.WorkspaceTypeConfigId == workspaceTypeConfigId && a.IdentityId == identity.Id && a.RoleId == role.Id) ?? db.Assignments.AddOrUpdate(new Assignment
                {
                    WorkspaceTypeConfigId = workspaceTypeConfigId,
                    IdentityId = identity.Id,
                    RoleId = role.Id,
                });
                assignments.Add(assignment);
            }

            return assignments;
        }

        public static Identity EnsureDbIdentityFromUserName(string userName, IClientContextFactory clientContextFactory, string tenantUrl, TenantScopedWorkspacesDb db)
        {
            // Resolves the user through SharePoint and stores them under their login name and
            // display title. The result is the single identity that EnsureDbIdentities returns for
            // them.
            var user = clientContextFactory.Create(tenantUrl).EnsureAndLoadUser(userName);
            return EnsureDbIdentities(db, new[]
            {
                new IdentityDTO
                {
                    Key = user.LoginName,
                    Name = user.Title,
                    Type = IdentityType.User,
                },
            }).FirstOrDefault();
        }

        /// <summary>
        /// Maps DTOs to stored identities, adding any that are missing. A null array gives an empty
        /// list.
        /// </summary>
        public static List<Identity> EnsureDbIdentities(TenantScopedWorkspacesDb db, IdentityDTO[] identities)
        {
            var identitiesList = new List<Identity>();
            if (identities == null)
            {
                return identitiesList;
            }
            foreach (var identityDto in identities.ToList())
            {
                {
                    // The lowercased key is stored as Claim, and the key normalised by
                    // Util.CheckClaimsUser is stored as Key. This lets an identity be found under
                    // either form.
                    var claimsUser = identityDto.Key.ToLowerInvariant();
                    var value = Util.CheckClaimsUser(claimsUser);
                    // An identity of the same type matches on either Claim or Key. SingleOrDefault
                    // throws if more than one stored identity matches. The Name of an existing
                    // identity is not updated.
                    var dbIdentity = db.Identities.Query.SingleOrDefault(i => (i.Claim == claimsUser || i.Key == value) && i.Type == identityDto.Type) ?? db.Identities.AddOrUpdate(new Identity
                    {
                        Key = value,
                        Claim = claimsUser,
                        Name = identityDto.Name,
                        Type = identityDto.Type,
                    });
                    // Identities saved without a Claim get it filled in the first time they are
                    // seen here.
                    if (dbIdentity.Claim == null)
                    {
                        dbIdentity.Claim = claimsUser;
                        db.Identities.AddOrUpdate(dbIdentity);
                    }
                    identitiesList.Add(dbIdentity);
                }
            }
            return identitiesList;
        }

        public static WorkspaceTypeConfigDTO[] GetWorkspaceConfigsInternal(TenantScopedWorkspacesDb dbContext)
        {
            // Returns the Config of every stored type with no permission or tenant-user filtering.
            // AsEnumerable makes the projection run in memory.
            return dbContext.WorkspaceTypeConfigs.Query.AsEnumerable().Select(c => c.Config).ToArray();
        }
    }
}
