/*
 * Issue 4: the tome opens, moves and closes, with its tabs, its pause and the patches that hold while it
 * is open, all driven through the example host on the stand-in world.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace TomeOfArms.Tests
{
    /// <summary>
    /// Each test drives the host through Run command strings and then checks TomePanel.IsOpen, the
    /// game's pause, cursor and menu state, the shown object tree or the saved ConfigText.
    /// </summary>
    public class PanelTests : HostTest
    {
        /// <summary>
        /// Evaluated on each access, so after Restart it finds whatever panel the new host built.
        /// </summary>
        private static RectTransform Panel => (RectTransform)Example.Host.Find("TomeOfArms_Panel").transform;

        /// <summary>The pause glyph as painted: off, paused or refused (the slash over it).</summary>
        private string Glyph()
        {
            string shown = Run("show PauseToggle");
            // The state comes from the green channel of the toggle's first child image: within
            // 0.01 of 0.60, 0.63 or 0.45 it reads off, paused or refused, and any other value
            // gives "?", so an unexpected colour fails the comparison.
            float g = Example.Host.Find("PauseToggle").transform.GetChild(0).GetComponent<UnityEngine.UI.Image>().color.g;
            string state = Math.Abs(g - 0.60f) < 0.01f ? "off" : Math.Abs(g - 0.63f) < 0.01f ? "paused" : Math.Abs(g - 0.45f) < 0.01f ? "refused" : "?";
            // The show output lists one Bar line per painted bar; with three of them the slash is
            // drawn, so a refused toggle with three bars returns "refused+slash".
            int bars = shown.Split('\n').Count(l => l.Trim() == "Bar");
            return bars == 3 ? state + "+slash" : state;
        }

        [Fact]
        public void OpenKeyAndCrossOpenAndCloseAndEscapeClosesOneLayerAtATime()
        {
            Run("give SwordBronze", "key F11");
            Assert.True(TomePanel.IsOpen);
            Assert.Contains("Weapon: Bronze Sword", Run("show"));
            // A frame passes before the second F11, as one would between two real presses.
            Run("frames 1", "key F11");
            Assert.False(TomePanel.IsOpen);
            // The Close button closes the tome just as the key does.
            Run("key F11", "frames 1", "click Close");
            Assert.False(TomePanel.IsOpen);

            Run("key F11", "frames 1");
            // Each pair opens one layer over the tome and names that layer's object; Escape must
            // shut only the layer and leave the tome open, so the layers are checked one at a
            // time.
            foreach (var (open, layer) in new[] { ("click Gear", "TomeOfArms_Gear"), ("click Level right", "TomeOfArms_TryPopup"),
                         ("click H_Hit right", "TomeOfArms_Columns"), ("click SourceButton", "TomeOfArms_Sources"),
                         ("click SkillButton", "TomeOfArms_BoxMenu"), ("click EnemyButton", "EnemyPicker") })
            {
                // The leading newline makes the match start at the layer name at the beginning of
                // a line, not partway through another name.
                Assert.Contains("\n" + layer, "\n" + Run(open, "show " + layer));
                // After Escape, show throws for the now inactive layer, and the message names it.
                Assert.Contains("no active object " + layer, Assert.Throws<ArgumentException>(() => Run("key Escape", "show " + layer)).Message);
                Assert.True(TomePanel.IsOpen, layer);
            }
            // With no layer left above it, one more Escape closes the tome itself.
            Run("key Escape");
            Assert.False(TomePanel.IsOpen);
        }

        [Fact]
        public void OpenKeyIsLeftToChatConsolePromptAndTomeFields()
        {
            // Chat focus, a visible console and the text prompt each take the keyboard in turn;
            // F11 must not open the tome under any of them, and each is cleared before the next
            // one is tried.
            Chat.instance.m_focused = true;
            Run("key F11");
            Chat.instance.m_focused = false;
            global::Console.instance.m_visible = true;
            Run("key F11");
            global::Console.instance.m_visible = false;
            TextInput.instance.m_panel.SetActive(true);
            Run("key F11");
            TextInput.instance.m_panel.SetActive(false);
            Assert.False(TomePanel.IsOpen);

            // While the enemy search has the keyboard the key does not close the tome; with Mod Enabled off it does nothing.
            Run("key F11", "frames 1", "click EnemyButton", "type Search mo", "key F11");
            // Typing in the enemy search holds the keyboard, so the F11 typed there leaves the
            // tome open.
            Assert.True(TomePanel.IsOpen);
            Run("set General/Mod Enabled = false");
            // Switching Mod Enabled off closes an open tome, and afterwards F11 does nothing.
            Assert.False(TomePanel.IsOpen);
            Run("key F11");
            Assert.False(TomePanel.IsOpen);
        }

        [Fact]
        public void ConsoleTomeTogglesOrSaysWhyNot()
        {
            // Opening through the console prints nothing; only a refusal produces a message.
            Assert.Equal("", Run("console tome"));
            Assert.True(TomePanel.IsOpen);
            Run("console tome");
            Assert.False(TomePanel.IsOpen);
            Assert.Contains("> Tome of Arms is switched off.", Run("set General/Mod Enabled = false", "console tome"));
            Assert.False(TomePanel.IsOpen);
            Run("set General/Mod Enabled = true", "console tome");
            Assert.True(TomePanel.IsOpen);
            // Logging out closes the tome and lets go of its pause; then there is no character to open it for.
            Assert.Contains("> No character loaded.", Run("logout", "console tome"));
            Assert.False(TomePanel.IsOpen);
            // The pause the tome took is released on logout along with the tome.
            Assert.False(Game.IsPaused());
        }

        [Fact]
        public void GameChecksGiveWayWhileOpen()
        {
            // Pause is off, so the game keeps running and only the patched checks below change
            // when the tome opens.
            Run("set General/Pause While Open = false");
            var controller = World.Player.GetComponent<PlayerController>();
            GameObject hud = Example.Host.Find("Hud");
            // The same scroll is repeated once the tome is open; the camera distance must still be
            // 3 after both.
            EngineHost.Scroll(hud, new Vector2(0, 1));
            Assert.Equal(3f, GameCamera.instance.m_distance);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(controller.InInventoryEtc());

            Run("console tome");
            // Opening frees and shows the cursor and makes the controller report InInventoryEtc as
            // true.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.True(controller.InInventoryEtc());
            EngineHost.Scroll(hud, new Vector2(0, 1));
            Assert.Equal(3f, GameCamera.instance.m_distance);
            // TextInput.IsVisible turns true only while the enemy search holds the keyboard;
            // Escape and three frames give the keyboard back.
            Assert.False(TextInput.IsVisible());
            Run("click EnemyButton", "type Search mo");
            Assert.True(TextInput.IsVisible());
            Run("key Escape", "frames 3");
            Assert.False(TextInput.IsVisible());

            Menu.instance.Show();
            // Menu.Show is held back while the tome is open.
            Assert.False(Menu.IsVisible());
            // The Escape that closes the tome, and the one on the frame after, leave the game's menu shut.
            Run("key Escape", "key Escape");
            Assert.False(TomePanel.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(controller.InInventoryEtc());
            // Once a frame has passed after the tome closed, Escape opens the game's menu again.
            Run("frames 1", "key Escape");
            Assert.True(Menu.IsVisible());
        }

        [Fact]
        public void TabsSwitchAndTheTomeReopensOnTheSavedOne()
        {
            // Clicking a tab underlines it and writes Tab to the config at once.
            Run("console tome", "click TabArmor");
            Assert.Contains("Underline", Run("show TabArmor"));
            Assert.DoesNotContain("Underline", Run("show TabWeapons"));
            Assert.Contains("Tab = Armor", ConfigText);
            Run("click TabEnemies");
            string shown = Run("show");
            // The Enemies tab shows its own caption and has no Skill button, which the Weapons tab
            // has.
            Assert.Contains("EnemiesWeaponCaption", shown);
            Assert.DoesNotContain("SkillButton", shown);
            Assert.Contains("Tab = Enemies", ConfigText);

            // The new host reads Tab = Enemies back, so the tome reopens on that tab.
            Restart();
            Run("console tome");
            Assert.Contains("Underline", Run("show TabEnemies"));
            Run("click TabWeapons");
            Assert.Contains("SkillButton", Run("show"));
            Assert.Contains("Tab = Weapons", ConfigText);
        }

        [Fact]
        public void MoverMovesGripResizesAndBothAreRestored()
        {
            Run("give SwordBronze", "console tome");
            // Every later expected size and position is built from these two values.
            Vector2 size = Panel.sizeDelta, at = Panel.anchoredPosition;
            // Dragging the mover by (100, -50) moves the panel, leaves its size alone and saves
            // the new position.
            Run("drag Mover 100 -50");
            Assert.Equal(at + new Vector2(100, -50), Panel.anchoredPosition);
            Assert.Equal(size, Panel.sizeDelta);
            Assert.Contains($"Panel Position = {at.x + 100}, {at.y - 50}", ConfigText);

            // Widening turns Auto Width off and leaves Auto Height on; the top-left corner stays put.
            Run("drag Grip 200 0", "frames 30");
            // The width grows by 200, and the anchored x also moves 200 while y keeps the -50 from
            // the mover.
            Assert.Equal(size + new Vector2(200, 0), Panel.sizeDelta);
            Assert.Equal(at + new Vector2(200, -50), Panel.anchoredPosition);
            Assert.Contains("Auto Width = false", ConfigText);
            Assert.Contains("Auto Height = true", ConfigText);
            // Dragging down 100 turns Auto Height off; compared with the start, size grows by
            // (200, 100) and position moves by (200, -100), so this drag moved the panel down
            // another 50.
            Run("drag Grip 0 -100");
            Assert.Contains("Auto Height = false", ConfigText);
            size += new Vector2(200, 100);
            at += new Vector2(200, -100);
            Assert.Equal(size, Panel.sizeDelta);
            Assert.Contains($"Panel Size = {size.x}, {size.y}", ConfigText);

            // The tome is closed and the host restarted; size and position both come back from the
            // config.
            Run("console tome");
            Restart();
            Run("give SwordBronze", "console tome");
            Assert.Equal(size, Panel.sizeDelta);
            Assert.Equal(at, Panel.anchoredPosition);
        }

        [Fact]
        public void PauseWhileOpenPausesTheGameAndItsToggleShowsIt()
        {
            // Pause While Open is true by default, so opening pauses: timeScale is 0 and the glyph
            // reads paused.
            Run("console tome");
            Assert.True(Game.IsPaused());
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("paused", Glyph());
            // The toggle works live: it unpauses at once and saves false, and a second click
            // pauses again.
            Run("click PauseToggle");
            Assert.False(Game.IsPaused());
            Assert.Contains("Pause While Open = false", ConfigText);
            Assert.Equal("off", Glyph());
            Run("click PauseToggle");
            Assert.True(Game.IsPaused());
            Assert.Equal("paused", Glyph());
            // Close releases the pause and puts timeScale back to 1.
            Run("click Close");
            Assert.False(Game.IsPaused());
            Assert.Equal(1f, Time.timeScale);

            // Refused, by other players or by the server: open and unpaused, and the glyph says so.
            World.OtherPlayers = 1;
            // With another player present the tome opens unpaused and shows refused with the
            // slash.
            Run("console tome");
            Assert.True(TomePanel.IsOpen);
            Assert.False(Game.IsPaused());
            Assert.Equal("refused+slash", Glyph());
            // Once the game allows it the pause is taken after all.
            World.OtherPlayers = 0;
            // Thirty frames after the other player leaves, the pause has been taken, so the tome
            // keeps asking while it is open.
            Run("frames 30");
            Assert.True(Game.IsPaused());
            Assert.Equal("paused", Glyph());
            Run("console tome");
            // PauseRefused gives the same refused display by a different route than another player
            // does.
            World.PauseRefused = true;
            Run("console tome");
            Assert.True(TomePanel.IsOpen);
            Assert.False(Game.IsPaused());
            Assert.Equal("refused+slash", Glyph());
        }

        [Fact]
        public void APauseTheTomeDidNotTakeIsLeftAlone()
        {
            // Escape opens the game's own menu, which pauses; opening and closing the tome over it
            // must leave that pause in place.
            Run("key Escape");
            Assert.True(Menu.IsVisible() && Game.IsPaused());
            Run("console tome", "frames 2", "console tome");
            Assert.True(Game.IsPaused());
            // A pause the tome took itself is let go when the plug-in is switched off.
            Run("key Escape", "frames 1", "console tome");
            Assert.False(Menu.IsVisible());
            Assert.True(Game.IsPaused());
            Run("set General/Mod Enabled = false");
            Assert.False(Game.IsPaused());
        }

        [Fact]
        public void AFailedBuildSaysSoOnTheHudAndIsTriedAgain()
        {
            // The prompt panel is kept so it can be put back; while it is null the build fails,
            // the HUD says so and the log names the prompt.
            GameObject prompt = TextInput.instance.m_panel;
            TextInput.instance.m_panel = null;
            string said = Run("key F11");
            Assert.Contains("[hud] The Tome of Arms could not be opened; see the log.", said);
            Assert.Contains("text prompt is not available", said);
            Assert.False(TomePanel.IsOpen);
            TextInput.instance.m_panel = prompt;
            // With the panel restored, the next F11 builds and opens the tome, so a failed build
            // is tried again.
            Run("frames 1", "key F11");
            Assert.True(TomePanel.IsOpen);
        }
    }
}
