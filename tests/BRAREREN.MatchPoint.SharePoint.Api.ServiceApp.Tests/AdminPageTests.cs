/*
 * Drives the service application's Central Administration pages with simulated GET and POST
 * requests, then checks the farm those requests change. The Site fixture starts the admin host in
 * a temporary folder. It then creates a separate farm domain, configured from that folder's
 * web.config, and runs SetUpFarm there to build the first application, its proxy and its WCF host,
 * publishing the edit and create page URLs and a first ping answer as domain data. Tests read
 * those values through the indexer and post forms through Post. They then call Applications or
 * Ping, which run static callbacks inside the farm domain and hand the results back through
 * AppDomain data. Dispose closes the host before it unloads the domain and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using CentralAdmin;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Tests
{
    /// <summary>
    /// Central Administration's EditForm.aspx run by Mono's ASP.NET in an application domain of its own. A second
    /// domain does the farm administrator's part as the host example does (farm feature, first service application
    /// hosted through ApiServiceHostFactory) and reads the farm back; both share the farm through its file. In the
    /// "Farm" collection, since its host may listen on TestFarm's service application base address.
    /// </summary>
    [Collection("Farm")]
    public class AdminPageTests : IClassFixture<AdminPageTests.Site>
    {
        private readonly Site site;

        public AdminPageTests(Site site)
        {
            this.site = site;
        }

        public sealed class Site : IDisposable
        {
            /// <summary>
            /// Handles every request sent to the admin pages; Get and Post both go through it.
            /// </summary>
            public readonly CentralAdministration Admin;
            /// <summary>
            /// All farm-side callbacks run in this domain, so their static state, such as host,
            /// exists only there and not in the test's domain.
            /// </summary>
            public readonly AppDomain Farm;
            private readonly string folder;

            public Site()
            {
                // A fresh GUID-named temporary folder per fixture keeps this run's farm file,
                // database files and configuration apart from other runs; Dispose deletes the
                // folder recursively.
                folder = Path.Combine(Path.GetTempPath(), "matchpoint-admin-" + Guid.NewGuid().ToString("N"));
                // DatabaseFile is passed with its {0} still unfilled, next to the farm file in the
                // same folder.
                Admin = CentralAdministration.Start(folder, new Dictionary<string, string>
                {
                    ["FarmFile"] = Path.Combine(folder, "farm.json"),
                    ["DatabaseFile"] = Path.Combine(folder, "{0}.db")
                });
                // The domain shares the test's base directory, so it loads the same assemblies,
                // but it takes its configuration from the folder's web.config; it is created only
                // after the admin host has been started on that folder.
                Farm = AppDomain.CreateDomain("farm host", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = Path.Combine(folder, "web.config")
                });
                // Runs once, before any test, inside the farm domain; everything it stores with
                // SetData stays in that domain and is read back through GetData.
                Farm.DoCallBack(SetUpFarm);
            }

            public void Dispose()
            {
                // The host is a static of the farm domain, so it has to be closed from inside that
                // domain, and before the domain is unloaded.
                Farm.DoCallBack(CloseHost);
                AppDomain.Unload(Farm);
                Directory.Delete(folder, true);
            }

            /// <summary>
            /// Returns a string that a farm-domain callback stored, for example site["edit"] gives
            /// the properties page URL saved by SetUpFarm; an unknown name gives null.
            /// </summary>
            public string this[string name] => (string)Farm.GetData(name);

            /// <summary>The farm's service applications as "name|database online and filled|proxy in the default
            /// group|licence holder|licence key|administrators|licensed call's answer|database user and
            /// password|sign-in password".</summary>
            public string[] Applications()
            {
                // Each call reruns ReadFarm and builds a new array, so it reflects whatever the
                // admin pages changed before the call.
                Farm.DoCallBack(ReadFarm);
                return (string[])Farm.GetData("applications");
            }

            /// <summary>The first application's ping answer, through its proxy and WCF host.</summary>
            public string Ping()
            {
                // Each call takes a new ping answer, unlike site["ping"], which keeps the answer
                // from setup.
                Farm.DoCallBack(PingThroughHost);
                return (string)Farm.GetData("ping");
            }

            /// <summary>
            /// Static, so there is one per domain: only the farm domain's copy is set (by
            /// SetUpFarm) and closed (by CloseHost).
            /// </summary>
            private static ServiceHostBase host;

            private static void PingThroughHost()
            {
                // The call needs an authenticated caller, because an anonymous one is refused, as
                // AnonymousCaller_IsRefusedBeforeTheAction shows; this sets the admin as a claims
                // principal on the current thread.
                Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "0#.w|contoso\\admin") }, "Windows"));
                // Resolving the client through the default proxy group's context means the answer
                // proves both that the proxy joined that group and that the WCF host responds.
                AppDomain.CurrentDomain.SetData("ping", new ApiServiceClient(SPServiceContext.GetContext(SPServiceApplicationProxyGroup.Default, SPSiteSubscriptionIdentifier.Default)).Ping());
            }

            private static void CloseHost()
            {
                // Closed through OwnThread for the same reason the host was opened through it.
                OwnThread.Run(() => host.Close());
            }

            private static void SetUpFarm()
            {
                // The farm feature is activated first; the ApiService looked up next comes from
                // it, and GetValue would give null without it.
                SPFarm.Local.Features.Add(new SPFeatureDefinition(new Guid("e538ff84-0632-4ab6-8eb4-f30290752983"), "MatchPoint Api Service", typeof(ApiServiceAppFeatureReceiver)));
                var service = SPFarm.Local.Services.GetValue<ApiService>();
                // Unlike TestFarm's application, this one gets explicit database credentials, a
                // licence and a sign-in account, so the edit page has values to show; the test
                // then checks that no password appears in the HTML and that the passwords survive
                // a save.
                var app = ApiServiceApplicationCreator.Create("MatchPoint Api", service, new SPIisWebServiceApplicationPool("MatchPoint"),
                    SPDatabaseParameters.CreateParameters("MatchPointApi", null, "sql-matchpoint", "sql-secret", null, SPDatabaseParameterOptions.None), false,
                    new LicenseInformation { LicenseHolder = "Contoso", LicenseKey = "OLD-KEY" },
                    new AuthenticationConfig { Domain = "contoso", UserName = "svc-matchpoint", Password = "svc-secret" }, new List<string> { "i:0#.w|contoso\\admin" });
                // Order matters: provision the application, bind a proxy to its URI, add the proxy
                // to the default group and save the group; the edit test's third field being True
                // depends on the proxy being named after the application plus " Proxy".
                app.Provision();
                var proxy = new ApiServiceApplicationProxy("MatchPoint Api Proxy", SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>(), app.Uri);
                proxy.Provision();
                SPServiceApplicationProxyGroup.Default.Add(proxy);
                SPServiceApplicationProxyGroup.Default.Update(true);
                OwnThread.Run(() =>
                {
                    host = new ApiServiceHostFactory().CreateServiceHost(string.Empty, new[] { app.Uri });
                    host.Open();
                });
                // This first ping still carries the original licence holder; the edit test checks
                // it before posting and compares it with a later Ping.
                PingThroughHost();
                // Page URLs cross to the test domain as plain strings, because the farm's objects
                // stay in this domain.
                AppDomain.CurrentDomain.SetData("edit", app.PropertiesLink.Url);
                AppDomain.CurrentDomain.SetData("create", service.GetCreateApplicationLink(typeof(ApiServiceApplication)).Url);
            }

            private static void ReadFarm()
            {
                // Proxy names are read once and then matched against each application's name.
                var proxies = SPServiceApplicationProxyGroup.Default.Proxies.Select(p => p.Name).ToList();
                AppDomain.CurrentDomain.SetData("applications", SPFarm.Local.Services.GetValue<ApiService>().Applications.OfType<ApiServiceApplication>().Select(app =>
                {
                    string answer;
                    try
                    {
                        // A licensed call; if it throws, the message becomes the answer field, so
                        // a refusal shows up as text in the row instead of making ReadFarm fail.
                        answer = ((IApiService)app).GetGovernanceSubscription();
                    }
                    catch (Exception ex)
                    {
                        answer = ex.Message;
                    }

                    // The fields follow the order given on Applications, and booleans join as True
                    // or False. Administrator claims themselves contain '|', so a row has more
                    // separators than fields; the tests therefore match rows with StartsWith and
                    // EndsWith instead of splitting them.
                    return string.Join("|", app.Name, app.Database.Status == SPObjectStatus.Online && !app.Database.IsEmpty(), proxies.Contains(app.Name + " Proxy"),
                        app.LicenseInformation.LicenseHolder, app.LicenseInformation.LicenseKey, string.Join(";", app.Administrators), answer,
                        app.Database.Username + ":" + app.Database.Password, app.AuthenticationConfig.Password);
                }).ToArray());
            }
        }

        [Fact]
        public void EditShowsTheSettingsAndStoresChangedAdministratorsAndLicence()
        {
            // The edit page has to show every stored setting, with the user name and database
            // server as field values, while keeping all passwords out of the HTML.
            var page = Get(site["edit"]);
            Assert.Contains("Edit MatchPoint Api Service Application", page);
            Assert.Contains("value=\"MatchPoint Api\"", page);
            Assert.Contains("value=\"MatchPointApi\"", page);
            Assert.Contains("value=\"svc-matchpoint\"", page);
            Assert.Contains("value=\"sql-matchpoint\"", page);
            Assert.DoesNotContain("secret", page);
            Assert.Contains("value=\"Contoso\"", page);
            Assert.Contains("value=\"OLD-KEY\"", page);
            Assert.Contains("i:0#.w|contoso\\admin", page);
            // The answer stored during setup names the original licence holder.
            Assert.Contains("license holder 'Contoso'", site["ping"]);

            // Only the administrators and the licence change; every other field is posted with the
            // value the page rendered, so name, database and accounts must come through unchanged.
            var answer = Post(site["edit"], page, new Dictionary<string, string>
            {
                ["AdminPeoplePicker"] = "contoso\\alice; contoso\\bob",
                ["LicenseHolderTextBox"] = "Fabrikam",
                ["LicenseKeyTextBox"] = "NEW-KEY"
            });

            // commitPopup in the response means the save succeeded; a validation failure returns
            // the form with its message instead, as ANameInUseIsRefusedByTheValidator shows.
            Assert.Contains("commitPopup", answer);
            // The two picker entries replace the old administrator and come back as i:0#.w|
            // claims, and the licensed call is still refused because the new key is not a valid
            // licence.
            Assert.StartsWith("MatchPoint Api|True|True|Fabrikam|NEW-KEY|i:0#.w|contoso\\alice;i:0#.w|contoso\\bob|You don't have a valid MatchPoint License",
                site.Applications().Single(a => a.StartsWith("MatchPoint Api|")));
            // The database and sign-in passwords, never shown on the page, have to survive the
            // save unchanged.
            Assert.EndsWith("|sql-matchpoint:sql-secret|svc-secret", site.Applications().Single(a => a.StartsWith("MatchPoint Api|")));
            // A new ping through the host now names the changed licence holder.
            Assert.Contains("license holder 'Fabrikam'", site.Ping());
        }

        [Fact]
        public void CreateProvisionsASecondApplicationWithDatabaseAndProxy()
        {
            var page = Get(site["create"]);
            Assert.Contains("Create new MatchPoint Api Service Application", page);

            // No licence key is posted, so the new row has an empty key field, which shows up as
            // '||' after the holder.
            var answer = Post(site["create"], page, new Dictionary<string, string>
            {
                ["ServiceAppNameTextBox"] = "MatchPoint Api 2",
                ["DatabaseName"] = "MatchPointApi2",
                ["AdminPeoplePicker"] = "contoso\\carol",
                ["LicenseHolderTextBox"] = "Fabrikam"
            });

            Assert.Contains("commitPopup", answer);
            // True|True means the new database is online and filled and that a proxy named after
            // the application joined the default group.
            Assert.StartsWith("MatchPoint Api 2|True|True|Fabrikam||i:0#.w|contoso\\carol|You don't have a valid MatchPoint License",
                site.Applications().Single(a => a.StartsWith("MatchPoint Api 2|")));
        }

        [Fact]
        public void ANameInUseIsRefusedByTheValidator()
        {
            var page = Get(site["create"]);

            // The name differs from the existing application's name only in letter case, so the
            // check has to ignore case to catch it.
            var answer = Post(site["create"], page, new Dictionary<string, string>
            {
                ["ServiceAppNameTextBox"] = "matchpoint api",
                ["DatabaseName"] = "MatchPointApi3"
            });

            Assert.Contains("Another Config Service Application with the same name already exists.", answer);
            // A refused name must not leave a half-created application behind.
            Assert.DoesNotContain(site.Applications(), a => a.StartsWith("matchpoint api|"));
        }

        private string Get(string url)
        {
            var response = site.Admin.Process("GET", url, null, null);
            // Any status other than 200 fails the test instead of returning an error page.
            Assert.Equal(200, response.Status);
            return response.Text;
        }

        /// <summary>Posts the page's form as a browser does (enabled fields, checked boxes, the OK button), with some
        /// fields, named by their control's ID, changed.</summary>
        private string Post(string url, string page, Dictionary<string, string> values)
        {
            var fields = new List<string>();
            // Only <input> tags are collected; for each one the attribute text is taken.
            foreach (Match input in Regex.Matches(page, "<input ([^>]*)>"))
            {
                // Attributes are read as name="value" pairs and HTML-decoded, so the posted text
                // matches what a browser sends; a repeated attribute name makes ToDictionary
                // throw.
                var a = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                // Skipped the way a browser skips them: disabled inputs and unchecked checkboxes
                // are not sent, and every remaining input must carry type and name or the indexer
                // throws.
                if (a.ContainsKey("disabled") || a["type"] == "checkbox" && !a.ContainsKey("checked"))
                    continue;
                // Overrides are keyed by the last '$'-separated part of the field name, which is
                // the control ID; for example, a name ending in "$LicenseKeyTextBox" takes
                // values["LicenseKeyTextBox"]. Otherwise the rendered value is kept, and a checked
                // box without a value sends "on".
                if (!values.TryGetValue(a["name"].Split('$').Last(), out var value) && !a.TryGetValue("value", out value))
                    value = a["type"] == "checkbox" ? "on" : string.Empty;
                // Name and value are percent-encoded, then joined with '&' below into an
                // application/x-www-form-urlencoded body.
                fields.Add(Uri.EscapeDataString(a["name"]) + "=" + Uri.EscapeDataString(value));
            }

            // Returns the body whatever the status, so a test can look for either the commit
            // script or a validator message.
            return site.Admin.Process("POST", url, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(string.Join("&", fields))).Text;
        }
    }
}
