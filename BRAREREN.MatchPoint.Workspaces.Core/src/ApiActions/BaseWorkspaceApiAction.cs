/*
 * Fixes error reporting for all workspace actions: the sealed TransformException turns
 * UnauthorizedAccessException into MissingPermissions and passes every other exception to the
 * subclass's TransformExceptionInternal.
 */
using System;
using BRAREREN.MatchPoint.Common.ApiActions;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public abstract class BaseWorkspaceApiAction<T> : BaseApiAction<T>
    {
        protected BaseWorkspaceApiAction(ILogger logger) : base(logger)
        {
        }

        protected sealed override Exception TransformException(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
            {
                return new MPWorkspaceException(ErrorCode.MissingPermissions, ex);
            }

            return TransformExceptionInternal(ex);
        }

        protected abstract MPWorkspaceException TransformExceptionInternal(Exception ex);
    }
}
