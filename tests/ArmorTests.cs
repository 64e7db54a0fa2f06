/*
 * Issue 3: the Armor tab. Its box picks the list, each row's figures come from Wardrobe against the
 * picked creature, a header click sorts and a row's hover shows its tip; then the rules Wardrobe
 * rests on (the slot swap and sets, the block, resistances) and its no-enemy and empty paths.
 * Figures are worked out by hand from the stand-in world: armor d*d/(d+a), Resistant halves, Slightly
 * Weak is x1.25, block power acts as armor on a copy of the hit and that much is taken off.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace TomeOfArms.Tests
{
    public class ArmorTests : HostTest
    {
        // Wardrobe keeps its chest and recipe lists per session (dropped at logout); each test is a new one.

        private static readonly Color Better = new Color(0.55f, 0.85f, 0.55f), Worse = new Color(0.95f, 0.55f, 0.55f);

        /// <summary>The rows the tab shows, each its cells by column (Item, Slot, Taken...).</summary>
        private List<Dictionary<string, string>> Rows()
        {
            var rows = new List<Dictionary<string, string>>();
            foreach (string line in Run("show ArmorList/Viewport/Content").Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.Trim() == "ArmorRow") rows.Add(new Dictionary<string, string>());
                else if (rows.Count > 0 && line.StartsWith("    "))
                {
                    string[] kv = line.Trim().Split(": ", 2);
                    rows[^1][kv[0]] = kv.Length > 1 ? kv[1] : "";
                }
            }
            return rows;
        }

        private List<string> Names() => Rows().Select(r => r["Item"]).ToList();

        private Dictionary<string, string> Row(string name) => Rows().Single(r => r["Item"] == name);

        /// <summary>The colour of a cell of the row at that place in the table.</summary>
        private static Color Tint(int index, string col) =>
            Host.Find("ArmorList/Viewport/Content").transform.GetChild(index).GetComponentsInChildren<TMP_Text>().Single(t => t.name == col).color;

        /// <summary>The pointer rests on the row at that place; what `show` prints with its tip.</summary>
        private string HoverRow(int index)
        {
            EngineHost.Hover(Host.Find("ArmorList/Viewport/Content").transform.GetChild(index).gameObject);
            return Run("show ArmorNote");
        }


        /// <summary>Opens the Armor box and clicks the row of that name in its menu.</summary>
        private List<string> Pick(string label)
        {
            Run("click ArmorButton");
            var picks = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.gameObject.activeInHierarchy && t.transform.parent.name == "Pick").ToList();
            EngineHost.Click(picks.Single(t => t.text == label).transform.parent.gameObject);
            Run("frames 2");
            return picks.Select(t => t.text).ToList();
        }

        private void Enemy(string search) => Run("click EnemyButton", "type Search " + search, "submit Search", "frames 2");

        private void Open(params string[] lines) => Run(lines.Concat(new[] { "key F11", "click TabArmor", "frames 2" }).ToArray());

        [Fact]
        public void BoxListsCarriedNearbyAllOrOneKindAndSavesTheChoice()
        {
            Open("give HelmetHide", "give ShieldOak", "chest ArmorIronChest");
            Assert.Equal("Carried", Text("ArmorButton/Label"));
            Assert.Equal(new[] { "Hide Cap", "Oak Buckler" }, Names());

            Assert.Equal(new[] { "Carried", "Nearby", "All", "Helmets", "Chest", "Legs", "Capes", "Shields", "Accessories" }, Pick("Nearby"));
            Assert.Equal(new[] { "Hide Cap", "Iron Cuirass", "Oak Buckler" }, Names());
            Assert.Contains("Armor List = Nearby", ConfigText);

            Pick("All");
            Assert.Equal(new[] { "Hide Cap", "Hide Tunic", "Iron Cuirass", "Hide Leggings", "Wool Cloak", "Oak Buckler", "Hunter's Belt" }, Names());
            Pick("Accessories");
            Assert.Equal(new[] { "Hunter's Belt" }, Names());
            Pick("Chest");
            Assert.Equal(new[] { "Hide Tunic", "Iron Cuirass" }, Names());
            Assert.Equal("Chest", Text("ArmorButton/Label"));
            Assert.Contains("Armor List = Chest", ConfigText);

            // A saved name is read without regard to case, anything else is Carried.
            Run("set Panel/Armor List = capes", "frames 2");
            Assert.Equal(new[] { "Wool Cloak" }, Names());
            Assert.Equal("Capes", Text("ArmorButton/Label"));
            Run("set Panel/Armor List = Boots", "frames 2");
            Assert.Equal("Carried", Text("ArmorButton/Label"));
        }

        [Fact]
        public void RowsShowWardrobesFiguresForTheHardestHitAgainstWhatIsWorn()
        {
            Open("give HelmetHide 2", "give HelmetHide 1", "give ArmorHideChest", "give ArmorIronChest", "give ShieldOak",
                 "equip HelmetHide", "equip ArmorHideChest");
            Enemy("gnarl");
            Assert.Equal("Gnarlkin Raider", Text("EnemyButton/Label"));
            // Cap at level 2 (4 + 2) and tunic (6): 12. The spear's 22 pierce: 22*22/34.
            Assert.Equal("Wearing 12 armor  ·  Thrown Spear 22 → 14.2", Text("ArmorNote"));

            var rows = Rows();
            Assert.Equal(new[] { "Hide Cap", "Hide Cap", "Hide Tunic", "Iron Cuirass", "Oak Buckler" }, rows.Select(r => r["Item"]));
            // The worn cap, as worn; the level-1 cap in its place leaves 10 armor: 22*22/32.
            Assert.Equal(("6", "14.2"), (rows[0]["Armor"], rows[0]["Taken"]));
            Assert.Equal(UiKit.Body, Tint(0, "Taken"));
            Assert.Equal(("4", "15.1"), (rows[1]["Armor"], rows[1]["Taken"]));
            Assert.Equal(Worse, Tint(1, "Taken"));
            // The cuirass for the tunic: 22 armor, but weak to the cudgel's 18 blunt: 22.5*22.5/44.5.
            Assert.Equal(("16", "11.4", "Slash", "Blunt ×1.25", "14", "-5%"),
                (rows[3]["Armor"], rows[3]["Taken"], rows[3]["Resists"], rows[3]["Weak"], rows[3]["Weight"], rows[3]["Move"]));
            Assert.Equal(Better, Tint(3, "Taken"));
            // The buckler blocks with 16: 22*22/38 = 12.74 gets past it, then 12 armor: 12.74*12.74/24.74.
            Assert.Equal(("-", "16", "32 (×2)", "6.6", "Fire ×1.25"), (rows[4]["Armor"], rows[4]["Block"], rows[4]["Parry"], rows[4]["Taken"], rows[4]["Weak"]));
            Assert.Equal("Set of 3: Hide Set", rows[2]["Effect"]);
        }

        [Fact]
        public void HeaderClickSortsAndSavesItAndARowsHoverShowsItsTip()
        {
            Open("give HelmetHide", "give ArmorIronChest", "give ShieldOak");
            Run("click H_Armor", "frames 2");
            Assert.Equal(new[] { "Iron Cuirass", "Hide Cap", "Oak Buckler" }, Names());
            Assert.Equal("Armor ▼", Text("H_Armor/Label"));
            Assert.Contains("Armor Sort Column = Armor", ConfigText);
            Assert.Contains("Armor Sort Descending = true", ConfigText);
            Run("click H_Armor", "frames 2");
            Assert.Equal(new[] { "Oak Buckler", "Hide Cap", "Iron Cuirass" }, Names());
            Assert.Contains("Armor Sort Descending = false", ConfigText);

            Enemy("bark");
            string shown = Run("hover ArmorList/Viewport/Content/ArmorRow", "show ArmorNote");
            Assert.Contains("tooltip: <b>Oak Buckler</b>", shown);
            // Bite: 14 slash + 6 pierce = 20, blocked with 16: 20*20/36.
            Assert.Contains("Barkhound, blocked with this:\nBite: 20 → 11.1", shown);
            Assert.Contains("Block: 16    Parry: 32    Block Force: 25", shown);
        }

        [Fact]
        public void APieceReplacesWhatIsWornInItsSlotAndASetCountsOnlyWhenWhole()
        {
            Open("give HelmetHide 2", "give ArmorHideChest", "give ArmorHideLegs", "give ArmorIronChest", "give BeltHunter",
                 "equip HelmetHide", "equip ArmorHideChest");
            Enemy("gnarl");
            Assert.Equal(new[] { "Hide Cap", "Hide Tunic", "Iron Cuirass", "Hide Leggings", "Hunter's Belt" }, Names());
            // The cuirass takes the tunic's place: 6 + 16, not 28.
            Assert.Contains("Gnarlkin Raider, with this on (22 armor):", HoverRow(2));
            // The legs complete the hide set: 6 + 6 + 5 and its 2, and pierce halved: the spear 11*11/30 = 4,
            // so the cudgel is hardest, 18*18/37.
            string legs = HoverRow(3);
            Assert.Contains("(3 of 3 with this on)", legs);
            Assert.Contains("with this on (19 armor):\nThrown Spear: 22 → 4\nCudgel: 18 → 8.8", legs);
            Assert.Equal("8.8", Row("Hide Leggings")["Taken"]);
            // The worn cap is measured as worn, with the set at two.
            string cap = HoverRow(0);
            Assert.Contains("Helmet, level 2 of 4, worn", cap);
            Assert.Contains("(2 of 3 with this on)", cap);
            Assert.Contains("as you are dressed (12 armor):\nThrown Spear: 22 → 14.2", cap);
            // A belt brings no armor: its row takes what the worn outfit takes.
            Assert.Equal(("-", "14.2"), (Row("Hunter's Belt")["Armor"], Row("Hunter's Belt")["Taken"]));
        }

        [Fact]
        public void AShieldIsMeasuredBlockingAtItsLevelAndSkillAgainstTheBlockerHeld()
        {
            Open("give ShieldOak 1", "give ShieldOak 4", "give SwordBronze 4", "equip SwordBronze", "skill Blocking 50");
            Enemy("gnarl");
            Run("click H_Block", "frames 2");
            var rows = Rows();
            Assert.Equal("Wearing 0 armor  ·  Thrown Spear 22 → 22", Text("ArmorNote"));
            // Blocking 50 adds a quarter: level 4 (16 + 3*4) * 1.25 = 35, parried twice that; 22*22/57.
            Assert.Equal(("35", "70 (×2)", "8.5"), (rows[0]["Block"], rows[0]["Parry"], rows[0]["Taken"]));
            // Level 1, 20: 22*22/42 lets through less than no block, but more than the sword held
            // (14 + 3*3) * 1.25 = 28.75: 22*22/50.75 = 9.5.
            Assert.Equal(("20", "40 (×2)", "11.5"), (rows[1]["Block"], rows[1]["Parry"], rows[1]["Taken"]));
            Assert.Equal(Better, Tint(0, "Taken"));
            Assert.Equal(Worse, Tint(1, "Taken"));
        }

        [Fact]
        public void StoredAndCraftableRowsAreCountedAndToldApart()
        {
            Open("give ArmorHideChest", "chest ArmorHideChest", "chest ArmorIronChest");
            Pick("Nearby");
            // The chest's tunic counts into the carried row; the cuirass is the chest's alone.
            Assert.Equal(("Hide Tunic", "2"), (Rows()[0]["Item"], Rows()[0]["Count"]));
            Assert.Equal(UiKit.Dim, Tint(1, "Item"));
            Assert.Contains("Chest, level 1 of 4, in a chest nearby", HoverRow(1));
            Pick("Legs");
            Assert.Contains("Legs, level 1 of 4, not made", HoverRow(0));
        }

        [Fact]
        public void WithoutArmorAnEnemyOrItsAttacksTheTabSaysSo()
        {
            Open();
            Assert.Equal("You are not carrying any armor.", Text("ArmorList/Empty"));
            Assert.Equal("Wearing 0 armor  ·  pick an enemy to see what its hardest hit does to you", Text("ArmorNote"));
            Pick("Nearby");
            Assert.Equal("No armor to list.", Text("ArmorList/Empty"));
            Run("give ArmorIronChest", "frames 30");
            Assert.Equal("-", Row("Iron Cuirass")["Taken"]);
            Enemy("moss");
            Assert.Equal("Wearing 0 armor  ·  Mossback has no attacks", Text("ArmorNote"));
            Assert.Equal("-", Row("Iron Cuirass")["Taken"]);
            // The cuirass halves the bite's slash: 7 + 6 = 13 against 16 armor, 13*13/29.
            Enemy("bark");
            Assert.Equal("5.8", Row("Iron Cuirass")["Taken"]);
        }
    }
}
