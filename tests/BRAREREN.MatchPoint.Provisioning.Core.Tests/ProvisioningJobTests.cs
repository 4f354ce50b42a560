/*
 * Runs a provisioning job from start to finish against the in-memory SharePoint. The constructor
 * seeds a template site whose library holds project.xml and an empty target site, and it registers
 * tenant "farm" in a fresh SQLite config store. Jobs are queued with ProvisioningJobManager, run
 * through ProvisionFromDbJob with the web template strategy, and read back with
 * GetProvisioningStateAction. A failed run must leave an Error state together with its message.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using BRAREREN.MatchPoint.Provisioning.Core.ApiActions;
using BRAREREN.MatchPoint.Tests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using OfficeDevPnP.Core.Framework.Provisioning.Model;
using OfficeDevPnP.Core.Framework.Provisioning.Providers;
using OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml;
using Xunit;

namespace BRAREREN.MatchPoint.Provisioning.Core.Tests
{
    /// <summary>A provisioning job as the service application queues it and the timer job runs it.</summary>
    public class ProvisioningJobTests
    {
        private const string TemplateWeb = "http://sp/sites/templates";
        private const string Target = "http://sp/sites/project";
        private readonly string connectionString = TestDatabase.Create();

        private class ContextFactory : IClientContextFactory
        {
            /// <summary>
            /// The context carries no cookie, token or credentials; the in-memory SharePoint is
            /// opened by URL alone.
            /// </summary>
            public ClientContext Create(string webUrl, bool addFormsBasedAuthHeaders = false) => new ClientContext(webUrl);
            public string GetCookieHeader(string webUrl) => null;
            public string GetAccessToken(string resource, string scope = null) => null;
            public NetworkCredential GetCredentials() => null;
        }

        private class StrategyFactory : IProvisioningStrategyFactory
        {
            /// <summary>
            /// The template name is ignored; every job gets a web template strategy over the plain
            /// context factory.
            /// </summary>
            public override IProvisioningStrategy GetProvisioningStrategy(string templateName) => new WebProvisioningTemplateStrategy(new ContextFactory());
        }

        /// <summary>Reads the template as the XML provider does, with WorkspaceTypeKey declared with a default value.</summary>
        private class DefaultsProvider : TemplateProviderBase
        {
            /// <summary>
            /// The XML provider reads templates from the "Templates" library of the template web.
            /// </summary>
            private readonly XMLSharePointTemplateProvider xml = new XMLSharePointTemplateProvider(null, TemplateWeb, "Templates");
            /// <summary>
            /// Reusing the XML provider's connector lets files referenced by the template resolve
            /// from the same library.
            /// </summary>
            public DefaultsProvider() { Connector = xml.Connector; }
            public override ProvisioningTemplate GetTemplate(string identifier)
            {
                var template = xml.GetTemplate(identifier);
                // The default is added after loading, so with no override the title token gives
                // "Default site"; a passed parameter must turn this into "Team site".
                template.Parameters.Add("WorkspaceTypeKey", "Default");
                return template;
            }
        }

        public ProvisioningJobTests()
        {
            // The title uses the WorkspaceTypeKey parameter, and the Tasks list (template 100, a
            // generic list) brings an Owner text field. Both results are checked after
            // provisioning.
            var template = "<Provisioning><Templates><ProvisioningTemplate ID='project'>" +
                "<WebSettings Title='{parameter:WorkspaceTypeKey} site' />" +
                "<Lists><ListInstance Title='Tasks' TemplateType='100'><Fields><Field Type='Text' Name='Owner' DisplayName='Owner' /></Fields></ListInstance></Lists>" +
                "</ProvisioningTemplate></Templates></Provisioning>";
            InMemorySharePoint.Reset();
            // The seed has two sites: the template site, whose library (template 101) holds
            // project.xml, and the target site "Project" with no lists.
            InMemorySharePoint.SeedJson(JsonConvert.SerializeObject(new
            {
                sites = new object[]
                {
                    new { url = TemplateWeb, title = "Templates", lists = new[] { new { title = "Templates", template = 101, items = new[] { new { name = "project.xml", content = template } } } } },
                    new { url = Target, title = "Project" }
                }
            }));
            using (var db = new ConfigStoreDbContext(new DbContextOptionsBuilder<ConfigStoreDbContext>().UseSqlite(connectionString).Options))
                new ManagementService(new ManagementSettings { TenantRegistrationEnabled = true }, new InitializeParameters(), db, "farm", "admin").EnsureTenant().Wait();
        }

        /// <summary>
        /// Each call opens a new context, so state is read from the database and not from a cached
        /// entity.
        /// </summary>
        private TenantScopedProvisioningDb Db() => new TenantScopedProvisioningDb(new ProvisioningDbContext(connectionString), "farm");

        private ProvisioningJob State() =>
            new GetProvisioningStateAction(NullLogger.Instance, new Lazy<TenantScopedProvisioningDb>(Db), Target).Execute();

        [Fact]
        public void QueuedJob_IsAppliedToTheTargetWeb_AndItsStateReadsSuccessful()
        {
            // With WorkspaceTypeKey "Team", the title "{parameter:WorkspaceTypeKey} site" becomes
            // "Team site".
            var job = ProvisioningJobManager.CreateProvisioningJobDbEntry(Db(), "alice", Target, TemplateWeb, "Templates", "project.xml",
                new ProvisioningParameters { WorkspaceTypeKey = "Team" });
            // Before it runs, the queued job reads as Initialized.
            Assert.Equal(ProvisioningJobStatus.Initialized, State().Status);

            ProvisioningJobManager.ProvisionFromDbJob(Db(), job.Id, new ContextFactory(), new StrategyFactory());

            var state = State();
            Assert.Equal(ProvisioningJobStatus.Successful, state.Status);
            Assert.NotNull(state.FinishedDate);
            // A separate context checks what the job wrote to the target web: the title and the
            // Owner field on Tasks.
            using (var ctx = new ClientContext(Target))
            {
                var list = ctx.Web.Lists.GetByTitle("Tasks");
                var field = list.Fields.GetByInternalNameOrTitle("Owner");
                ctx.Load(ctx.Web);
                ctx.Load(field);
                ctx.ExecuteQuery();
                Assert.Equal("Team site", ctx.Web.Title);
                Assert.Equal("Owner", field.InternalName);
            }
        }

        [Fact]
        public void Parameters_OverrideTheDefaultsTheTemplateDeclares()
        {
            var strategy = new WebProvisioningTemplateStrategy(new ContextFactory());
            strategy.LoadTemplate(new DefaultsProvider(), "project.xml");

            // AddParameters runs after LoadTemplate, so "Team" replaces the "Default" that
            // DefaultsProvider declared.
            strategy.AddParameters(new ProvisioningParameters { WorkspaceTypeKey = "Team" });
            strategy.ApplyTemplate(Target);

            using (var ctx = new ClientContext(Target))
            {
                ctx.Load(ctx.Web);
                ctx.ExecuteQuery();
                Assert.Equal("Team site", ctx.Web.Title);
            }
        }

        [Fact]
        public void JobWithAMissingTemplate_IsStoredAsErrorWithItsMessage()
        {
            var job = ProvisioningJobManager.CreateProvisioningJobDbEntry(Db(), "alice", Target, TemplateWeb, "Templates", "missing.xml");

            // The error still escapes to the caller, but the status and message are stored before
            // it does.
            Assert.ThrowsAny<Exception>(() => ProvisioningJobManager.ProvisionFromDbJob(Db(), job.Id, new ContextFactory(), new StrategyFactory()));

            var state = State();
            Assert.Equal(ProvisioningJobStatus.Error, state.Status);
            Assert.Contains("Cannot load Provisioning template", state.ProvisioningInformation);
            // An id that no job has is refused with KeyNotFoundException.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() =>
                ProvisioningJobManager.ProvisionFromDbJob(Db(), job.Id + 1, new ContextFactory(), new StrategyFactory()));
        }
    }
}
