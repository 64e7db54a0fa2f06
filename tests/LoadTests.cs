/*
 * Issue 2: the plug-in loads through the stand-ins as the loader loads it, and a setting saved under an
 * old name is carried over.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TomeOfArms.Tests
{
    /// <summary>
    /// Each test starts from the host the base class has already brought up, with Out holding what
    /// that host wrote and ConfigText what it saved; the second test disposes that host and builds
    /// its own.
    /// </summary>
    public class LoadTests : HostTest
    {
        [Fact]
        public void LoadsBindsEverySettingRegistersCommandsAndAppliesEveryPatch()
        {
            string log = Out.ToString();
            Assert.Contains("Tome of Arms 0.1.0 loaded.", log);
            Assert.DoesNotContain("could not apply", log);
            string cfg = ConfigText;
            // Samples settings with their default values from several sections; the count below
            // then checks the total.
            foreach (string key in new[] { "Mod Enabled = true", "Open Tome = F11", "Pause While Open = true", "Include Fists = true",
                         "Include Fist Weapons = true", "Show Damage Per Stamina = true", "Equal Skill Level = 50",
                         "Weapon List = Carried", "Armor Sort Column = Slot", "Enemy Sort Column = Biome" })
                Assert.Contains(key, cfg);
            // Counts lines holding " = " that are not "#" comments, so exactly 50 settings are
            // bound; adding or removing one changes this number.
            Assert.Equal(50, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            // Both commands answer without the tome being opened; after logout, console tome still
            // answers and says why it cannot open.
            Assert.Contains("> Tome of Arms: recorded damage forgotten. Swing times are kept.", Run("console tome_forget"));
            Assert.Contains("> No character loaded.", Run("logout", "console tome"));

            // Every patch class took: each patched method of the game now reports the tome's state.
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // Entries are DeclaringType.Name plus the method name, so overloads share one entry
            // and one Contains covers all of them.
            foreach (string method in new[] { "Attack.OnAttackTrigger", "Attack.Start", "Character.FreezeFrame", "Humanoid.StartAttack",
                         "Character.RPC_Damage", "Character.ApplyDamage", "Character.Damage", "GameCamera.UpdateMouseCapture",
                         "PlayerController.InInventoryEtc", "ZInput.GetMouseScrollWheel", "TextInput.IsVisible", "Menu.Show", "ZNet.Shutdown" })
                Assert.Contains(method, patched);
        }

        [Fact]
        public void OldSettingNameIsCarriedOver()
        {
            // The first host is disposed before the file is overwritten, so the new host reads
            // only the old names.
            Host.Dispose();
            string cfg = Path.Combine(Root, "BepInEx", "config", TomeOfArmsMod.ModGuid + ".cfg");
            File.WriteAllText(cfg, "[General]\nShow Unarmed = false\nShow Fists = true\nShow Grappling Hook = true\n");
            Host = new Example.Host(Out, Root);
            // Show Unarmed's false reaches Include Fists even though Show Fists says true, and
            // Show Grappling Hook's true reaches Include Grappling Hook.
            Assert.False(TomeOfArmsMod.IncludeFists.Value);
            Assert.True(TomeOfArmsMod.IncludeGrapplingHook.Value);
            Assert.Contains("Include Fists = false", ConfigText);
            Assert.DoesNotContain("Show Unarmed", ConfigText);
        }
    }
}
