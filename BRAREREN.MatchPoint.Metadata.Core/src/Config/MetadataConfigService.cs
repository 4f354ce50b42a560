/*
 * Reads and writes metadata configs through TenantScopedMetadataDb, and finds a site's config
 * through its URL assignments. AddConfig and UpdateConfig refuse a blank Key or one already used
 * by another config. They serialize the whole definition to JSON with Newtonsoft.Json and pass the
 * row to AddOrUpdate. Each refusal is raised as a plain Exception with a message.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class MetadataConfigService
    {
        private readonly TenantScopedMetadataDb db;
        private readonly ISharePointHelper spHelper;

        public MetadataConfigService(TenantScopedMetadataDb db, ISharePointHelper spHelper)
        {
            this.db = db;
            this.spHelper = spHelper;
        }

        public async Task<MetadataConfig[]> GetConfigs()
        {
            return await db.Configs.Query.ToArrayAsync();
        }
        public async Task<MetadataConfig> GetConfigForSite(string siteUrl)
        {
            // The given URL is mapped to its web URL by spHelper and then normalized, so it can
            // equal a ContainerUrl stored in normalized form.
            siteUrl = UrlUtil.Normalize(spHelper.GetWebUrl(siteUrl));
            // If several assignments share the URL, the first row returned wins, with no ordering
            // applied; none gives null.
            return (await db.UrlAssignments.Query.Where(a => a.ContainerUrl == siteUrl).Select(a => a.Config).ToArrayAsync()).FirstOrDefault();
        }

        public async Task<MetadataConfig> AddConfig(MetadataDefinition def)
        {
            if (string.IsNullOrWhiteSpace(def.Key))
            {
                throw new Exception("Cannot add a MetadataDefinition with a null or empty Key");
            }
            if ((await db.Configs.Query.FirstOrDefaultAsync(c => c.Key == def.Key)) != null)
            {
                throw new Exception("Cannot add MetadataDefinition as Key '" + def.Key + "' is already in use.");
            }

            // The JSON is the definition as passed, so it may still hold root Fields; ToDefinition
            // moves them when the config is read back.
            return db.Configs.AddOrUpdate(new MetadataConfig()
            {
                Key = def.Key,
                Value = Newtonsoft.Json.JsonConvert.SerializeObject(def)
            });
        }

        /// <summary>
        /// Looks the config up by its current key. A def.Key that differs renames the config,
        /// provided the new key is non-blank and free. The whole definition is then reserialized.
        /// </summary>
        public async Task<MetadataConfig> UpdateConfig(string key, MetadataDefinition def)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new Exception("Cannot update MetadataDefinition as key is not defined.");
            }

            var existing = await db.Configs.Query.FirstOrDefaultAsync(c => c.Key == key);
            if (existing == null)
            {
                throw new Exception("Cannot update MetadataDefinition with key '" + key + "' as it does not exist.");
            }

            // The rename checks run before anything is changed, so a rejected rename leaves the
            // existing row untouched.
            if (def.Key != existing.Key)
            {
                if (string.IsNullOrWhiteSpace(def.Key))
                {
                    throw new Exception("Cannot change key of MetadataDefinition from '" + key + "' to a null or empty Key.");
                }
                if (await db.Configs.Query.AnyAsync(c => c.Key == def.Key))
                {
                    throw new Exception("Cannot change key of MetadataDefinition from '" + key + "' to '" + def.Key + "' as already in use.");
                }
                existing.Key = def.Key;
            }

            // Value is rewritten even when the key is unchanged, so each update replaces the
            // stored definition completely.
            existing.Value = Newtonsoft.Json.JsonConvert.SerializeObject(def);
            return db.Configs.AddOrUpdate(existing);
        }
    }
}
