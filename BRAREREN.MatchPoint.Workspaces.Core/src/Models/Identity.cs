/*
 * Tenant-scoped user or AD group that assignments point to. MatchesUser compares Claim for users
 * and Key for groups. Type serializes to JSON as its enum name. ToDTO copies only Key, Type and
 * Name, so Claim and the tenant are left out.
 */
using BRAREREN.MatchPoint.Common.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    public class Identity : ITenantScopedEntity
    {
        public int Id { get; set; }
        public string Claim { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public IdentityType Type { get; set; }
        public int TenantId { get; set; }
        public virtual Tenant Tenant { get; set; }
        public virtual ICollection<Assignment> Assignments { get; set; }
        public IdentityDTO ToDTO()
        {
            return new IdentityDTO
            {
                Key = Key,
                Type = Type,
                Name = Name
            };
        }
    }
}
