/*
 * Issue 8: the report file, logout, switching the plug-in off and destroying it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace TomeOfArms.Tests
{
    /// <summary>
    /// Each test runs on its own temporary folder and freshly reset static state from HostTest, so
    /// files and caches left by one test never reach another.
    /// </summary>
    public class LifecycleTests : HostTest
    {
        /// <summary>
        /// The three record files the timed save writes. RecordsChangedNotYetSaved deletes them, so
        /// finding them again proves that a later logout or shutdown saved them.
        /// </summary>
        private static readonly string[] Records = { "damage-log.txt", "swing-times.txt", "weapons-used.txt" };

        // The bestiary, catalog and wardrobe caches, the tried skills and the tried levels.
        private static readonly (Type, string)[] Caches =
        {
            (typeof(Bestiary), "_all"), (typeof(WeaponCatalog), "_craftable"), (typeof(Wardrobe), "_craftable"),
            (typeof(SkillOverride), "_levels"), (typeof(LevelOverride), "_levels"),
        };

        /// <summary>
        /// File.ReadAllText throws if report.txt is absent, so tests read it only after an action
        /// expected to write it.
        /// </summary>
        private string ReportText => File.ReadAllText(RecordFile("report.txt"));

        /// <summary>
        /// Reads a private static field by reflection and counts it as an ICollection. A renamed
        /// field makes GetField return null and the call throw, so the test fails instead of
        /// passing quietly.
        /// </summary>
        private static int Cached(Type type, string field) =>
            ((ICollection)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;

        // A weapon never swung before changes all three records.
        private void SwingNew(string weapon) => Run("give " + weapon, "equip " + weapon, "attack Mossback");

        // Leaves all three records changed since their last save, with their next timed save still 15 s away.
        private void RecordsChangedNotYetSaved()
        {
            SwingNew("SwordBronze");
            // Polls in 100-frame steps, at most 100 times, until the first timed save has written
            // all three files.
            for (int i = 0; i < 100 && !Records.All(f => File.Exists(RecordFile(f))); i++) Run("frames 100");
            Run("frames 800");
            // A second new weapon marks the records changed again after that save.
            SwingNew("ClubOak");
            Run("frames 5");
            // Deleting the saved files means any file found later must come from a save made after
            // this point.
            foreach (string f in Records) File.Delete(RecordFile(f));
            // A third new weapon leaves every record changed once more. The assertion below checks
            // that no timed save has written them yet.
            SwingNew("AxeIron");
            Assert.DoesNotContain(Records, f => File.Exists(RecordFile(f)));
        }

        [Fact]
        public void ReportIsWrittenWhenTheTomeOpensWithAnEnemyAndWhenOneIsPicked()
        {
            // Forgets recorded damage first. The two tome commands with no enemy selected show
            // that opening alone writes no report.
            Run("console tome_forget", "give SpearFlint", "give BowYew", "give ArrowFlint", "equip SwordBronze", "console tome", "console tome");
            Assert.False(File.Exists(RecordFile("report.txt")));   // no enemy picked, none recorded

            // Selecting an enemy and then opening the tome with F11 is what writes the report.
            Run("set Panel/Selected Enemy = Bogshade", "key F11");
            string r = ReportText;
            Assert.Contains("\n== Bogshade  [$enemy_bogshade]  150 HP", r);
            Assert.Contains("\n  weak spot Skull: blunt VeryWeak, slash Normal, pierce Weak", r);
            Assert.Contains("\n  Character on '(root)', health 150, stagger factor 0.5\n", r);
            Assert.Contains("\nBronze Sword L1  (Swords 0)\n  worked out: base 32, hit ", r);
            Assert.Contains("\nYew Bow L1 + Flint Arrow  (Bows 0)\n", r);
            Assert.Contains("\n    Pierce 26, avg ", r);
            Assert.Contains("\n== Swing timing, over every weapon that can be made\n", r);
            Assert.Contains("anim:spear_hurl  (1 swing): Flint Spear (secondary)\n", r);
            Assert.Contains("\n  Stonewarden [Stonewarden], boss; Boss; none; none\n      Ground Slam: Blunt 60, Pierce 20\n", r);

            // Picking another enemy through the search box rewrites the file, and the old enemy's
            // section is gone.
            Run("click EnemyButton", "type Search barkh", "submit Search");
            r = ReportText;
            Assert.Contains("\n== Barkhound  [$enemy_barkhound]", r);
            Assert.DoesNotContain("== Bogshade", r);
        }

        [Fact]
        public void ReportIsWrittenAfterTheDamageLogIsSaved()
        {
            Run("console tome_forget", "equip SwordBronze", "attack GnarlkinRaider");
            // Waits up to 100 polls for the damage log, since the report is expected to follow its
            // save.
            for (int i = 0; i < 100 && !File.Exists(RecordFile("damage-log.txt")); i++) Run("frames 100");
            Assert.Contains("\n== Gnarlkin Raider  [$enemy_gnarlkinraider]", ReportText);
        }

        [Fact]
        public void AFailedReportIsLoggedOnceAndLeavesThePreviousFile()
        {
            Run("equip SwordBronze", "set Panel/Selected Enemy = Bogshade", "key F11");
            string before = ReportText;
            // Holding the file with FileShare.None makes every write during the block fail. Four
            // attempts must still produce only one logged failure line.
            using (new FileStream(RecordFile("report.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                string log = Run("set Panel/Selected Enemy = Barkhound", "console tome", "console tome", "console tome", "console tome");
                Assert.Single(log.Split('\n'), l => l.Contains("could not write its report"));
            }
            // Once the lock is released, the file still holds the text written before the failed
            // attempts.
            Assert.Equal(before, ReportText);
        }

        [Fact]
        public void LogoutClosesReleasesClearsTheSessionAndSavesTheRecords()
        {
            RecordsChangedNotYetSaved();
            // Setting a skill, a level and the armor list, then opening the armor tab, fills all
            // five caches, so the checks after logout are not trivially zero.
            Run("set Panel/Selected Enemy = Barkhound", "key F11", "click SkillHover right", "click Button_75",
                "click LevelHover right", "click Button_3", "set Panel/Armor List = All", "click TabArmor");
            Assert.True(TomePanel.IsOpen && Game.IsPaused());
            foreach ((Type type, string field) in Caches) Assert.True(Cached(type, field) > 0, field);

            // A single logout must close the panel, unpause, save the unsaved records and empty
            // every cache.
            Run("logout");
            Assert.False(TomePanel.IsOpen || Game.IsPaused());
            Assert.All(Records, f => Assert.True(File.Exists(RecordFile(f)), f));
            foreach ((Type type, string field) in Caches) Assert.Equal(0, Cached(type, field));
        }

        [Fact]
        public void ModEnabledOffClosesReleasesAndStopsTheKeyAndTheCommand()
        {
            Run("key F11");
            Assert.True(TomePanel.IsOpen && Game.IsPaused());
            // Turning the setting off while the panel is open must close it and unpause at once.
            Run("set General/Mod Enabled = false");
            Assert.False(TomePanel.IsOpen || Game.IsPaused());
            Assert.Contains("Mod Enabled = false", ConfigText);

            Run("key F11");
            Assert.False(TomePanel.IsOpen);
            // While switched off, the key and the tome command open nothing. The forget command
            // still answers.
            Assert.Contains("> Tome of Arms is switched off.", Run("console tome"));
            Assert.False(TomePanel.IsOpen);
            Assert.Contains("> Tome of Arms: recorded damage forgotten.", Run("console tome_forget"));

            Run("set General/Mod Enabled = true", "key F11");
            Assert.True(TomePanel.IsOpen);
        }

        [Fact]
        public void DestroyingThePlugInClosesReleasesSavesAndUnpatches()
        {
            var shutdown = AccessTools.Method(typeof(ZNet), "Shutdown");
            // Shutdown is one method the plug-in patches, which confirms its Harmony id owns
            // patches before disposal.
            Assert.Contains(TomeOfArmsMod.ModGuid, Harmony.GetPatchInfo(shutdown).Owners);
            RecordsChangedNotYetSaved();
            Run("key F11");
            Assert.True(TomePanel.IsOpen && Game.IsPaused());

            // Disposing the host destroys the plug-in. Afterwards no patched method may still list
            // its id as an owner.
            Host.Dispose();
            Assert.False(TomePanel.IsOpen || Game.IsPaused());
            Assert.All(Records, f => Assert.True(File.Exists(RecordFile(f)), f));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(TomeOfArmsMod.ModGuid));

            // The game's own Menu.Show runs again, though the tome closed on this very frame.
            Menu.instance.Show();
            Assert.True(Menu.IsVisible());
        }
    }
}
