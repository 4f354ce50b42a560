/*
 * Seeds the configuration store by ensuring the database exists, creating tenant rows and giving
 * each new tenant a "default_hub" config whose value is defaultConfigValue. Initialize can drop
 * and recreate the database, and it seeds the demo tenants only when no tenant is stored yet.
 * EnsureAndInitializeTenants adds only the ids not yet stored and tags them with a subscription
 * manager. Both paths save the tenants before adding configs, because ConfigStoreService looks the
 * tenant up in the database and needs its generated Id.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Config.Core.Database.Models;
using BRAREREN.MatchPoint.Config.Core.Services.ConfigStore;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Config.Core.Database
{
    public class ConfigStoreInitializer
    {
        /// <summary>
        /// ConfigStoreService.AddConfig compares a stored value with this exact string to spot the
        /// placeholder and drop it on the first real save, so changing it stops existing
        /// placeholders from being recognised.
        /// </summary>
        public static string defaultConfigValue = "{\"useDefaultConfig\": true}";


        private readonly InitializeParameters parameters;
        private readonly ConfigStoreDbContext db;


        /// <summary>
        /// Only the static entry points create instances, and each pairs the context with the
        /// parameters for a single run.
        /// </summary>
        private ConfigStoreInitializer(ConfigStoreDbContext db, InitializeParameters parameters)
        {
            this.parameters = parameters;
            this.db = db;
        }


        public static void Initialize(ConfigStoreDbContext db, InitializeParameters parameters)
        {
            db.Database.EnsureCreated();
            new ConfigStoreInitializer(db, parameters).Initialize();
        }

        internal static async Task<HashSet<Tenant>> EnsureAndInitializeTenants(ConfigStoreDbContext db, InitializeParameters parameters, string manager, params string[] tenantIds)
        {
            var tenants = new HashSet<Tenant>();
            await db.Database.EnsureCreatedAsync();

            // A null or empty id list returns an empty set, after the database has been ensured.
            if (tenantIds == null || tenantIds.Length == 0)
                return tenants;

            foreach (var tenantId in tenantIds)
            {
                // Ids already in the database are skipped, so existing tenants keep their configs
                // and are not returned.
                if (!await db.Tenants.AnyAsync(t => t.TenantId == tenantId))
                    tenants.Add(db.Add(new Tenant { TenantId = tenantId, SubscriptionManager = manager }).Entity);
            }

            if (!tenants.Any())
                return tenants;

            // Tenants must be saved first, or the service's tenant lookup would not find them and
            // would throw.
            await db.SaveChangesAsync();

            new ConfigStoreInitializer(db, parameters).AddDefaultConfigs(tenants.ToArray());

            await db.SaveChangesAsync();
            return tenants;
        }


        void Initialize()
        {
            if (parameters.DeleteDb)
            {
                db.Database.EnsureDeleted();
                db.Database.EnsureCreated();
            }

            if (db.Tenants.Any()) return; // db has already been seeded

            // A missing Demo section or a null id list yields no tenants, and the method returns
            // without saving.
            var tenants = (parameters.Demo?.TenantIds ?? Enumerable.Empty<string>()).Select(t => db.Tenants.Add(new Tenant { TenantId = t }).Entity).ToArray();
            if (!tenants.Any()) return;

            db.SaveChanges();
            AddDefaultConfigs(tenants);
            db.SaveChanges();
        }


        /// <summary>
        /// Adds a "default_hub" config per tenant; a failure breaks into an attached debugger and
        /// is then rethrown to the caller.
        /// </summary>
        void AddDefaultConfigs(IEnumerable<Tenant> tenants)
        {
            foreach (var tenant in tenants)
            {
                try
                {
                    var service = new ConfigStoreService(tenant.TenantId, db);
                    // No change token is passed, which AddConfig accepts only while the key has no
                    // config yet, and that holds for freshly created tenants.
                    service.AddConfig("default_hub", null, defaultConfigValue).Wait();
                }
                catch (Exception)
                {
                    Debugger.Break();
                    throw;
                }

            }
        }
    }
}
