/*
 * Exception for the workspace code that passes the ErrorCode enum name to the base class as its
 * code string; when no message is given, it uses the inner exception's message, and it gets null
 * if there is no inner exception either.
 */
using System;
using BRAREREN.MatchPoint.Common.Exceptions;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class MPWorkspaceException: BaseApiException
    {
        public MPWorkspaceException(ErrorCode errorCode, Exception innerException = null, string message = "") : base(errorCode.ToString(), string.IsNullOrEmpty(message) ? innerException?.Message : message, innerException) { }
    }
}
