/*
 * The concrete API exceptions for tenant, subscription, license, parameter and token failures.
 * Each passes its own ErrorIds constant and builds its message from the argument. ExceptionUtil
 * maps InvalidTenantException and MissingParameterException to 400, LicenseNotFoundException to
 * 404, InvalidLicenseException to 403 and OutdatedTokenException to 409.
 */
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Common.Exceptions
{
    public class InvalidTenantSubscriptionException : BaseApiException
    {
        /// <summary>
        /// The expiry date is shown in the server's local time zone and formatted with the current
        /// culture, while ValidUntil itself is compared in UTC.
        /// </summary>
        public InvalidTenantSubscriptionException(Tenant tenant)
            : base(ErrorIds.InavlidTenantSubscription,
                $"No valid subscription found for the tenant '{tenant.TenantId}'!" +
                $" The subscription '{tenant.SubscriptionType}' expired on '{tenant.ValidUntil.ToLocalTime()}'!")
        {
        }
    }

    public class InvalidLicenseException : BaseApiException
    {
        public InvalidLicenseException(string message)
            : base(ErrorIds.InvalidLicense,
                message)
        {
        }
    }

    public class InvalidTenantException : BaseApiException
    {
        public InvalidTenantException(string tenantId)
            : base(ErrorIds.TenantIdNotFound,
                $"Tenant with id '{tenantId}' doesn't exist.")
        {
        }
    }

    public class LicenseNotFoundException : BaseApiException
    {
        public LicenseNotFoundException(string message)
            : base(ErrorIds.LicenseNotFound,
                message)
        {
        }
    }

    public class MissingParameterException : BaseApiException
    {
        public MissingParameterException(string name)
            : base(ErrorIds.MissingParameter,
                $"Parameter '{name}' is not specified.")
        {
        }
    }

    public class OutdatedTokenException : BaseApiException
    {
        public OutdatedTokenException(string token)
            : base(ErrorIds.OutdatedToken,
                $"The token '{token}' is outdated.")
        {
        }
    }
}
