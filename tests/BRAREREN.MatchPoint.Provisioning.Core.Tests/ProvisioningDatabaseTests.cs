/*
 * Checks that the EF Core config store and the EF6 provisioning and metadata contexts share one
 * SQLite file. A tenant registered through ManagementService must be visible to
 * TenantScopedProvisioningDb. Provisioning jobs must queue only once per URL while a job is still
 * active. The maintenance runner must choose resources by expiry, tenant validity, error state and
 * assignment deletion. Each test instance gets its own database file.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Tests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BRAREREN.MatchPoint.Provisioning.Core.Tests
{
    /// <summary>The shared database: the config store (EF Core) and the EF6 contexts on one SQLite file.</summary>
    public class ProvisioningDatabaseTests
    {
        private const string Url = "http://sp/sites/project";
        private const string TemplateWeb = "http://sp/sites/templates";
        private readonly string connectionString = TestDatabase.Create();

        private async Task RegisterTenant(string tenantId)
        {
            using (var db = new ConfigStoreDbContext(new DbContextOptionsBuilder<ConfigStoreDbContext>().UseSqlite(connectionString).Options))
                await new ManagementService(new ManagementSettings { TenantRegistrationEnabled = true }, new InitializeParameters(),
                    db, tenantId, "admin@contoso.com").EnsureTenant();
        }

        private TenantScopedProvisioningDb ProvisioningDb(string tenantId) =>
            new TenantScopedProvisioningDb(new ProvisioningDbContext(connectionString), tenantId);

        [Fact]
        public async Task TenantRegisteredInTheConfigStore_IsFoundByTheProvisioningDb()
        {
            await RegisterTenant("farm-1");

            var tenant = ProvisioningDb("farm-1").Tenant;

            Assert.Equal("admin@contoso.com", tenant.SubscriptionManager);
            // A newly registered tenant is valid for about 90 days, so ValidUntil falls between 89
            // and 90 days from now.
            Assert.InRange(tenant.ValidUntil, DateTime.UtcNow.AddDays(89), DateTime.UtcNow.AddDays(90));
            // A tenant id that was never registered is refused when the scoped database is
            // constructed.
            Assert.Throws<InvalidTenantException>(() => ProvisioningDb("farm-2"));
        }

        [Fact]
        public async Task ProvisioningJob_IsQueuedOncePerUrlUntilItEnds_AndTheLatestIsFound()
        {
            await RegisterTenant("farm-1");
            var db = ProvisioningDb("farm-1");

            var first = ProvisioningJobManager.CreateProvisioningJobDbEntry(db, "user", Url, TemplateWeb, "Templates", "first");
            // While the first job for the URL is still active, a second request returns null
            // instead of queuing.
            Assert.Null(ProvisioningJobManager.CreateProvisioningJobDbEntry(db, "user", Url, TemplateWeb, "Templates", "second"));
            // Marking the first job as Error and saving ends it, so the next request for the same
            // URL creates a new entry.
            first.Status = ProvisioningJobStatus.Error;
            db.SaveChanges();
            var second = ProvisioningJobManager.CreateProvisioningJobDbEntry(db, "user", Url, TemplateWeb, "Templates", "second");

            // A fresh context must return the newest entry, "second", and nothing for a URL that
            // has no job.
            var latest = ProvisioningJobManager.GetProvisioningJob(ProvisioningDb("farm-1"), Url);
            Assert.Equal((second.Id, "second"), (latest.Id, latest.TemplateName));
            Assert.Null(ProvisioningJobManager.GetProvisioningJob(ProvisioningDb("farm-1"), Url + "/other"));
        }

        [Fact]
        public async Task Maintenance_SelectsResourcesOfValidTenantsExpiringWithinTheOffset()
        {
            await RegisterTenant("farm-1");
            await RegisterTenant("farm-expired");
            using (var ctx = new MetadataDbContext(connectionString))
            {
                var valid = ctx.Tenants.Single(t => t.TenantId == "farm-1");
                var expired = ctx.Tenants.Single(t => t.TenantId == "farm-expired");
                // Moving ValidUntil to yesterday makes this tenant expired while its resources
                // still exist.
                expired.ValidUntil = DateTime.UtcNow.AddDays(-1);
                // Each resource gets its own assignment and config, with the URL as the config
                // key, so the resources differ only in the parameters given here.
                void Add(Tenant tenant, string url, int expiresInDays, bool errorThreshold = false, bool deleted = false) =>
                    ctx.Resources.Add(new Resource
                    {
                        Tenant = tenant, ResourceUrl = url, ResourceId = Guid.NewGuid().ToString(), WebHookSubscriptionId = "sub",
                        WebHookExpirationDate = DateTime.UtcNow.AddDays(expiresInDays), HasReachedMaintenanceErrorThreshold = errorThreshold,
                        UrlAssignment = new UrlAssignment
                        {
                            Tenant = tenant, ContainerUrl = url, IsDeleted = deleted,
                            Config = new MetadataConfig { Tenant = tenant, Key = url, Value = "{}" }
                        }
                    });
                // Of these six, only "soon" (3 days) and "past" (already expired) qualify. "later"
                // (12 days) falls outside the offset, "failing" has reached the error threshold,
                // "unassigned" has a deleted assignment, and "expired-tenant" belongs to an
                // expired tenant.
                Add(valid, "soon", 3);
                Add(valid, "past", -2);
                Add(valid, "later", 12);
                Add(valid, "failing", 3, errorThreshold: true);
                Add(valid, "unassigned", 3, deleted: true);
                Add(expired, "expired-tenant", 3);
                ctx.SaveChanges();
            }

            using (var ctx = new MetadataDbContext(connectionString))
            {
                // A new context makes the selection read what was saved above.
                var selected = new MetadataMaintenanceJobRunner(NullLogger.Instance, ctx, null).GetExpiringResourcesByTenant();

                var tenant = Assert.Single(selected);
                Assert.Equal("farm-1", tenant.Key.TenantId);
                // The URLs are sorted before comparing, so the test does not depend on the order
                // of rows in the group.
                Assert.Equal(new[] { "past", "soon" }, tenant.Value.Select(r => r.ResourceUrl).OrderBy(u => u));
            }
        }
    }
}
