/*
 * Fixed identifier strings, one for each API error kind. Each BaseApiException subclass passes one
 * of these, and ApiError reports it as ErrorId.
 */
namespace BRAREREN.MatchPoint.Common.Exceptions
{
    public static class ErrorIds
    {
        public const string TenantIdNotFound = "989F42EA-BE87-4D61-BC78-C11E30AA7811";
        public const string InavlidTenantSubscription = "B50F8E56-60EB-486C-83A2-E1D87D562B41";
        public const string InvalidLicense = "3FF8C335-7195-45FE-B000-BAA1A3F20FA6";
        public const string LicenseNotFound = "E14020D5-343F-4FEF-A407-EE2F3111536D";
        public const string ConfigNotFound = "A85F0E0E-3B3E-4281-83DC-6B4D848A9AD8";
        public const string MissingParameter = "A8586747-DA01-459F-9F3E-A55749FEFD27";
        public const string OutdatedToken = "E46F4ACC-0640-4FCE-A3E3-39AAC9F59777";
    }
}
