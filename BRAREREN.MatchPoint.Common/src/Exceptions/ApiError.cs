/*
 * Turns an exception and its chain of inner exceptions into a nested error object.
 */
namespace BRAREREN.MatchPoint.Common.Exceptions
{
    using System;

    public class ApiError
    {
        public string Message { get; }
        public string ErrorId { get; }
        public ApiError InnerError { get; set; }
        public DeveloperDetails Details { get; }

        public ApiError(Exception ex, string errorId = null, bool isDev = false)
        {
            Message = ex.Message;
            // Inner levels get no errorId and no isDev flag, so each takes its own
            // BaseApiException id and carries no Details. The recursion has no depth limit.
            InnerError = ex.InnerException != null
                ? new ApiError(ex.InnerException)
                : null;
            // A non-empty errorId argument wins. Otherwise the BaseApiException's id is used, or
            // null for any other exception.
            ErrorId = string.IsNullOrEmpty(errorId) ? (ex as BaseApiException)?.ErrorId : errorId;

            if (isDev)
            {
                Details = new DeveloperDetails(ex);
            }
        }
    }
}
