/*
 * Base for API exceptions that carry a fixed ErrorId from ErrorIds next to the message, plus the
 * config-not-found case.
 */
using System;

namespace BRAREREN.MatchPoint.Common.Exceptions
{
    public abstract class BaseApiException : Exception
    {
        public string ErrorId { get; set; }

        protected BaseApiException(string errorId, string message, Exception innerException = null)
            : base(message, innerException)
        {
            this.ErrorId = errorId;
        }
    }

    public class ConfigNotFoundException : BaseApiException
    {
        /// <summary>
        /// ExceptionUtil maps this type to 404 Not Found.
        /// </summary>
        public ConfigNotFoundException(string configKey)
            : base(ErrorIds.ConfigNotFound, $"Config with key '{configKey}' not found.")
        {
        }
    }
}
