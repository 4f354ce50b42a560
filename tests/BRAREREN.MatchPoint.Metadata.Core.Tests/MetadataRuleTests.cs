/*
 * Pins down the rules that the metadata jobs rest on, using the same in-memory site and helpers as
 * the job tests. These rules cover the migration of old stored configs in ToDefinition, the write
 * modes and their effect on folders below a broken-inheritance target, and multi-value merging
 * that preserves user entries. They also cover writing zero and false, limits on which lists may
 * be written, and the errors for unknown config keys and unassigned URLs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Metadata.Core.Api;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Xunit;

namespace BRAREREN.MatchPoint.Metadata.Core.Tests
{
    /// <summary>The rules the metadata jobs rest on.</summary>
    public class MetadataRuleTests : MetadataTestBase
    {
        [Fact]
        public void StoredConfig_MovesOldRootFieldsIntoAnEmptySource_AndLeavesThemOtherwise()
        {
            // Root Fields move into Source only when Source has none. When Source already holds
            // fields, both sets stay where they are.
            var moved = new MetadataConfig { Value = "{Key:'a', Source:{SourceType:'Config'}, Fields:[{FieldName:'Dept'}]}" }.ToDefinition();
            var kept = new MetadataConfig { Value = "{Key:'b', Source:{Fields:[{FieldName:'Region'}]}, Fields:[{FieldName:'Dept'}]}" }.ToDefinition();

            Assert.Equal((SourceType.Config, "Dept", 0), (moved.Source.SourceType, moved.Source.Fields.Single().FieldName, moved.Fields.Length));
            Assert.Equal(("Region", "Dept"), (kept.Source.Fields.Single().FieldName, kept.Fields.Single().FieldName));
            // A config with no stored Value yields a null definition.
            Assert.Null(new MetadataConfig().ToDefinition());
        }

        [Fact]
        public async Task Run_OverwritesAlways_FillsOnlyIfEmpty_AndStopsAtBrokenInheritance()
        {
            // Dept overwrites by default, Region is written only if empty, and the F1 folder
            // target sets BreakInheritance on Dept.
            await AddConfig("{Key:'c', Source:{SourceType:'Config', Fields:[{FieldName:'Dept', FieldValue:{Value:'HR'}}, " +
                "{FieldName:'Region', FieldValue:{Value:'South'}, WriteFieldMode:'OnlyIfEmpty'}]}, " +
                "Targets:[{Url:'Docs', Targets:[{Url:'F1', Fields:[{FieldName:'Dept', WriteFieldMode:'BreakInheritance'}]}]}]}");
            InMemorySharePoint.AddField(Site, "Docs", TextField("Dept"));
            // Dept gets an existing value so the overwrite is visible.
            SetValue("Docs/a.txt", "Dept", "Old");

            await Assign("c");

            // Dept is overwritten to HR, while Region keeps the North already on a.txt, since
            // OnlyIfEmpty skips filled fields.
            Assert.Equal(new object[] { "HR", "North" }, new[] { "Dept", "Region" }.Select(f => Value("Docs/a.txt", f)));
            // F1 and the b.txt inside it get no Dept, because the broken inheritance stops it.
            // Region, which is still inherited, reaches both as South.
            Assert.Equal(new object[] { null, "South" }, new[] { "Dept", "Region" }.Select(f => Value("Docs/F1", f)));
            Assert.Equal(new object[] { null, "South" }, new[] { "Dept", "Region" }.Select(f => Value("Docs/F1/b.txt", f)));
        }

        [Fact]
        public async Task MultiValues_KeepEntriesUsersAdded_AndReplaceOnlyThoseTheJobWrote()
        {
            // The doubled braces escape string.Format, and {0} is the one Tags value the job
            // writes.
            const string config = "{{Key:'t', Source:{{SourceType:'Config', Fields:[{{FieldName:'Tags', " +
                "FieldValue:{{FieldType:'MultiChoice', Value:['{0}']}}}}]}}, Targets:[{{Url:'Docs'}}]}}";
            InMemorySharePoint.AddField(Site, "Docs", "<Field Type='MultiChoice' Name='Tags' StaticName='Tags' DisplayName='Tags'/>");
            // X stands for an entry the user set before any job ran.
            SetValue("Docs/a.txt", "Tags", new[] { "X" });
            await AddConfig(string.Format(config, "A"));
            await Assign("t");
            Assert.Equal(new[] { "X", "A" }, (string[])Value("Docs/a.txt", "Tags"));

            await new MetadataConfigService(Db, Sp).UpdateConfig("t", JsonConvert.DeserializeObject<MetadataDefinition>(string.Format(config, "B")));
            await RunNow(Site, false, JobMode.Full);

            // The job replaces its own earlier A with B and leaves the user's X alone: X,A becomes
            // X,B.
            Assert.Equal(new[] { "X", "B" }, (string[])Value("Docs/a.txt", "Tags"));
        }

        [Fact]
        public async Task MultiValues_KeepTheRecordOfAFieldLeftUnchanged_WhenAnotherFieldIsWritten()
        {
            // The second run changes only Tags (A to B), and the third changes only Cats (C to D).
            const string config = "{{Key:'t', Source:{{SourceType:'Config', Fields:[" +
                "{{FieldName:'Tags', FieldValue:{{FieldType:'MultiChoice', Value:['{0}']}}}}, " +
                "{{FieldName:'Cats', FieldValue:{{FieldType:'MultiChoice', Value:['{1}']}}}}]}}, Targets:[{{Url:'Docs'}}]}}";
            InMemorySharePoint.AddField(Site, "Docs", "<Field Type='MultiChoice' Name='Tags' StaticName='Tags' DisplayName='Tags'/>");
            InMemorySharePoint.AddField(Site, "Docs", "<Field Type='MultiChoice' Name='Cats' StaticName='Cats' DisplayName='Cats'/>");
            await AddConfig(string.Format(config, "A", "C"));
            await Assign("t");
            var service = new MetadataConfigService(Db, Sp);

            await service.UpdateConfig("t", JsonConvert.DeserializeObject<MetadataDefinition>(string.Format(config, "B", "C")));
            await RunNow(Site, false, JobMode.Full);
            await service.UpdateConfig("t", JsonConvert.DeserializeObject<MetadataDefinition>(string.Format(config, "B", "D")));
            await RunNow(Site, false, JobMode.Full);

            Assert.Equal(new[] { "B" }, (string[])Value("Docs/a.txt", "Tags"));
            // Cats shows D alone, so the job's record of writing C had to survive the run that
            // changed only Tags.
            Assert.Equal(new[] { "D" }, (string[])Value("Docs/a.txt", "Cats"));
        }

        [Fact]
        public async Task Run_WritesZeroAndFalseIntoEmptyFields()
        {
            InMemorySharePoint.AddField(Site, "Docs", "<Field Type='Number' Name='Count' StaticName='Count' DisplayName='Count'/>");
            InMemorySharePoint.AddField(Site, "Docs", "<Field Type='Boolean' Name='Done' StaticName='Done' DisplayName='Done'/>");
            // Both fields start empty, so writing 0 and false has to count as a real write.
            SetValue("Docs/a.txt", "Count", null);
            SetValue("Docs/a.txt", "Done", null);
            await AddConfig("{Key:'n', Source:{SourceType:'Config', Fields:[{FieldName:'Count', FieldValue:{FieldType:'Number', Value:0}}, " +
                "{FieldName:'Done', FieldValue:{FieldType:'Boolean', Value:false}}]}, Targets:[{Url:'Docs'}]}");

            await Assign("n");

            // Number values come back as double, hence 0d.
            Assert.Equal(new object[] { 0d, false }, new[] { "Count", "Done" }.Select(f => Value("Docs/a.txt", f)));
        }

        [Fact]
        public async Task Run_WritesOnlyTargetedLists_AndRefusesAJobOnAnotherList()
        {
            await AddConfig(Config);
            await Assign("hr");

            // Tasks is not among the config's targets.
            var result = await RunNow(Site + "/Lists/Tasks", false, JobMode.Full);

            Assert.Null(Value("Lists/Tasks/1_.000", "Dept"));
            Assert.True(result.HasException);
            // The refusal comes back as a job result carrying the lower-cased URL, and nothing is
            // written to Tasks.
            Assert.Equal($"Exiting as '{Site}/lists/tasks' is not an allowed target.", result.Message);
        }

        [Fact]
        public async Task UrlAssignment_WithoutTargets_WritesEveryListButSystemLists()
        {
            const string team = "http://contoso.local/sites/Team";
            AddSite(team);
            InMemorySharePoint.AddList(team, "Style Library", 101);
            InMemorySharePoint.AddItem(team, "Style Library", null, "s.css");
            InMemorySharePoint.AddList(team, "Notes");
            InMemorySharePoint.AddItem(team, "Notes", null);
            // This config has no Targets, so every list of the site is a candidate.
            await AddConfig("{Key:'team', Source:{SourceType:'Config', Fields:[{FieldName:'Dept', FieldValue:{Value:'Team'}}]}}");

            // Assigning through a file URL registers the site itself, with its URL lower-cased.
            var result = await Assign("team", team + "/Docs/a.txt");

            Assert.Equal(team.ToLowerInvariant(), result.Url);
            Assert.Equal("Team", Value("Docs/F1/b.txt", "Dept", team));
            Assert.Equal("Team", Value("Lists/Notes/1_.000", "Dept", team));
            // Docs and Notes are written, but Style Library is skipped.
            Assert.Null(Value("Style Library/s.css", "Dept", team));
        }

        [Fact]
        public async Task UrlAssignment_WithAnUnknownKey_FailsAndLeavesNoAssignment()
        {
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => Assign("missing"));

            // The failure leaves no site registered, and updating a missing key throws as well.
            Assert.Equal($"Cannot register URL '{Site}' for config with key 'missing' as config does not exist.", ex.Message);
            Assert.Empty(await MetadataApiActions.GetApiSites(Db));
            await Assert.ThrowsAnyAsync<Exception>(() => new MetadataConfigService(Db, Sp).UpdateConfig("missing", new MetadataDefinition { Key = "x" }));
        }

        [Fact]
        public async Task RunNow_OnAUrlThatIsNotAssigned_Fails()
        {
            const string other = "http://contoso.local/sites/other";
            AddSite(other);
            await AddConfig(Config);
            await Activator.AddUrlAssignment(Site, "hr");

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => RunNow(other + "/Docs", false, JobMode.Full));

            // The message keeps the URL's original casing, and no job is recorded.
            Assert.Equal($"No container registered for URL '{other}/Docs'", ex.Message);
            Assert.Empty(await MetadataApiActions.GetApiJobs(Db, Sp, null));
        }
    }
}
