/*
 * One stored version of a tenant's configuration under a key. Several rows share a key and are
 * ordered by VersionNumber, and ChangeToken identifies the version a client holds.
 */
using BRAREREN.MatchPoint.Common.Database;
using Microsoft.EntityFrameworkCore;
using System;

namespace BRAREREN.MatchPoint.Config.Core.Database.Models
{
    public class Config
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }
        public string Value { get; set; }
        public string ChangeToken { get; set; }
        public string Version { get; set; }
        public DateTime Created { get; set; }
        public int VersionNumber { get; set; }
    }
}
