/*
 * Tests how the plan store handles files across restarts. It covers delayed saving with a .bak
 * copy and a mirror in the config folder, and a one-time legacy import. It also covers falling
 * back to .bak on a damaged file, never overwriting a file of another version, retrying a
 * malformed legacy file, and seeding a new profile's folder from the config copy.
 */
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using Xunit;

namespace BetterQueue.Tests
{
    public class StoreTests
    {
        const string Plans = "BetterQueue.plans.json", Legacy = "CommandQueue.saves.json";
        /// <summary>
        /// Each profile gets its own folder under the redirected data home; after a second profile
        /// there are two.
        /// </summary>
        static string[] Dirs() => Directory.GetDirectories(Path.Combine(Session.Game, "local", "Belnelin", "BetterQueue"));
        /// <summary>
        /// Uses the first folder, which the tests rely on only while one exists.
        /// </summary>
        static string Local() => Path.Combine(Dirs()[0], Plans);
        static string Text(string f) => File.ReadAllText(f);
        static void Put(string f, string s) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, s); }
        /// <summary>
        /// Single throws if the item is absent or listed more than once.
        /// </summary>
        static PlanEntry Entry(BetterQueuePlugin p, string body, string item) => p.Store.Get(body).entries.Single(e => e.item == item);

        [Fact]
        public void EditIsSavedAfterADelayAndReadBackAtTheNextStart()
        {
            var p = Session.Start();
            // The one profile folder is named by 24 hex digits.
            Assert.Matches("^[0-9A-Fa-f]{24}$", Path.GetFileName(Dirs().Single()));
            p.Add(ItemBrowser.Find("Medkit"), 3);
            Loop.RunFor(0.2f);
            // At 0.2 seconds the edit is not on disk yet, but by 0.5 seconds it is, so the save
            // delay falls between the two.
            Assert.DoesNotContain("Medkit", Text(Local()));
            Loop.RunFor(0.3f);
            Assert.Contains("Medkit", Text(Local()));
            Assert.True(File.Exists(Local() + ".bak"));
            // The copy in the config folder matches the local file exactly.
            Assert.Equal(Text(Local()), Text(Session.Config(Plans)));
            p = Session.Start(fresh: false);
            Assert.Equal(3, p.Selected.entries.Single(e => e.item == "Medkit").quantity);
        }

        [Fact]
        public void LegacyPlansAreImportedOnceForSurvivorsWithoutAPlan()
        {
            // Commando already has a plan in the new file. Huntress has Missile 1500, equipment
            // Fruit, Syringe at 0, an unknown Gone at 2 and repeat tier Tier2Def.
            string old = "{\"survivorPlans\":[{\"survivor\":\"CommandoBody\",\"entries\":[{\"pickup\":\"ItemIndex.Medkit\",\"count\":1}]}," +
                "{\"survivor\":\"HuntressBody\",\"entries\":[{\"pickup\":\"ItemIndex.Missile\",\"count\":1500},{\"pickup\":\"EquipmentIndex.Fruit\",\"count\":1}," +
                "{\"pickup\":\"ItemIndex.Syringe\",\"count\":0},{\"pickup\":\"ItemIndex.Gone\",\"count\":2}],\"repeatTiers\":[\"Tier2Def\"]}]}";
            var p = Session.Start(g =>
            {
                Put(Session.Config(Legacy), old);
                Put(Session.Config(Plans), "{\"version\":1,\"survivors\":[{\"body\":\"CommandoBody\",\"entries\":[{\"item\":\"Syringe\",\"tier\":\"Tier1\"}]}]}");
            });
            // The existing Commando plan is kept over the legacy one.
            Assert.Equal("Syringe", p.Store.Get("CommandoBody").entries.Single().item);
            var h = p.Store.Get("HuntressBody");
            // 1500 is capped to 999, Fruit and the zero-count Syringe are dropped, and the unknown
            // Gone stays with tier Missing.
            Assert.Equal(new[] { "Missile:Tier2:999", "Gone:Missing:2" }, h.entries.Select(e => e.item + ":" + e.tier + ":" + e.quantity));
            Assert.Equal(new[] { "Tier2" }, h.repeat);
            Assert.Contains("\"legacyImported\": true", Text(Local()));
            // The import leaves the legacy file untouched.
            Assert.Equal(old, Text(Session.Config(Legacy)));
        }

        [Fact]
        public void DamagedFileFallsBackToBakAndIsKeptAtTheNextSave()
        {
            Session.Start();
            string bak = "{\"version\":1,\"legacyImported\":true,\"survivors\":[{\"body\":\"CommandoBody\",\"entries\":[{\"item\":\"Feather\",\"tier\":\"Tier2\",\"quantity\":4}]}]}";
            // Reuses the folder, replacing the main file with broken text and the backup with a
            // valid plan before boot.
            var p = Session.Start(g => { File.WriteAllText(Local(), "{ broken"); File.WriteAllText(Local() + ".bak", bak); }, fresh: false);
            Assert.Equal(4, Entry(p, "CommandoBody", "Feather").quantity);
            p.Add(ItemBrowser.Find("Hoof"), 1);
            Loop.RunFor(0.5f);
            // At the next save the damaged text goes to a .invalid-* file and the backup to a
            // .recovery-* file.
            Assert.Equal("{ broken", Text(Directory.GetFiles(Dirs()[0], Plans + ".invalid-*").Single()));
            Assert.Equal(bak, Text(Directory.GetFiles(Dirs()[0], Plans + ".recovery-*").Single()));
            Assert.Contains("Feather", Text(Local()));
            Assert.Contains("Hoof", Text(Local()));
        }

        [Fact]
        public void OtherVersionIsNeverOverwrittenAndShowsSaveError()
        {
            Session.Start();
            const string v2 = "{\"version\":2,\"survivors\":[]}";
            // Writes a version 2 file that the store must not replace.
            var p = Session.Start(g => File.WriteAllText(Local(), v2), fresh: false);
            p.Add(ItemBrowser.Find("Medkit"), 1);
            Loop.RunFor(0.5f);
            Session.Click("Queue");
            Assert.NotNull(p.Store.Error);
            // After opening Queue, an active label reads Save error.
            Assert.Contains(Loop.Components.OfType<TMP_Text>(), t => t && t.gameObject.activeInHierarchy && t.text == "Save error");
            Assert.Equal(v2, Text(Local()));
        }

        [Fact]
        public void MalformedLegacyFileIsNotMarkedImportedAndIsRetried()
        {
            // A malformed legacy file leaves the import flag false and sets an error.
            var p = Session.Start(g => Put(Session.Config(Legacy), "{ not json"));
            Assert.False(p.Store.Document.legacyImported);
            Assert.NotNull(p.Store.Error);
            File.WriteAllText(Session.Config(Legacy), "{\"survivorPlans\":[{\"survivor\":\"EngiBody\",\"entries\":[{\"pickup\":\"ItemIndex.Hoof\",\"count\":2}]}]}");
            // The corrected file is still not imported after 5 seconds but is after 10, so the
            // retry comes between those marks.
            Loop.RunFor(5f);
            Assert.False(p.Store.Document.legacyImported);
            Loop.RunFor(5f);
            Assert.True(p.Store.Document.legacyImported);
            Assert.Equal(2, Entry(p, "EngiBody", "Hoof").quantity);
        }

        [Fact]
        public void AnotherProfileGetsItsOwnFolderSeededFromTheConfigCopy()
        {
            var p = Session.Start();
            p.Add(ItemBrowser.Find("Medkit"), 2);
            Loop.RunFor(0.5f);
            string first = Local();
            // Starts a second profile in the same game folder.
            p = Session.Start(profile: "Other", fresh: false);
            Assert.Equal(2, Dirs().Length);
            string other = Path.Combine(Dirs().Single(d => d != Path.GetDirectoryName(first)), Plans);
            // The new profile's file equals the config copy, so the Medkit quantity of 2 carries
            // over.
            Assert.Equal(Text(Session.Config(Plans)), Text(other));
            Assert.Equal(2, p.Selected.entries.Single(e => e.item == "Medkit").quantity);
        }
    }
}
