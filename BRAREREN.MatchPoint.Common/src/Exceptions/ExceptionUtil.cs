/*
 * Maps exception types to HTTP status codes by comparing full type names, so a caller that holds
 * only a type name can use it too.
 */
using System;
using System.Net;

namespace BRAREREN.MatchPoint.Common.Exceptions
{
    public static class ExceptionUtil
    {
        public static HttpStatusCode GetStatusCode(string typeName)
        {
            // Matching is exact, so a subclass of a listed type does not match and gets 500.
            if (typeof(InvalidTenantException).FullName == typeName)
            {
                return HttpStatusCode.BadRequest;
            }

            if (typeof(MissingParameterException).FullName == typeName)
            {
                return HttpStatusCode.BadRequest;
            }

            if (typeof(ConfigNotFoundException).FullName == typeName)
            {
                return HttpStatusCode.NotFound;
            }

            if (typeof(InvalidLicenseException).FullName == typeName)
            {
                return HttpStatusCode.Forbidden;
            }

            if (typeof(LicenseNotFoundException).FullName == typeName)
            {
                return HttpStatusCode.NotFound;
            }

            if (typeof(OutdatedTokenException).FullName == typeName)
            {
                return HttpStatusCode.Conflict;
            }

            // Every other type ends here, including InvalidTenantSubscriptionException and
            // UnauthorizedAccessException.
            return HttpStatusCode.InternalServerError;
        }

        public static HttpStatusCode GetStatusCode(Exception ex)
        {
            return GetStatusCode(ex.GetType().FullName);
        }
    }
}
