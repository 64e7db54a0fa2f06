/*
 * Issue 6: the Enemies tab, every creature of the stand-in world against one weapon, and the rules of
 * the bestiary it is read from. The bestiary is cached for the process, so each test starts and ends
 * with it cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TomeOfArms.Tests
{
    public class EnemiesTests : HostTest
    {
        private static readonly Color Yellow = new Color(1f, 0.89f, 0.29f), Gray = new Color(0.66f, 0.66f, 0.66f);

        /// <summary>The rows shown, each its cells' texts joined by |.</summary>
        private List<string> Rows()
        {
            var rows = new List<List<string>>();
            foreach (string line in Run("show EnemyList").Split('\n'))
            {
                string t = line.Trim();
                int colon = t.IndexOf(": ", StringComparison.Ordinal);
                if (t == "EnemyRow") rows.Add(new List<string>());
                else if (rows.Count > 0 && line.StartsWith("        ")) rows[^1].Add(colon < 0 ? "" : t.Substring(colon + 2));
            }
            return rows.Select(r => string.Join("|", r)).ToList();
        }

        private List<string> Names() => Rows().Select(r => r.Split('|')[0]).ToList();


        /// <summary>Opens the box's menu and clicks the row with that label, as the pointer does.</summary>
        private void Pick(string box, string label)
        {
            Run("click " + box);
            GameObject row = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "Pick"
                && g.activeInHierarchy && g.GetComponentInChildren<TMP_Text>().text == label);
            EngineHost.Click(row);
            EngineHost.Frame();
        }

        private static Color DamageColour(string enemy)
        {
            GameObject row = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "EnemyRow"
                && g.activeInHierarchy && g.transform.GetChild(0).GetComponent<TMP_Text>().text == enemy);
            return row.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Damage").color;
        }

        private string Tip() => Example.Host.Find("TomeOfArms_Tip").GetComponentInChildren<TMP_Text>().text;

        [Fact]
        public void TableListsEveryCreatureWithFiguresFromTheWorld()
        {
            Run("equip SpearFlint", "key F11", "click TabEnemies");
            // Pierce 26 at skill 0 averages 10.4, times each creature's pierce modifier.
            Assert.Equal(new[]
            {
                "Mossback|Meadows|60|13|Pierce ×1.25||||",
                "Mossback Calf|Meadows|20|13|Pierce ×1.25||||",
                "Barkhound|Black Forest|110|10.4|Fire|Slash, Frost|||Slash 14, Pierce 6",
                "Gnarlkin Raider|Black Forest|120|5.2|Blunt|Pierce, Poison|||Pierce 22, Blunt 18",
                "Bogshade|Swamp|150|2.6|Blunt, Fire ×1.25, Spirit ×2|Slash|Pierce|Poison|Slash 16, Poison 12",
                "Stonewarden|Boss|1200|5.2|Blunt|Slash ×0.75, Pierce, Frost||Poison|Blunt 60, Pierce 20",
            }, Rows());
            Assert.Equal(Yellow, DamageColour("Mossback"));
            Assert.Equal(UiKit.Body, DamageColour("Barkhound"));
            Assert.Equal(Gray, DamageColour("Bogshade"));
            Assert.Equal(Gray, DamageColour("Stonewarden"));
        }

        [Fact]
        public void BiomeBoxNarrowsTheTableAndIsSaved()
        {
            Run("key F11", "click TabEnemies", "click EnemiesBiomeButton");
            Assert.Equal(new[] { "All", "Meadows", "Black Forest", "Swamp", "Bosses" },
                Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Where(t => t.name == "Name" && t.gameObject.activeInHierarchy
                    && t.transform.parent.name == "Pick").Select(t => t.text));
            Run("click EnemiesBiomeButton");

            Pick("EnemiesBiomeButton", "Swamp");
            Assert.Equal(new[] { "Bogshade" }, Names());
            Assert.Equal("Swamp", Text("EnemiesBiomeButton/Label"));
            Assert.Contains("Enemies Biome = Swamp", ConfigText);
            // The raider's Meadows spawn waits on a key: it lives in the Black Forest.
            Pick("EnemiesBiomeButton", "Meadows");
            Assert.Equal(new[] { "Mossback", "Mossback Calf" }, Names());
            Pick("EnemiesBiomeButton", "Bosses");
            Assert.Equal(new[] { "Stonewarden" }, Names());
            // A saved biome with nothing of this world in it lists everything.
            Run("set Panel/Enemies Biome = Mountain", "frames 100");
            Assert.Equal(6, Names().Count);
            Assert.Equal("All", Text("EnemiesBiomeButton/Label"));
            Pick("EnemiesBiomeButton", "All");
            Assert.Contains("Enemies Biome = \n", ConfigText);
        }

        [Fact]
        public void WeaponBoxPicksTheWeaponMeasuredAndIsSaved()
        {
            Run("set General/Include Fists = false", "key F11", "click TabEnemies");
            Assert.Equal("none", Text("EnemiesWeaponButton/Label"));
            Assert.Equal("No weapon to measure with.", Text("EnemiesWeaponNote"));
            Assert.Equal("-", Rows()[0].Split('|')[3]);

            // Nothing in hand: the first listed.
            Run("give ClubOak", "give SwordBronze", "frames 100");
            Assert.Equal("Oak Club", Text("EnemiesWeaponButton/Label"));
            Run("equip SwordBronze", "frames 100");
            Assert.Equal("Bronze Sword", Text("EnemiesWeaponButton/Label"));
            Assert.StartsWith("Mossback|Meadows|60|12.8|", Rows()[0]);

            Pick("EnemiesWeaponButton", "Oak Club");
            Assert.Contains("Enemies Weapon = $item_cluboak", ConfigText);
            Assert.Equal("Oak Club", Text("EnemiesWeaponButton/Label"));
            Assert.StartsWith("Mossback|Meadows|60|12|", Rows()[0]);
            Assert.Equal(Yellow, DamageColour("Gnarlkin Raider"));
            // Of two of the chosen weapon, the better one: blunt 42 at level 3.
            Run("give ClubOak 3", "frames 100");
            Assert.StartsWith("Mossback|Meadows|60|16.8|", Rows()[0]);
            Assert.Equal("Clubs 0  ·  level 3", Text("EnemiesWeaponNote"));

            Pick("EnemiesWeaponButton", "In hand");
            Assert.Contains("Enemies Weapon = \n", ConfigText);
            Assert.Equal("Bronze Sword", Text("EnemiesWeaponButton/Label"));
        }

        [Fact]
        public void HeaderClickSortsAndIsSaved()
        {
            Run("key F11", "click TabEnemies");
            Assert.Equal(new[] { "Mossback", "Mossback Calf", "Barkhound", "Gnarlkin Raider", "Bogshade", "Stonewarden" }, Names());
            Run("click H_HP");
            Assert.Equal(new[] { "Stonewarden", "Bogshade", "Gnarlkin Raider", "Barkhound", "Mossback", "Mossback Calf" }, Names());
            Assert.Contains("Enemy Sort Column = HP", ConfigText);
            Assert.Contains("Enemy Sort Descending = true", ConfigText);
            Run("click H_HP");
            Assert.Equal("Mossback Calf", Names()[0]);
            Assert.Contains("Enemy Sort Descending = false", ConfigText);
            // Creatures with no attacks sort below every one that has some.
            Run("click H_Attacks");
            Assert.Equal(new[] { "Stonewarden", "Bogshade", "Gnarlkin Raider", "Barkhound" }, Names().Take(4));
            Assert.Equal("Attacks ▼", Text("H_Attacks/Label"));

            Run("key F11");
            Restart();
            Run("key F11");
            Assert.Equal("Stonewarden", Names()[0]);
        }

        [Fact]
        public void HoveringARowListsItsAttacksOneByOne()
        {
            Run("set Panel/Enemies Biome = Black Forest", "set Panel/Enemy Sort Column = Attacks",
                "set Panel/Enemy Sort Descending = true", "key F11", "click TabEnemies", "hover EnemyRow");
            // The raider's weapons, its default one and its random one, strongest first.
            Assert.Equal("<b>Gnarlkin Raider</b>\nThrown Spear: Pierce 22\nCudgel: Blunt 18\n"
                + "<color=#c7bfb3>At no stars, before your armor. A star adds half again.</color>", Tip());
            // A creature with no weapons has no tip.
            Run("set Panel/Enemies Biome = Meadows", "frames 100", "hover EnemyRow");
            Assert.Throws<ArgumentException>(() => Tip());
        }
        [Fact]
        public void PrefabsSharingANameKeyAndHideAreOneRow()
        {
            Run("key F11", "click TabEnemies");
            // The leader is the tougher form, so the row is its; both prefabs lead to it.
            Assert.Equal(new[] { "Barkhound|Black Forest|110" }, Rows().Where(r => r.StartsWith("Bark")).Select(r => string.Join("|", r.Split('|').Take(3))));
            Assert.Same(Bestiary.Find("BarkhoundLeader"), Bestiary.Find("barkhound"));
            Assert.Equal("Slash 14, Pierce 6", Rows().Single(r => r.StartsWith("Bark")).Split('|')[8]);

            // Another hide is another row, each told apart by its prefab; the name key leads to the tougher.
            ZNetScene.instance.GetPrefab("BarkhoundLeader").GetComponent<Character>().m_damageModifiers.m_fire = HitData.DamageModifier.Normal;
            Bestiary.Reset();
            Run("frames 100");
            Assert.Equal(new[] { "Barkhound (Barkhound)|Black Forest|90", "Barkhound (BarkhoundLeader)|Black Forest|110" },
                Rows().Where(r => r.StartsWith("Bark")).Select(r => string.Join("|", r.Split('|').Take(3))));
            Assert.Equal("BarkhoundLeader", Bestiary.FindByNameKey("$enemy_barkhound").Prefab);
        }

        [Fact]
        public void HomeComesFromTheSpawnListsAndTheYoungLiveWhereTheGrownDo()
        {
            // Spawns that need no key say more than those that do; all of them are where it is found.
            Foe raider = Bestiary.Find("GnarlkinRaider");
            Assert.Equal(Heightmap.Biome.BlackForest, raider.Home);
            Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, raider.Biomes);

            List<SpawnSystem.SpawnData> spawns = Object.FindAnyObjectByType<SpawnSystem>().m_spawnLists[0].m_spawners;
            spawns.Find(s => s.m_prefab.name == "Mossback").m_biome = Heightmap.Biome.Swamp;
            spawns.Find(s => s.m_prefab.name == "GnarlkinRaider" && s.m_requiredGlobalKey == "").m_enabled = false;
            // With no spawns, a creature lives where its faction does.
            spawns.FindAll(s => s.m_prefab.name == "Bogshade").ForEach(s => s.m_enabled = false);
            ZNetScene.instance.GetPrefab("Bogshade").GetComponent<Character>().m_faction = Character.Faction.AshlandsMonsters;
            Bestiary.Reset();
            Run("key F11", "click TabEnemies");
            // The calf spawns nowhere, and goes where the Mossback now does; the raider's only spawn left is gated.
            Assert.Equal(new[] { "Gnarlkin Raider|Meadows", "Barkhound|Black Forest", "Mossback|Swamp", "Mossback Calf|Swamp", "Bogshade|Ashlands", "Stonewarden|Boss" },
                Rows().Select(r => string.Join("|", r.Split('|').Take(2))));
        }

        [Fact]
        public void AttacksAreReadFromEveryWeaponAHumanoidCarries()
        {
            Humanoid raider = ZNetScene.instance.GetPrefab("GnarlkinRaider").GetComponent<Humanoid>();
            GameObject bite = ZNetScene.instance.GetPrefab("Barkhound").GetComponent<Humanoid>().m_defaultItems[0];
            // The cudgel again in a set is the same attack; a helmet is no attack.
            raider.m_randomSets = new[] { new Humanoid.ItemSet { m_items = new[] { raider.m_defaultItems[0], ObjectDB.instance.GetItemPrefab("HelmetHide") } } };
            raider.m_randomItems = new[] { new Humanoid.RandomItem { m_prefab = bite } };
            Run("set Panel/Enemies Biome = Black Forest", "set Panel/Enemy Sort Column = Attacks",
                "set Panel/Enemy Sort Descending = true", "key F11", "click TabEnemies", "hover EnemyRow");
            Assert.Equal("Gnarlkin Raider|Black Forest|120|4.8|Blunt|Pierce, Poison|||Pierce 22, Blunt 18, Slash 14", Rows()[0]);
            Assert.StartsWith("<b>Gnarlkin Raider</b>\nThrown Spear: Pierce 22\nBite: Slash 14, Pierce 6\nCudgel: Blunt 18\n<color", Tip());
        }
    }
}
