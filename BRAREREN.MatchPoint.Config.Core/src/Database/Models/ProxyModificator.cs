/*
 * Stores per-tenant rules, each pairing a pattern with a replacement and tagged with a
 * StringModificatorType.
 */
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Config.Core.Database.Models
{
    /// <summary>
    /// Entity Framework Core stores enums as their integer values by default, so reordering members
    /// changes the meaning of stored rows.
    /// </summary>
    public enum StringModificatorType
    {
        Replace,
        AppendQuery,
        AuthenticationHeader,
        PostQuery,
        SetBody
    }

    public class ProxyModificator
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        public string Pattern { get; set; }
        public string Replacement { get; set; }
        public StringModificatorType ModificatorType { get; set; }
    }
}
