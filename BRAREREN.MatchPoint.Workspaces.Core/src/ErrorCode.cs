// ReSharper disable InconsistentNaming, UnusedMember.Global

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    /// <summary>
    /// Failure categories that actions pass to MPWorkspaceException in TransformExceptionInternal.
    /// Members take implicit values from 0 in declaration order, so inserting one mid-list
    /// renumbers every member after it.
    /// </summary>
    public enum ErrorCode
    {
        Exception,
        MissingPermissions,
        FailedToLoadConfigs,
        FailedToLoadWorkspaceStatus,
        FailedToLoadWorkspace,
        FailedToDeleteConfig,
        FailedToDeleteWorkspace,
        FailedToCreateSiteCollection,
        FailedToCreateWorkspace,
        FailedToUpdateWorkspace,
        FailedToUpdateConfigs,
        FailedToExecuteTermStoreAction,
        FailedToLoadUICapabilities,
        MetadataDoNotExist,
        FailedToRequestWorkspace,
        FailedToReviewWorkspace,
        FailedToGetPendingRequests,
        FailedToGetMyRequests,
        FailedToLoadFieldValues,
    }
}
