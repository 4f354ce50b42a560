/*
 * Base for API actions that run through one Execute template: optional pre-checks, then an
 * authorization gate, then the subclass's work. Every failure goes through a transform hook, is
 * logged and is thrown again. Subclasses supply the required license, the admin and permission
 * checks and the work itself.
 */
using System;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.Logging;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Common.ApiActions
{
    public interface IApiAction<T>
    {
        string ActionName { get; }
        LicenseFeature RequiredLicense { get; }
        T Execute();
    }

    public abstract class BaseApiAction<T> : IApiAction<T>
    {
        protected readonly ILogger Logger;

        /// <summary>
        /// This is the runtime type's name, so each subclass reports its own class name here, and
        /// that name also keys the EventId lookup.
        /// </summary>
        public string ActionName => GetType().Name;
        public abstract LicenseFeature RequiredLicense { get; }

        public EventId EventId => MPEventIds.Resolve(ActionName);

        protected BaseApiAction(ILogger logger)
        {
            Logger = logger;
        }

        public T Execute()
        {
            try
            {
                EnsurePreChecks();
                // A global admin short-circuits the condition, so HasPermissions runs only for
                // non-admins. The denial below passes through the same catch as any other failure.
                if (!IsGlobalAdmin() && !HasPermissions())
                {
                    throw new UnauthorizedAccessException();
                }

                return ExecuteInternal();
            }
            catch (Exception ex)
            {
                var exception = TransformException(ex);
                Logger.LogError(EventId, exception, exception.Message);
                throw exception;
            }
        }

        protected abstract T ExecuteInternal();
        protected abstract bool IsGlobalAdmin();
        protected abstract bool HasPermissions();

        protected virtual Exception TransformException(Exception ex)
        {
            return ex;
        }

        protected virtual void EnsurePreChecks()
        {
        }
    }
}
