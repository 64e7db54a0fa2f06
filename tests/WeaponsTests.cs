/*
 * Issue 5: the Weapons tab, driven through the host: the weapon list and its sources, the header sort, the
 * column, Weapons, gear and Skill menus, the try popups, the enemy list, the tooltips and the refresh on a
 * changed setting; then the rules the figures rest on. Worked by hand from stubs/Game/World.cs: a hit is the
 * weapon's damage times the middle of the skill roll (0.4 at skill 0, 0.7 at 50, 0.85 at 75, 0.925 at 100),
 * times the enemy's (or the weak spot's) modifier per type.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace TomeOfArms.Tests
{
    /// <summary>
    /// Reads the Weapons table through object names and TMP text, so most assertions compare the
    /// strings as rendered.
    /// </summary>
    public class WeaponsTests : HostTest
    {
        /// <summary>
        /// Rows are the children of the list's Content object; the helpers skip inactive children,
        /// so only rows on show count.
        /// </summary>
        private Transform Table => Example.Host.Find("TomeOfArms_Content/List/Viewport/Content").transform;

        /// <summary>
        /// Returns the Weapon cell text of each active row in table order, so list assertions also
        /// check the sort.
        /// </summary>
        private List<string> Weapons() =>
            Table.Cast<Transform>().Where(r => r.gameObject.activeSelf).Select(r => Cell(r, "Weapon").text).ToList();

        /// <summary>
        /// Searches direct children only; First throws when the row has no such cell, and that
        /// fails the test.
        /// </summary>
        private static TMP_Text Cell(Transform row, string cell) =>
            row.Cast<Transform>().First(t => t.name == cell).GetComponent<TMP_Text>();

        /// <summary>
        /// Takes the first active row with that weapon name, so when two rows share a name the
        /// upper one is used.
        /// </summary>
        private TMP_Text Cell(string weapon, string cell) =>
            Cell(Table.Cast<Transform>().First(r => r.gameObject.activeSelf && Cell(r, "Weapon").text == weapon), cell);

        /// <summary>
        /// The panel's sizeDelta.x, compared before and after column changes to see whether Auto
        /// Width acted.
        /// </summary>
        private static float PanelWidth => Example.Host.Find("TomeOfArms_Panel").GetComponent<RectTransform>().sizeDelta.x;


        /// <summary>
        /// The tooltip text follows "tooltip: " in the Mover's show output; with no tooltip the
        /// result is an empty string.
        /// </summary>
        private string Tip() => Run("show Mover").Split("tooltip: ").Skip(1).FirstOrDefault() ?? "";

        /// <summary>Clicks the first active object under root whose text is text, as a user clicks the word.</summary>
        private void ClickText(string root, string text, bool right = false)
        {
            // GetComponentsInChildren without includeInactive skips hidden labels; the click goes
            // to the label's own object, and the frame after it lets the UI respond before the
            // next check.
            TMP_Text label = Example.Host.Find(root).GetComponentsInChildren<TMP_Text>().First(t => t.text == text);
            EngineHost.Click(label.gameObject, right ? 1 : 0);
            EngineHost.Frame();
        }

        /// <summary>
        /// Returns the whole trimmed config line, so a key with an empty value reads as "Weapon
        /// Type =" because Trim drops the trailing space.
        /// </summary>
        private string Cfg(string key) => ConfigText.Split('\n').First(l => l.StartsWith(key + " = ")).Trim();

        [Fact]
        public void CarriedListsTheInventoryWithTheEquippedInGoldAndFistsByIncludeFists()
        {
            // The Iron Axe sits in a chest and Carried lists only the inventory, so it is missing;
            // the equipped sword is drawn in gold.
            Run("give SwordBronze", "give ClubOak 3", "equip SwordBronze", "chest AxeIron", "key F11", "frames 1");
            Assert.Equal(new[] { "Oak Club", "Bronze Sword", "Fists" }, Weapons());
            Assert.Equal(UiKit.Gold, Cell("Bronze Sword", "Weapon").color);
            Assert.Equal(UiKit.Body, Cell("Oak Club", "Weapon").color);
            // Oak Club at level 3 is 30 + 2 × 6 blunt; with no enemy it lands as swung, and there is nothing to kill.
            Assert.Equal(new[] { "3", "42.0", "16.8", "<b>16.8</b>", "-" },
                new[] { "Level", "Base", "Skilled", "Hit", "Kill" }.Select(c => Cell("Oak Club", c).text));
            // Switching Include Fists off while the tome is open removes the Fists row at once.
            Run("set General/Include Fists = false");
            Assert.Equal(new[] { "Oak Club", "Bronze Sword" }, Weapons());
        }

        [Fact]
        public void CreatedUsedAllAndAKindWidenTheList()
        {
            Run("give SwordBronze", "give KnifeFang", "equip KnifeFang", "attack Mossback", "give ClubOak", "equip ClubOak",
                "attack Mossback", "chest AxeIron 2", "chest ClubOak 3");
            // The fang is lost after the fight, and a spear the player made is gone too.
            World.Player.GetInventory().GetAllItems().RemoveAll(i => i.m_shared.m_name == "$item_knifefang");
            // Marks a flint spear as crafted though the player no longer owns it; only Include
            // Salvaged brings it into Created.
            Game.instance.GetPlayerProfile().m_playerStats[0].m_itemCraftStats["$item_spearflint"] = 1f;
            Run("key F11", "frames 1", "set Panel/Weapon List = Created");
            // Created takes carried and chest weapons; the two Oak Clubs are separate rows, one
            // given and one at level 3 in the chest, and the fang is left out because it was lost.
            Assert.Equal(new[] { "Oak Club", "Iron Axe", "Bronze Sword", "Oak Club", "Fists" }, Weapons());
            Run("set Panel/Include Salvaged = true");
            Assert.Contains("Flint Spear", Weapons());
            Run("set Panel/Weapon List = Used");
            // Used, with salvage on, adds the lost Adder Fang; the Iron Axe was never swung, so it
            // is not listed.
            Assert.Equal(new[] { "Oak Club", "Bronze Sword", "Oak Club", "Adder Fang", "Fists" }, Weapons());
            Run("set Panel/Include Salvaged = false");
            // With salvage off again the lost fang drops out of Used.
            Assert.Equal(new[] { "Oak Club", "Bronze Sword", "Oak Club", "Fists" }, Weapons());
            Run("set Panel/Weapon List = All");
            // All lists every weapon known, including the staff and bow that no one owned.
            Assert.Equal(new[] { "Oak Club", "Ember Staff", "Iron Axe", "Bronze Sword", "Oak Club", "Flint Spear", "Yew Bow",
                "Adder Fang", "Fists" }, Weapons());
            // A kind narrows the list, and the source button then shows the kind's name instead of
            // the source.
            Run("set Panel/Weapon Type = Knives");
            Assert.Equal(new[] { "Adder Fang" }, Weapons());
            Assert.Equal("Knives", Text("SourceButton/Label"));
        }

        [Fact]
        public void WithNothingToListTheTableSaysSo()
        {
            // The empty message depends on the reason: nothing carried, or nothing of the chosen
            // kind.
            Run("set General/Include Fists = false", "key F11", "frames 1");
            Assert.Contains("Empty: You are not carrying any weapons.", Run("show List"));
            Run("set Panel/Weapon Type = Polearms");
            Assert.Contains("Empty: No weapons to list.", Run("show List"));
            Assert.Empty(Weapons());
        }

        [Fact]
        public void HeaderClickSortsSecondReversesAndTheChoiceIsSaved()
        {
            // A first click on Weapon sorts by name ascending and puts ▲ on the header.
            Run("give SwordBronze", "give ClubOak", "give KnifeFang", "key F11", "click H_Weapon");
            Assert.Equal(new[] { "Adder Fang", "Bronze Sword", "Fists", "Oak Club" }, Weapons());
            Assert.Equal("Weapon ▲", Text("H_Weapon/Label"));
            Run("click H_Weapon");
            Assert.Equal(new[] { "Oak Club", "Fists", "Bronze Sword", "Adder Fang" }, Weapons());
            Assert.Equal("Weapon ▼", Text("H_Weapon/Label"));
            // Clicking another column sorts it descending first, as the saved Sort Descending =
            // true shows.
            Run("click H_Stamina");
            Assert.Equal(new[] { "Oak Club", "Bronze Sword", "Adder Fang", "Fists" }, Weapons());
            Assert.Equal("Sort Column = Stamina", Cfg("Sort Column"));
            Assert.Equal("Sort Descending = true", Cfg("Sort Descending"));
            // A second Stamina click makes the sort ascending; after Restart the column, the
            // direction and the ▲ all come back from the config.
            Run("click H_Stamina");
            Restart();
            Run("give SwordBronze", "give ClubOak", "give KnifeFang", "key F11");
            Assert.Equal(new[] { "Fists", "Adder Fang", "Bronze Sword", "Oak Club" }, Weapons());
            Assert.Equal("Stamina ▲", Text("H_Stamina/Label"));
        }

        [Fact]
        public void ColumnMenuShowsAndHidesTheNineOptionalColumnsAndTheTableRelaysItself()
        {
            // Right-clicking a header opens the column menu, where all nine optional columns start
            // shown.
            Run("give SwordBronze", "key F11", "click H_Base right");
            string menu = Run("show TomeOfArms_Columns");
            Assert.Equal(9, menu.Split('\n').Count(l => l.Contains("Value: shown")));
            // The width and the Secondary header's left anchor are taken first to show that the
            // table lays itself out again after columns are hidden.
            float wide = PanelWidth;
            float at = Example.Host.Find("H_Secondary").GetComponent<RectTransform>().anchorMin.x;
            ClickText("TomeOfArms_Columns", "Combo");
            ClickText("TomeOfArms_Columns", "Kill");
            // Two clicks in the open menu hide two columns, and the menu stays open between them.
            Assert.Equal(2, Run("show TomeOfArms_Columns").Split('\n').Count(l => l.Contains("Value: hidden")));
            Assert.Equal("Show Combo = false", Cfg("Show Combo"));
            Assert.Equal("Show Kill = false", Cfg("Show Kill"));
            string headers = Run("show Headers");
            Assert.DoesNotContain("H_Combo", headers);
            Assert.DoesNotContain("H_Kill", headers);
            // Hidden columns drop out of both the headers and the rows, and the auto-width panel
            // shrinks.
            Assert.DoesNotContain("Combo:", Run("show Row"));
            Assert.True(PanelWidth < wide);
            Assert.NotEqual(at, Example.Host.Find("H_Secondary").GetComponent<RectTransform>().anchorMin.x);
            // Clicking Combo again brings back its header and its row cell.
            ClickText("TomeOfArms_Columns", "Combo");
            Assert.Contains("H_Combo", Run("show Headers"));
            Assert.Contains("Combo: ", Run("show Row"));
        }

        [Fact]
        public void SourceMenuPicksASourceOrAKindAndItsBoxFlipsIncludeSalvaged()
        {
            Run("give SwordBronze", "chest AxeIron", "key F11", "click SourceButton");
            // Choosing a source changes the button label, the saved Weapon List and the rows
            // together.
            ClickText("TomeOfArms_Sources", "Created");
            Assert.Equal("Created", Text("SourceButton/Label"));
            Assert.Equal("Weapon List = Created", Cfg("Weapon List"));
            Assert.Contains("Iron Axe", Weapons());
            Run("click SourceButton");
            // The Include salvaged box ticks without closing the menu, so Axes can be clicked next
            // without reopening it.
            ClickText("TomeOfArms_Sources", "Include salvaged");
            Assert.Contains("Tick", Run("show TomeOfArms_Sources"));
            Assert.Equal("Include Salvaged = true", Cfg("Include Salvaged"));
            ClickText("TomeOfArms_Sources", "Axes");
            Assert.Equal("Axes", Text("SourceButton/Label"));
            Assert.Equal(new[] { "Iron Axe" }, Weapons());
            Run("click SourceButton");
            // Choosing a source clears the kind, which is saved empty, and Carried lists the sword
            // and fists again.
            ClickText("TomeOfArms_Sources", "Carried");
            Assert.Equal("Weapon Type =", Cfg("Weapon Type"));
            Assert.Equal(new[] { "Bronze Sword", "Fists" }, Weapons());
        }

        [Fact]
        public void GearMenuFlipsTheIncludeSettingsTooltipsAndAutoSizeAndTheTableFollows()
        {
            // The hook and butcher knife are not listed until their include switches are turned
            // on.
            Run("give SwordBronze", "give GrapplingHook", "give KnifeButcher", "key F11", "click Gear");
            Assert.Equal(new[] { "Bronze Sword", "Fists" }, Weapons());
            ClickText("TomeOfArms_Gear", "Include swords");
            ClickText("TomeOfArms_Gear", "Include fists");
            ClickText("TomeOfArms_Gear", "Include grappling hook");
            ClickText("TomeOfArms_Gear", "Include butcher knife");
            // Swords and fists are off and the hook and butcher knife are on, so only those two
            // remain.
            Assert.Equal(new[] { "Butcher Knife", "Grappling Hook" }, Weapons());
            Assert.Equal("off", Text("Include swords/Value"));
            ClickText("TomeOfArms_Gear", "Advanced tooltips");
            ClickText("TomeOfArms_Gear", "Auto width");
            ClickText("TomeOfArms_Gear", "Auto height");
            foreach (string line in new[] { "Include Swords = false", "Include Fists = false", "Include Grappling Hook = true",
                         "Include Butcher Knife = true", "Advanced Tooltips = true", "Auto Width = false", "Auto Height = false" })
                Assert.Contains(line, ConfigText);
            float wide = PanelWidth;
            Run("set Columns/Show Combo = false");
            // Auto width is now off, so hiding Combo leaves the width as it was, unlike in the
            // column menu test.
            Assert.Equal(wide, PanelWidth);
            Run("hover Row");
            // Advanced tooltips add the roll range: at skill 0 a hit rolls 25–55% of weapon
            // damage.
            Assert.Contains("hits roll 25–55% of weapon damage", Tip());
        }

        [Fact]
        public void SkillBoxPutsEveryWeaponAtYoursOrOneEqualLevelAndChangeLevelSetsIt()
        {
            // Swords is 50 while the club's skill stays at 0, so Equal and Yours give different
            // club figures.
            Run("give SwordBronze", "give ClubOak", "skill Swords 50", "key F11", "click SkillButton");
            Assert.Contains("Name: Change level", Run("show TomeOfArms_BoxMenu"));
            ClickText("TomeOfArms_BoxMenu", "Equal 50");
            Assert.Equal("Equal 50", Text("SkillButton/Label"));
            // At Equal 50 the 30 blunt club hits 30 × 0.7 = 21.0.
            Assert.Equal("<b>21.0</b>", Cell("Oak Club", "Hit").text);
            Run("click SkillButton");
            ClickText("TomeOfArms_BoxMenu", "Change level");
            Assert.Equal("Equal skill level", Text("TomeOfArms_TryPopup/Title"));
            Run("click Button_75");
            // Level 75 from the popup: 30 × 0.85 = 25.5, saved as Equal Skill Level.
            Assert.Equal("Equal 75", Text("SkillButton/Label"));
            Assert.Equal("Equal Skill Level = 75", Cfg("Equal Skill Level"));
            Assert.Equal("<b>25.5</b>", Cell("Oak Club", "Hit").text);
            Run("click SkillButton");
            ClickText("TomeOfArms_BoxMenu", "Yours");
            Assert.Equal("Equal Skill = false", Cfg("Equal Skill"));
            // Yours uses each weapon's own skill: the club at 0 gives 30 × 0.4 = 12.0, and the
            // sword at Swords 50 gives 32 × 0.7 = 22.4.
            Assert.Equal("<b>12.0</b>", Cell("Oak Club", "Hit").text);
            Assert.Equal("<b>22.4</b>", Cell("Bronze Sword", "Hit").text);
        }

        [Fact]
        public void RightClickOnSkillOrLevelTriesAnotherInRedAndTheBackRowUndoesIt()
        {
            // A level 2 Bronze Sword carries 32 + 6 = 38 slash, the base that every figure in this
            // test starts from.
            Run("give SwordBronze 2", "give ClubOak", "skill Swords 50", "key F11", "click Row/SkillHover right");
            Assert.Equal("Try Swords at level", Text("TomeOfArms_TryPopup/Title"));
            // Trying skill 100 gives 38 × 0.925 = 35.15, shown as 35.2; the Skill cell keeps
            // "Swords (50)" while the tried level loses its dim colour.
            Run("click Button_100");
            Assert.Equal("100", Cell("Bronze Sword", "SkillLevel").text);
            Assert.Equal("Swords (50)", Cell("Bronze Sword", "Skill").text);
            Assert.NotEqual(UiKit.Dim, Cell("Bronze Sword", "SkillLevel").color);
            Assert.Equal("<b>35.2</b>", Cell("Bronze Sword", "Hit").text);
            // A typed 37 is accepted: the roll's middle is 0.4 + 0.6 × 0.37 = 0.622, and 38 ×
            // 0.622 = 23.6.
            Run("click Row/SkillHover right", "type Number 37", "submit Number");
            Assert.Equal("<b>23.6</b>", Cell("Bronze Sword", "Hit").text);
            // "-" is not a number, so submitting it closes the popup and keeps the tried 37.
            Run("click Row/SkillHover right", "type Number -", "submit Number");
            Assert.Equal("<b>23.6</b>", Cell("Bronze Sword", "Hit").text);
            Assert.DoesNotContain("TomeOfArms_TryPopup", Run("show"));
            Run("click Row/SkillHover right");
            ClickText("TomeOfArms_TryPopup", "Back to yours (50)");
            // Back at 50: 38 × 0.7 = 26.6, and the level is drawn dim again.
            Assert.Equal("<b>26.6</b>", Cell("Bronze Sword", "Hit").text);
            Assert.Equal(UiKit.Dim, Cell("Bronze Sword", "SkillLevel").color);

            Run("click Row/LevelHover right");
            // The level popup offers buttons up to 4 and none for 5.
            Assert.Contains("Button_4", Run("show TomeOfArms_TryPopup"));
            Assert.DoesNotContain("Button_5", Run("show TomeOfArms_TryPopup"));
            Run("click Button_4");
            Assert.Equal("4", Cell("Bronze Sword", "Level").text);
            Assert.NotEqual(UiKit.Body, Cell("Bronze Sword", "Level").color);
            // Level 4 gives 32 + 3 × 6 = 50 base, and Back to its own returns to 38.
            Assert.Equal("50.0", Cell("Bronze Sword", "Base").text);
            Run("click Row/LevelHover right");
            ClickText("TomeOfArms_TryPopup", "Back to its own (2)");
            Assert.Equal("38.0", Cell("Bronze Sword", "Base").text);
        }

        [Fact]
        public void EnemyListFiltersByNameAndBiomeListsNearbyAndPickingSavesTheEnemy()
        {
            Run("give SwordBronze", "spawn Barkhound", "key F11", "click EnemyButton");
            string list = Run("show EnemyPicker/List");
            // The spawned Barkhound shows under Nearby, before the All creatures section.
            Assert.True(list.IndexOf("Nearby") < list.IndexOf("Barkhound") && list.IndexOf("Barkhound") < list.IndexOf("All creatures"));
            // The Swamp chip is saved, its header counts one creature, and Barkhound is filtered
            // out.
            Run("click Chip_Swamp");
            Assert.Equal("Enemy Biome = Swamp", Cfg("Enemy Biome"));
            list = Run("show EnemyPicker/List");
            Assert.Contains("Swamp  ·  1", list);
            Assert.DoesNotContain("Barkhound", list);
            Run("click Chip_All");
            ClickText("EnemyPicker", "Barkhound");
            // The saved key is BarkhoundLeader while the button shows Barkhound.
            Assert.Equal("Selected Enemy = BarkhoundLeader", Cfg("Selected Enemy"));
            Assert.Equal("Barkhound", Text("EnemyButton/Label"));
            // 32 slash × 0.4, resisted by half.
            Assert.Equal("<b>6.4</b>", Cell("Bronze Sword", "Hit").text);
            // The search "war" leaves Bogshade out, and submitting picks the match, Stonewarden.
            Run("click EnemyButton", "type Search war");
            Assert.DoesNotContain("Bogshade", Run("show EnemyPicker/List"));
            Run("submit Search");
            Assert.Equal("Selected Enemy = Stonewarden", Cfg("Selected Enemy"));
            Assert.Equal("Stonewarden", Text("EnemyButton/Label"));
            // Slightly resisted: 12.8 × 0.75.
            Assert.Equal("<b>9.6</b>", Cell("Bronze Sword", "Hit").text);
        }

        [Fact]
        public void HoveringHeadersRowsAndCellsShowsTipsAndAdvancedAddsTheArithmetic()
        {
            // The level 2 sword at Swords 50 against Bogshade's ×0.5 slash: 38 × 0.7 × 0.5 = 13.3.
            Run("give SwordBronze 2", "skill Swords 50", "set Panel/Selected Enemy = Bogshade", "key F11", "hover H_Hit");
            Assert.StartsWith("What one primary hit does", Tip());
            Run("hover Row");
            Assert.Contains("Swords 50\n<color=#a8a8a8>Slash 13.3</color>", Tip());
            Run("hover Row/HitHover");
            // The hit range is 38 × 0.55 × 0.5 = 10.45 to 38 × 0.85 × 0.5 = 16.15, shown as 10.5
            // and 16.2.
            Assert.StartsWith("A hit rolls from <b>10.5</b> to <b>16.2</b>; 13.3 is the middle.", Tip());
            Run("hover Row/SkillHover");
            Assert.StartsWith("Right-click to override the skill level.", Tip());
            Run("hover Row/LevelHover");
            Assert.StartsWith("Right-click to override the upgrade level.", Tip());
            Run("set General/Advanced Tooltips = true", "hover Row");
            string tip = Tip();
            Assert.Contains("level 2 vs <b>Bogshade</b>\nSwords 50: hits roll 55–85% of weapon damage", tip);
            Assert.Contains("Slash 38, avg 13.3 <color=#a8a8a8>resisted ×0.5</color>", tip);
            // The weak spot does not halve slash: 38 × 0.7 = 26.6.
            Assert.Contains("Weak spot: avg 26.6", tip);
        }

        [Fact]
        public void EveryListAffectingSettingChangedWhileOpenRefreshesTheTableAtOnce()
        {
            Run("give SwordBronze", "give BowYew", "give ArrowFlint", "give GrapplingHook", "key F11", "frames 1");
            // A bow row names the bow and its arrow together.
            Assert.Equal(new[] { "Yew Bow  +  Flint Arrow", "Bronze Sword", "Fists" }, Weapons());
            Run("set Weapon Types/Include Bows = false");
            Assert.Equal(new[] { "Bronze Sword", "Fists" }, Weapons());
            Run("set General/Include Grappling Hook = true");
            Assert.Contains("Grappling Hook", Weapons());
            Run("set Panel/Weapon Type = Bows");
            Assert.Equal(new[] { "Yew Bow  +  Flint Arrow" }, Weapons());
            // Clearing the kind and then turning Equal Skill on shows the default level 50.
            Run("set Panel/Weapon Type =", "set Panel/Equal Skill = true");
            Assert.Equal("Equal 50", Text("SkillButton/Label"));
            Run("set Panel/Equal Skill Level = 100");
            // At level 100: 32 × 0.925 = 29.6.
            Assert.Equal("<b>29.6</b>", Cell("Bronze Sword", "Hit").text);
            Run("set Columns/Show Block = false");
            // Hiding Block through the setting removes its header while the tome is open.
            Assert.DoesNotContain("H_Block", Run("show Headers"));
            Run("set Panel/Weapon List = All", "set General/Include Butcher Knife = true");
            Assert.Contains("Butcher Knife", Weapons());
            Run("set General/Include Fists = false", "set Weapon Types/Include Knives = false");
            Assert.DoesNotContain("Fists", Weapons());
            Assert.DoesNotContain("Adder Fang", Weapons());
            // The butcher knife follows its own switch, not Include Knives; a weapon of no kind follows Include Other.
            Assert.Contains("Butcher Knife", Weapons());
            Run("set Weapon Types/Include Other = false");
            // Includes reports false for SkillType.None once Include Other is off.
            Assert.False(TomeOfArmsMod.Includes(Skills.SkillType.None));
        }

        [Fact]
        public void FiguresFollowTheEnemysResistancesAndWeakSpots()
        {
            Run("give ClubOak 3", "give SwordBronze", "give KnifeFang", "give SpearFlint", "give StaffEmber", "give BowYew",
                "give ArrowFlint", "give AxeIron", "key F11");
            // With no enemy chop is left out: the axe's 28 slash only.
            Assert.Equal("28.0", Cell("Iron Axe", "Base").text);
            // The frames let the table refresh after the enemy changes.
            Run("set Panel/Selected Enemy = Bogshade", "frames 30");
            var hit = new Dictionary<string, string>
            {
                ["Oak Club"] = "25.2",                 // 42 blunt × 0.4, weak ×1.5
                ["Ember Staff"] = "20.4",              // (36 fire × 1.25 + 4 blunt × 1.5) × 0.4
                ["Bronze Sword"] = "6.4",              // 32 slash × 0.4, resisted ×0.5
                ["Adder Fang"] = "2.4",                // 12 slash × 0.4 × 0.5; poison immune
                ["Yew Bow  +  Flint Arrow"] = "3.8",   // (24 + 14) pierce × 0.4, very resistant ×0.25
                ["Flint Spear"] = "2.6",
            };
            foreach (var kv in hit) Assert.Equal("<b>" + kv.Value + "</b>", Cell(kv.Key, "Hit").text);
            Assert.Equal("3.9", Cell("Flint Spear", "Secondary").text);      // secondary ×1.5
            Assert.Equal("6", Cell("Oak Club", "Kill").text);                // 150 / 25.2, rounded up
            Assert.NotEqual(Cell("Oak Club", "Hit").color, Cell("Bronze Sword", "Hit").color);
            Run("set General/Advanced Tooltips = true", "hover Row");
            // The skull takes blunt very weak: 16.8 × 2.
            Assert.Contains("Weak spot: avg 33.6", Tip());
            Run("set Panel/Selected Enemy = Stonewarden", "frames 30");
            // Against Stonewarden the club still hits 25.2, but this enemy has no weak spot, so
            // that tooltip line goes.
            Assert.Equal("<b>25.2</b>", Cell("Oak Club", "Hit").text);
            Assert.Equal("48", Cell("Oak Club", "Kill").text);               // 1200 / 25.2
            Assert.DoesNotContain("Weak spot", Tip());
        }

        [Fact]
        public void FiguresFollowSkillQualityAndBlocking()
        {
            Run("give SwordBronze 4", "give SwordBronze", "key F11");
            // Two levels, two rows: 32 + 3 × 6 slash at level 4.
            Assert.Equal("50.0", Cell(Table.GetChild(0), "Base").text);
            Assert.Equal("32.0", Cell(Table.GetChild(1), "Base").text);
            // 50 × 0.4 = 20.0 at skill 0.
            Assert.Equal("<b>20.0</b>", Cell(Table.GetChild(0), "Hit").text);
            Assert.Equal("23.0", Cell(Table.GetChild(0), "Block").text);     // 14 + 3 × 3
            Assert.Equal("34.5", Cell(Table.GetChild(0), "Parry").text);     // ×1.5
            Assert.Equal("60.0", Cell(Table.GetChild(0), "Backstab").text);  // ×3
            // Swords and Blocking are both raised to 100, and the frames let the row update.
            Run("skill Swords 100", "skill Blocking 100", "frames 30");
            Assert.Equal("<b>46.3</b>", Cell(Table.GetChild(0), "Hit").text); // 50 × 0.925
            Assert.Equal("34.5", Cell(Table.GetChild(0), "Block").text);     // blocking skill raises it by half
            Assert.Equal("6.7", Cell(Table.GetChild(0), "Stamina").text);    // 10 less a third
        }
    }
}
