/*
 * Carries a tenant's string id and, when known, its database key.
 */
namespace BRAREREN.MatchPoint.Common.Database
{
    public class TenantInfo
    {
        public string TenantId;
        public int? TenantDbId;

    }
}
