/*
 * Issue 7: the player's fights recorded through the game's own attack and damage path (damage log, swing times,
 * weapons used), shown in the tome, forgotten on tome_forget and saved on the fifteen-second beat, on logout and
 * when the plug-in goes.
 *
 * Hand-worked figures: the world seeds the skill roll with System.Random(1), whose first draws are
 * u = 0.2487, 0.1107, 0.4670, 0.7716, 0.6575, 0.4328; the n-th hit the player lands takes the n-th. A hit rolls
 * lerp(centre - 0.15, centre + 0.15, u) with a centre of 0.4 at skill 0 (0.25 to 0.55) and 1 at skill 100
 * (0.85 to 1); the log stores every hit divided by the middle of that range, 0.4 at skill 0 and 0.925 at 100.
 *
 * The records live in the plug-in's statics, which a game process keeps for its whole life and starts empty.
 * The tests share one process, so each test, and each "next run" within a test, first puts those statics back
 * as a new process has them (NewProcess); the next run then reads only what the files hold. Running the
 * example host as a second process would prove the same at many times the cost.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace TomeOfArms.Tests
{
    public class RecordTests : HostTest
    {
        private string Read(string name) => File.Exists(RecordFile(name)) ? File.ReadAllText(RecordFile(name)).Replace("\r", "") : "";

        private string Line(string name, string key) => Read(name).Split('\n').FirstOrDefault(l => l.StartsWith(key + "\t")) ?? "";

        private static string[] Swings(int n, string prefab) => Enumerable.Repeat("attack " + prefab, n).ToArray();

        [Fact]
        public void TwoWeaponsAreTalliedPerCreatureWithTheirTicksAndTheNextRunReadsTheLogBack()
        {
            Run("give KnifeFang 2", "equip SwordBronze");
            Run(Swings(3, "Barkhound"));
            Run("equip KnifeFang", "attack Barkhound", "frames 300");
            Restart();

            // Barkhound resists slash (x0.5). Sword, 32 slash, three chained swings, the last a finisher (x2):
            // 32 x 0.3246 x 0.5 = 5.194 -> /0.4 = 12.98; 32 x 0.2832 x 0.5 = 4.531 -> 11.33; 64 x 0.3901 x 0.5 = 12.48 -> 31.21.
            // All 55.52, paced over 2.84 s: each swing until the next began (0.92 s of swing and freeze, plus the
            // host's frames between lines: 0.94, 0.94, 0.96). Plain 2 (24.31, all of it slash), finisher 1, swings 3.
            string sword = "$item_swordbronze|1\t$enemy_barkhound\t3\t55.52\t11.33\t31.21\t55.52\t2.84\t0\t2\t24.31\t11.33\t12.98\t1\t31.21"
                + "\t0\t0\t0\t0\t3\t0\t0\t0\t24.31\t0\t0\t0\t0\t0\t0\t0\t0\t0\t2\t0";
            Assert.StartsWith(sword, Line("damage-log.txt", "$item_swordbronze|1"));
            // Adder Fang at level 2, 15 slash and 12 poison, roll 0.4815: 15 x 0.4815 x 0.5 = 3.611 -> 9.03 at once, and
            // 12 x 0.4815 = 5.778 of poison in five ticks later -> 14.44, credited to the knife: 23.47, one hit.
            Assert.StartsWith("$item_knifefang|2\t$enemy_barkhound\t1\t23.47\t9.03\t9.03\t", Line("damage-log.txt", "$item_knifefang|2"));

            // What the next run knows is what the file held.
            Assert.Equal(3, DamageLog.Find("$item_swordbronze|1", "$enemy_barkhound").Hits);
            // The next run's first hit rolls 0.3246 again and lands on what was read: 4 hits, 55.52 + 12.98.
            Run("equip SwordBronze", "attack Barkhound");
            Host.Dispose();
            Assert.StartsWith("$item_swordbronze|1\t$enemy_barkhound\t4\t68.5\t11.33\t31.21\t", Line("damage-log.txt", "$item_swordbronze|1"));
            Assert.StartsWith("$item_knifefang|2\t$enemy_barkhound\t1\t23.47\t", Line("damage-log.txt", "$item_knifefang|2"));
        }

        [Fact]
        public void SwingTimesAreKeptPerAnimationAndChainLevelAndTheWeaponsTabsDpsUsesThem()
        {
            Run("equip SwordBronze", "console tome", "set Panel/Selected Enemy = Mossback");
            Assert.Contains("Dps: -", Run("show Row"));
            Run("console tome");
            Run(Swings(3, "Mossback"));
            Run("frames 250");
            Restart();

            // sword_slash: its blow at 0.3 s freezes the swinger 0.15 s (8 frames), the next link may begin at 0.45 s:
            // 0.62 s for the first two links; the last runs to its end at 0.75 s: 0.92 s. Each landed once.
            Assert.Equal("anim:sword_slash\t0x2h1f0.62\t0x2h1f0.62\t0x1h1f0.92", Line("swing-times.txt", "anim:sword_slash"));

            // The next run has only the file: a combo takes 0.62 + 0.62 + 0.92 = 2.16 s, so 3 / 2.16 = 1.39 attacks a
            // second; the average hit is 32 x 0.4 = 12.8, 17.07 over the combo (the last x2), 17.07 x 3 / 2.16 = 23.7 DPS.
            string row = Run("give SwordBronze", "console tome", "set Panel/Selected Enemy = Mossback", "show Row");
            Assert.Contains("Aps: 1.39", row);
            Assert.Contains("Dps: 23.7", row);
        }

        [Fact]
        public void WeaponsUsedAreNotedWithTheirQualityAndTheUsedListListsThem()
        {
            Run("give KnifeFang 3", "equip KnifeFang", "attack Mossback");
            Restart();
            Assert.Equal("$item_knifefang\t3", Line("weapons-used.txt", "$item_knifefang"));

            Run("chest KnifeFang 2", "chest ClubOak", "console tome");
            Assert.DoesNotContain("Adder Fang", Run("show Content"));
            string used = Run("set Panel/Weapon List = Used", "show Content");
            Assert.Contains("Weapon: Adder Fang", used);
            Assert.DoesNotContain("Oak Club", used);
        }

        [Fact]
        public void WithAdvancedTooltipsAWeaponsTooltipShowsTheRecordedFights()
        {
            Run("equip SwordBronze");
            Run(Swings(3, "Mossback"));
            Run("console tome", "set Panel/Selected Enemy = Mossback");
            Assert.DoesNotContain("Recorded", Run("hover Row/Weapon", "show Headers/H_Weapon"));

            // Shown at today's roll (x0.4): 10.39 and 9.06 plain, 24.97 the finisher; the tome paused the game with
            // the last swing still open, so two swings are paced: 19.45 in 1.88 s.
            string tip = Run("set General/Advanced Tooltips = true", "hover Row/Weapon", "show Headers/H_Weapon");
            Assert.Contains("Recorded vs Mossback: 3 hits, 19.5 damage in 1.9 s\nPlain: 2 avg 9.7 (9.1–10.4), calc 12.8 (8–17.6)\nFinisher: 1 avg 25, calc 25.6", tip);
        }

        [Fact]
        public void TomeForgetThrowsTheDamageLogAwayAndKeepsTheSwingTimes()
        {
            Run("equip SwordBronze");
            Run(Swings(3, "Mossback"));
            Assert.Contains("$item_swordbronze|1\t$enemy_mossback\t", Read("damage-log.txt"));

            Assert.Contains("> Tome of Arms: recorded damage forgotten. Swing times are kept.", Run("console tome_forget"));
            Assert.False(File.Exists(RecordFile("damage-log.txt")));
            Assert.Null(DamageLog.Find("$item_swordbronze|1", null));
            // Gone from memory too: the next hit starts a new tally, and the quit's save holds only it.
            Run("frames 60", "attack Mossback");
            Host.Dispose();
            Assert.StartsWith("$item_swordbronze|1\t$enemy_mossback\t1\t", Line("damage-log.txt", "$item_swordbronze|1"));
            Assert.StartsWith("anim:sword_slash\t0x", Line("swing-times.txt", "anim:sword_slash"));
        }

        [Fact]
        public void SavesComeAtMostEveryFifteenSecondsAndAtOnceOnLogoutAndOnQuitting()
        {
            int Hits()
            {
                string line = Line("damage-log.txt", "$item_swordbronze|1");
                return line.Length == 0 ? 0 : int.Parse(line.Split('\t')[2]);
            }

            // The first hit is saved at once (at 0.32 s), the next not before 15 s after that.
            Run("equip SwordBronze", "attack Stonewarden");
            Assert.Equal(1, Hits());
            Run("attack Stonewarden", "frames 650");
            Assert.Equal(1, Hits());
            Run("frames 50");
            Assert.Equal(2, Hits());
            Run("attack Stonewarden");
            Assert.Equal(2, Hits());
            Run("logout");
            Assert.Equal(3, Hits());

            Restart();
            Run("equip SwordBronze", "attack Stonewarden", "attack Stonewarden");
            Assert.Equal(4, Hits());
            Host.Dispose();
            Assert.Equal(5, Hits());
        }

        [Fact]
        public void FinisherStaggeredAndBackstabHitsAreKeptApartFromPlainOnes()
        {
            Run("give KnifeFang", "equip SwordBronze");
            Run(Swings(3, "Mossback"));
            Run("equip KnifeFang", "attack Mossback", "attack Mossback", "frames 30", "spawn Mossback");
            // The new Mossback loses sight of the player: the next blow is a backstab.
            Character.GetAllCharacters().Single(c => !c.IsPlayer()).GetComponent<BaseAI>().SetAlerted(false);
            Run("attack Mossback", "frames 300");
            Host.Dispose();

            // Sword on the Mossback (60 HP, slash as it is): 10.39 -> 25.97, 9.06 -> 22.66 plain; 24.97 -> 62.42 finisher.
            Assert.StartsWith("$item_swordbronze|1\t$enemy_mossback\t3\t111.04\t22.66\t62.42\t111.04\t2.84\t0\t2\t48.63\t22.66\t25.97\t1\t62.42\t0\t0\t0\t0\t3\t",
                Line("damage-log.txt", "$item_swordbronze|1"));
            // Knife, 12 slash: 5.778 -> 14.44 plain. Half of the 50.2 slash landed so far is 25.1, past 40% of 60: the
            // next blow finds it staggered, x2: 12 x 0.4473 x 2 = 10.73 -> 26.84, and kills it. The backstab on the
            // next Mossback, x6: 12 x 0.3798 x 6 = 27.35 -> 68.37; its poison, 10 x 0.3798 x 6 = 22.79 in ticks -> 56.98.
            // Damage 14.44 + 26.84 + 68.37 + 56.98 = 166.63.
            Assert.StartsWith("$item_knifefang|1\t$enemy_mossback\t3\t166.63\t14.44\t68.37\t", Line("damage-log.txt", "$item_knifefang|1"));
            string[] knife = Line("damage-log.txt", "$item_knifefang|1").Split('\t');
            Assert.Equal("1\t14.44\t14.44\t14.44\t0\t0\t1\t26.84\t1\t68.37", string.Join("\t", knife, 9, 10));
        }

        [Fact]
        public void AMissedSwingIsChargedToTheEnemyLastHitAndTicksGoToTheWeaponThatCausedThem()
        {
            // The staff (4 blunt, 36 fire) and the fists (8 blunt) at skill 100 roll 0.85 to 1, so on the Mossback
            // Calf's 20 HP the staff's blow, a jab and one burning tick leave it alive and the second tick kills it,
            // whatever the rolls. The second jab begins before that tick and strikes after it: at nothing.
            Run("skill ElementalMagic 100", "skill Unarmed 100", "equip StaffEmber", "attack MossbackCalf",
                "equip ShieldOak", "attack MossbackCalf", "frames 32", "attack MossbackCalf", "frames 300");
            Host.Dispose();

            // Staff, roll 0.8873: 4 x 0.8873 = 3.549 -> /0.925 = 3.84; burning 36 x 0.8873 / 5 = 6.389 a tick, then the
            // 3.129 the calf had left: 9.518 -> 10.29, credited to the staff while the fists swung. One hit, 14.13.
            Assert.StartsWith("$item_staffember|1\t$enemy_mossbackcalf\t1\t14.13\t3.84\t3.84\t", Line("damage-log.txt", "$item_staffember|1"));
            // Fists, roll 0.8666: 8 x 0.8666 = 6.933 -> 7.5. Then the miss: one swing that hit, one that missed, and
            // the missed one's seconds (its timed length, 0.48 s) added to the paced ones (1.32 s to the next jab).
            string[] fists = Line("damage-log.txt", "$item_playerunarmed|1").Split('\t');
            Assert.Equal("$enemy_mossbackcalf\t1\t7.5", string.Join("\t", fists, 1, 3));
            Assert.Equal("1.8", fists[7]);
            Assert.Equal("1\t1\t0.48", string.Join("\t", fists, 19, 3));
        }
    }
}
