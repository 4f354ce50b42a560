/*
 * Tests the config store and hub services against a fresh SQLite database for each test. A tenant
 * is first registered through ManagementService, which seeds the default hub. HubService or
 * ConfigStoreService instances built over the same context then read and write hub and user
 * configs. The change token returned by one call is passed into the next, so the tests check two
 * things: a stale token makes a write throw, and an unchanged token makes a read answer null. The
 * principal built by User supplies the UPN and roles that feed into those tokens, and
 * ClaimsRoleService exposes the roles to HubService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.Serializers;
using BRAREREN.MatchPoint.Common.User;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Serialization;
using BRAREREN.MatchPoint.Config.Core.Services.ConfigStore;
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using BRAREREN.MatchPoint.Config.Core.Services.Intercom;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using BRAREREN.MatchPoint.Config.Core.Token;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BRAREREN.MatchPoint.Tests;
using Xunit;

namespace BRAREREN.MatchPoint.Config.Core.Tests
{
    public class ConfigStoreTests
    {
        /// <summary>
        /// Tenant id every service here is scoped to; Register creates it and each
        /// ConfigStoreService names it, so the two must match.
        /// </summary>
        private const string Tenant = "farm-1";
        /// <summary>
        /// Hub key that registration seeds with the default config; tests read and version it
        /// without creating it first.
        /// </summary>
        private const string Hub = "default_hub";

        private readonly ConfigStoreDbContext db;

        public ConfigStoreTests()
        {
            // xUnit builds a new class instance per test, so each test gets its own SQLite store
            // from TestDatabase.Create and no registration or version leaks between tests.
            db = new ConfigStoreDbContext(new DbContextOptionsBuilder<ConfigStoreDbContext>().UseSqlite(TestDatabase.Create()).Options);
        }

        /// <summary>
        /// Registers the tenant through the management service; with enabled false the registration
        /// setting is off and the call is expected to throw. Calling it twice is how idempotent
        /// registration is checked.
        /// </summary>
        private Task<TenantEnsureResult> Register(bool enabled = true) =>
            new ManagementService(new ManagementSettings { TenantRegistrationEnabled = enabled }, new InitializeParameters(), db, Tenant, "admin@contoso.com").EnsureTenant();

        private static ClaimsPrincipal User(params string[] roles)
        {
            // Every principal carries the same UPN claim, so the Upn part of a change token stays
            // constant across calls and only roles vary.
            var claims = new List<Claim> { new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn", "user@contoso.com") };
            // Roles become standard role claims, which ClaimsRoleService reads back through
            // IsInMpRole and GetUserMpRoles.
            claims.AddRange(roles.Select(r => new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", r)));
            return new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));
        }

        /// <summary>
        /// A new hub service over the shared context for the given principal, so two calls with
        /// different principals compare tokens against the same stored data.
        /// </summary>
        private HubService HubFor(ClaimsPrincipal user) =>
            new HubService(new ConfigStoreService(Tenant, db), new ClaimsRoleService(user), new ClaimsIdentityUserInformationService(), user, new IntercomService(null));

        [Fact]
        public async Task EnsureTenant_RegistersOnceAndSeedsTheDefaultHub()
        {
            var first = await Register();
            var second = await Register();

            Assert.False(first.WasAlreadyRegistered);
            Assert.True(second.WasAlreadyRegistered);
            // The second call still reports the manager given at the first registration.
            Assert.Equal("admin@contoso.com", second.SubscriptionManager);
            var hub = await HubFor(User()).GetHub(Hub, "user");
            // A freshly registered hub holds the initializer's default config value.
            Assert.Equal(ConfigStoreInitializer.defaultConfigValue, hub.Config);
            // Two registrations still leave a single tenant row.
            Assert.Equal(1, db.Tenants.Count());
        }

        [Fact]
        public async Task EnsureTenant_IsRefusedWhenRegistrationIsOff()
        {
            await Assert.ThrowsAsync<ManagementSettingNotEnabledException>(() => Register(false));
            Assert.Equal(0, db.Tenants.Count());
        }

        [Fact]
        public async Task GetHub_AnswersNullUntilConfigOrRolesChange()
        {
            await Register();
            var first = await HubFor(User(KnownRoles.MPAdmin)).GetHub(Hub, "user");

            // A first read without a token reports every trigger, since there is nothing to
            // compare against.
            Assert.Equal(ChangeTrigger.Config | ChangeTrigger.Roles | ChangeTrigger.Upn | ChangeTrigger.Tenant, first.ChangeTriggers);
            Assert.Equal("user@contoso.com", first.UserInformation.Upn);
            // Same roles and the token from the first read: nothing changed, so the call answers
            // null instead of a hub.
            Assert.Null(await HubFor(User(KnownRoles.MPAdmin)).GetHub(Hub, "user", first.ChangeToken));
            // Adding WSAdmin changes only the role set, so Roles alone is reported.
            var withOtherRoles = await HubFor(User(KnownRoles.MPAdmin, KnownRoles.WSAdmin)).GetHub(Hub, "user", first.ChangeToken);
            Assert.Equal(ChangeTrigger.Roles, withOtherRoles.ChangeTriggers);
        }

        [Fact]
        public async Task AddOrUpdateHubConfig_ReplacesTheDefaultAndKeepsVersions()
        {
            await Register();
            var hub = HubFor(User());
            var seeded = await hub.GetHub(Hub, "user");

            // Each write must carry the latest change token; the seeded default is not numbered,
            // so the first write becomes version 1.
            var v1 = await hub.AddOrUpdateHubConfig(Hub, "1.0", "{\"a\":1}", seeded.ChangeToken);
            var v2 = await hub.AddOrUpdateHubConfig(Hub, "2.0", "{\"a\":2}", v1.ChangeToken);

            Assert.Equal(1, v1.VersionNumber);
            Assert.Equal(2, v2.VersionNumber);
            // Versions are listed newest first.
            Assert.Equal(new[] { 2, 1 }, (await hub.GetHubVersions(Hub)).Select(c => c.VersionNumber));
            // Writing the same content again with the current token yields null rather than a new
            // version.
            Assert.Null(await hub.AddOrUpdateHubConfig(Hub, "2.0", "{\"a\":2}", v2.ChangeToken));
            // After v2, v1's token is stale, so the write is refused.
            await Assert.ThrowsAsync<OutdatedTokenException>(() => hub.AddOrUpdateHubConfig(Hub, "3.0", "{}", v1.ChangeToken));
            // Writing to an existing hub config without any token is refused as a missing
            // parameter.
            await Assert.ThrowsAsync<MissingParameterException>(() => hub.AddOrUpdateHubConfig(Hub, "3.0", "{}"));
        }

        [Fact]
        public async Task AddConfig_KeepsTheTenNewestVersions()
        {
            await Register();
            var store = new ConfigStoreService(Tenant, db);
            // The starting token comes from the seeded default config.
            var token = (await store.GetConfig(Hub)).Config.ChangeToken;
            // Eleven writes, each chaining the token returned by the previous one; only ten are
            // kept, so version 1 drops out, leaving min 2 and max 11.
            for (var i = 1; i <= 11; i++)
            {
                token = (await store.AddConfig(Hub, i.ToString(), $"{{\"v\":{i}}}", token)).Config.ChangeToken;
            }

            var versions = (await store.GetConfigVersions(Hub)).Select(c => c.VersionNumber).ToList();
            Assert.Equal(10, versions.Count);
            Assert.Equal(2, versions.Min());
            Assert.Equal(11, versions.Max());
        }

        [Fact]
        public async Task UserConfig_IsAddedThenEditedInPlace()
        {
            await Register();
            var hub = HubFor(User());

            // A new user config needs no token; the edit then passes the token from the add.
            var added = await hub.AddOrUpdateUserConfig("user", "1", "{\"x\":1}");
            var edited = await hub.AddOrUpdateUserConfig("user", "1", "{\"x\":2}", added.ChangeToken);
            var result = await hub.GetHub(Hub, "user");

            // The edit keeps version 1, so the user config was changed in place rather than
            // versioned.
            Assert.Equal(1, edited.VersionNumber);
            Assert.Equal("{\"x\":2}", result.UserConfig.Config);
            // Passing both the hub token and the user config token with nothing changed yields
            // null.
            Assert.Null(await hub.GetHub(Hub, "user", result.ChangeToken, result.UserConfig.ChangeToken));
            // A user key with no stored user config gets a hub whose UserConfig is null.
            Assert.Null((await hub.GetHub(Hub, "other")).UserConfig);
        }

        [Fact]
        public async Task ConfigStore_RejectsUnknownAndExpiredTenants()
        {
            await Register();
            await Assert.ThrowsAsync<InvalidTenantException>(() => new ConfigStoreService("unknown", db).GetConfig(Hub));
            // A known tenant with an unknown hub key fails differently from an unknown tenant.
            await Assert.ThrowsAsync<ConfigNotFoundException>(() => new ConfigStoreService(Tenant, db).GetConfig("missing"));

            // Moving ValidUntil into the past expires the subscription; SaveChanges persists it so
            // the next service instance reads it.
            db.Tenants.Single().ValidUntil = DateTime.UtcNow.AddDays(-1);
            db.SaveChanges();
            await Assert.ThrowsAsync<InvalidTenantSubscriptionException>(() => new ConfigStoreService(Tenant, db).GetConfig(Hub));
        }

        [Fact]
        public void TokenManager_SplitsWhatItCreates()
        {
            // Builds a token from a config part, a tenant part, a role set and a UPN, then checks
            // SplitToken recovers each part unchanged.
            var token = TokenManager.CreateToken("637000000000000000", "42", new HashSet<string> { "a", "b" }, "user@contoso.com");

            var split = TokenManager.SplitToken(token);

            Assert.Equal("637000000000000000", split.ConfigToken);
            Assert.Equal("42", split.TenantToken);
            // SetEquals ignores order, so only the members of the role set are compared.
            Assert.True(split.RoleNames.SetEquals(new[] { "a", "b" }));
            Assert.Equal("user@contoso.com", split.Upn);
        }

        [Fact]
        public async Task Serializer_WritesStoredJsonRaw()
        {
            await Register();
            var hub = HubFor(User());
            await hub.AddOrUpdateUserConfig("user", "1", "{\"x\":1}");
            // All three converters are passed so hub results, config results and configs serialize
            // in the shape asserted below.
            var converters = new List<JsonConverter> { new HubResultJsonConverter(), new ConfigResultJsonConverter(), new ConfigJsonConverter() };

            var hubJson = JObject.Parse(Serializer.SerializeObject(await hub.GetHub(Hub, "user"), converters));
            var versionsJson = JArray.Parse(Serializer.SerializeObject(await hub.GetHubVersions(Hub), converters));

            // The hub config is still the seeded default, marked by useDefaultConfig.
            Assert.True((bool)hubJson["hubConfig"]["useDefaultConfig"]);
            // The stored user JSON is written as a nested object, not a quoted string, so its x
            // property reads as a number.
            Assert.Equal(1, (int)hubJson["userConfig"]["config"]["x"]);
            // Triggers serialize as a comma-separated flag list; this user has no roles, and Roles
            // does not appear, unlike the MPAdmin read in the GetHub test.
            Assert.Equal("Config, Upn, Tenant", (string)hubJson["changeTriggers"]);
            // Versions of the seeded hub carry its key and the default marker.
            Assert.Equal(Hub, (string)versionsJson[0]["key"]);
            Assert.True((bool)versionsJson[0]["hubConfig"]["useDefaultConfig"]);
        }

        /// <summary>
        /// Adapts the test principal to IRoleService so HubService sees exactly the roles given to
        /// User.
        /// </summary>
        private class ClaimsRoleService : IRoleService
        {
            private readonly ClaimsPrincipal user;

            public ClaimsRoleService(ClaimsPrincipal user) => this.user = user;

            public bool IsUserInRole(string roleName) => user.IsInMpRole(roleName);

            public HashSet<string> GetRoles() => user.GetUserMpRoles();
        }
    }
}
