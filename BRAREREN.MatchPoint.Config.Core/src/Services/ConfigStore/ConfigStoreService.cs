/*
 * Tenant-scoped reads and writes of versioned configs and per-user configs. Each instance is bound
 * to one tenant id, given directly or read from the caller's claims, and every query filters on
 * it; EnsureValidTenant rejects an unknown tenant or one whose ValidUntil has passed. AddConfig
 * appends a new row with the next VersionNumber after checking the caller's change token, keeps at
 * most ten versions per key and drops the seeded default on the first real save. User configs are
 * Config rows keyed by the user id and linked through UserConfig, and they are updated in place.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Database.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Config.Core.Services.ConfigStore
{
    public class ConfigStoreService
    {
        public ConfigStoreService(string tenantId, ConfigStoreDbContext db)
        {
            this.tenantId = tenantId;
            this.db = db;
        }


        public ConfigStoreService(ClaimsPrincipal user, ConfigStoreDbContext db) : this(user.GetTenantId(), db)
        {
        }


        public async Task<IEnumerable<Database.Models.Config>> GetConfigVersions(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new MissingParameterException(nameof(key));
            await EnsureValidTenant();
            // Versions come back newest first by Created, not by VersionNumber.
            var configs = await FilterConfigs(key).OrderByDescending(c => c.Created).ToListAsync();
            // With no versions, FirstOrDefault gives null, so the tenant is looked up and checked
            // again.
            await EnsureValidTenant(configs.FirstOrDefault()?.Tenant);
            return configs;
        }


        public async Task<ConfigResult> GetConfig(string key, string changeToken = null)
        {
            if (string.IsNullOrEmpty(key)) throw new MissingParameterException(nameof(key));
            // Only the highest VersionNumber is read, which is the current version.
            var config = await FilterConfigs(key).OrderByDescending(c => c.VersionNumber).FirstOrDefaultAsync();
            if (config == null)
            {
                // The tenant is checked before reporting the missing key, so an invalid tenant
                // surfaces as a tenant error and not as not-found.
                await EnsureValidTenant();
                throw new ConfigNotFoundException(key);
            }

            await EnsureValidTenant(config.Tenant);
            // IsChanged is true when the caller sent no token or a different one; for example a
            // sent "A" against a stored "A" gives false.
            return new ConfigResult
            {
                Config = config,
                IsChanged = string.IsNullOrEmpty(changeToken) || config.ChangeToken != changeToken
            };
        }


        public async Task<ConfigResult> TryGetUserConfig(string userId, string changeToken = null)
        {
            if (string.IsNullOrEmpty(userId)) throw new MissingParameterException(nameof(userId));
            await EnsureValidTenant();
            // FilterUserConfigs matches the user id both on the link row and as the config key.
            var r = await FilterUserConfigs(userId).FirstOrDefaultAsync();
            return r == null ? null : new ConfigResult
            {
                Config = r.Config,
                IsChanged = string.IsNullOrEmpty(changeToken) || r.Config.ChangeToken != changeToken
            };
        }


        public async Task<ConfigResult> AddOrUpdateUserConfig(string userId, string version, string configJson,
            string changeToken = null)
        {
            if (string.IsNullOrEmpty(userId)) throw new MissingParameterException(nameof(userId));
            if (string.IsNullOrEmpty(configJson)) throw new MissingParameterException(nameof(configJson));
            await EnsureValidTenant();
            var r = await FilterUserConfigs(userId).FirstOrDefaultAsync();
            var result = new ConfigResult();
            if (r == null)
            {
                // The first save goes through AddConfig with the user id as key, so a change token
                // sent for a user without a config makes it throw ConfigNotFoundException.
                result = await AddConfig(userId, version, configJson, changeToken);
                db.UserConfigs.Add(new UserConfig
                {
                    UserId = userId,
                    Config = result.Config
                });
            }
            else
            {
                // Updates overwrite the user's row in place and issue a fresh token, while
                // VersionNumber and Created stay as they were.
                r.Config.Value = configJson;
                r.Config.Version = version;
                r.Config.ChangeToken = CreateToken();
                result.Config = r.Config;
                result.IsChanged = true;
            }

            await db.SaveChangesAsync();
            return result;
        }


        public async Task<ConfigResult> AddConfig(string key, string version, string configJson, string changeToken = null)
        {
            if (string.IsNullOrEmpty(key)) throw new MissingParameterException(nameof(key));
            if (string.IsNullOrEmpty(configJson)) throw new MissingParameterException(nameof(configJson));

            // All versions are loaded, newest first, because the count and the oldest row are both
            // needed below.
            var currentConfigs = await FilterConfigs(key).OrderByDescending(c => c.VersionNumber).ToListAsync();
            var config = currentConfigs.FirstOrDefault();
            var tenant = await EnsureValidTenant();

            if (config == null)
            {
                // Creating a key is allowed only without a token, and updating requires the
                // current token.
                if (!string.IsNullOrEmpty(changeToken)) throw new ConfigNotFoundException(key);
            }
            else
            {
                if (string.IsNullOrEmpty(changeToken)) throw new MissingParameterException("Token must be specified on update.");
                if (config.ChangeToken != changeToken) throw new OutdatedTokenException(changeToken);
                // Identical value and version return the current row with IsChanged false and
                // write nothing.
                if (config.Value == configJson && config.Version == version)
                    return new ConfigResult
                    {
                        Config = config,
                        IsChanged = false
                    };
            }

            var count = currentConfigs.Count();
            var lastVersionNumber = 0;
            if (config != null)
            {
                lastVersionNumber = config.VersionNumber;
            }
            // For example, if the only row is the seeded default with VersionNumber 1, it is
            // removed and the new row gets VersionNumber 1 again.
            if (count == 1 && currentConfigs.First().Value == ConfigStoreInitializer.defaultConfigValue)
            {
                //remove default config when saving the first time
                db.Configs.Remove(currentConfigs.First());
                lastVersionNumber = 0;
            }
            // The cap applies when exactly ten versions exist; for example, with versions 1 to 10
            // stored, version 1 is removed and 11 is added, leaving ten.
            if (count == 10) // Get rid of first config
            {
                db.Configs.Remove(currentConfigs.OrderBy(c => c.VersionNumber).First());
            }

            config = new Database.Models.Config
            {
                Key = key,
                TenantId = tenant.Id,
                Created = DateTime.Now.ToUniversalTime(),
                VersionNumber = lastVersionNumber + 1
            };

            db.Configs.Add(config);
            config.ChangeToken = CreateToken();
            config.Value = configJson;
            config.Version = version;
            // The new row is saved here, so callers such as AddOrUpdateUserConfig receive a
            // persisted config.
            db.SaveChanges();
            return new ConfigResult
            {
                Config = config,
                IsChanged = true
            };
        }


        /// <summary>
        /// The token is the current UTC tick count as decimal text, so tokens made within the same
        /// tick are equal.
        /// </summary>
        private static string CreateToken()
        {
            return DateTime.UtcNow.Ticks.ToString();
        }


        private async Task<Tenant> EnsureValidTenant(Tenant tenant = null)
        {
            tenant = tenant ?? await db.Tenants.FirstOrDefaultAsync(t => t.TenantId == tenantId);
            if (tenant == null) throw new InvalidTenantException(tenantId);
            // A tenant stays valid up to and including the ValidUntil instant.
            if (tenant.ValidUntil < DateTime.UtcNow) throw new InvalidTenantSubscriptionException(tenant);
            return tenant;
        }


        private IQueryable<Database.Models.Config> FilterConfigs(string key)
        {
            // The tenant is included so callers can validate config.Tenant without another query.
            return db.Configs.Where(c => c.Tenant.TenantId == tenantId).Where(c => c.Key == key).Include(c => c.Tenant);
        }


        private IQueryable<UserConfig> FilterUserConfigs(string userId)
        {
            return db.UserConfigs.Where(c => c.Config.Tenant.TenantId == tenantId).Where(c => c.Config.Key == userId)
                .Where(c => c.UserId == userId).Include(c => c.Config);
        }


        /// <summary>
        /// This is the external TenantId string compared with Tenant.TenantId, not the numeric
        /// Tenant.Id.
        /// </summary>
        private readonly string tenantId;
        private readonly ConfigStoreDbContext db;
    }
}
