/*
 * Maps API action names to fixed numeric logging event ids so that log entries for the same action
 * share an id, and the action name always travels along as the EventId name.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Common.Logging
{
    public static class MPEventIds
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so "getworkspaceaction" would not
        /// find id 6; a new action needs a number not yet used here.
        /// </summary>
        private static readonly Dictionary<string, int> mpEventIdsByActionName = new Dictionary<string, int>
        {
            {"AddOrUpdateWorkspaceConfigAction", 1},
            {"CreateOrUpdateWorkspaceAction", 2},
            {"CreateSiteCollectionAction", 3},
            {"DeleteWorkspaceAction", 4},
            {"DoesSiteExistAction", 5},
            {"GetWorkspaceAction", 6},
            {"SearchWorkspaceConfigsAction", 7},
            {"GetWorkspaceStatusAction", 8},
            {"GetProvisioningStateAction", 9},
            {"GetWorkspaceConfigsAction", 10},
            {"RequestWorkspaceAction", 11},
            {"WorkspaceRequestReviewAction", 12},
            {"GetMyRequestsAction", 13},
            {"GetApproverRequestsAction", 14},
            {"AddOrUpdateRoleAssignmentsAction", 15},
            {"GetUICapabilitiesAction", 16},
            {"GetWorkspaceRolesAction", 17},
        };

        public static EventId Resolve(string apiActionName)
        {
            if (!mpEventIdsByActionName.TryGetValue(apiActionName, out var eventId))
            {
                // Unknown names fall back to id 0 but keep their name, e.g. "FooAction" yields
                // EventId(0, "FooAction").
                return new EventId(0, apiActionName);
            }
            return new EventId(eventId, apiActionName);
        }
    }
}
