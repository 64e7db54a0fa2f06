/*
 * Harmony patches that change the game's pointer, input and menu checks while the panel is open,
 * and clear per-session state on logout. Postfixes overwrite the result after the game has
 * computed it. The Menu.Show prefix skips the original whenever it returns false.
 */
using HarmonyLib;
using UnityEngine;

namespace TomeOfArms
{
    internal static class PanelPointer
    {
        /// <summary>
        /// Both must hold, so with no local player the pointer and character patches change
        /// nothing.
        /// </summary>
        internal static bool Wanted { get { return TomePanel.IsOpen && Player.m_localPlayer != null; } }
    }

    // The game keeps the camera look and closes its own menu while an inventory
    // view is open. Hold the cursor free for the panel only, and give it back on
    // close (the world's Menu then re-locks through its normal Show/Hide).
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GameCamera_UpdateMouseCapture_Panel
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!PanelPointer.Wanted)
                return;
            // Runs after the game's own capture update on every call, so the game's lock is
            // overridden each time.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    internal static class PlayerController_InInventoryEtc_Panel
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (PanelPointer.Wanted)
                __result = true;    // character stays still, no "in" animation
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ZInput_GetMouseScrollWheel_Panel
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            if (__result != 0f && TomePanel.IsOpen)
                __result = 0f;      // no build-piece / billboard rotate (also covers looping scroll)
        }
    }

    // The panel's filter box counts as open text input (shows free cursor)
    // and while typing, skill/hotkey keys reach it instead of the game.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class TextInput_IsVisible_Search
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (!__result && TomePanel.Typing)
                __result = true;
        }
    }

    // Tab / Escape close a game menu by calling Menu.Show() again, which would
    // reopen it in the same frame. Keep it closed while our panel is open or has just closed.
    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class Menu_Show_Panel
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning false skips the game's Show entirely.
            return !TomePanel.IsOpen && !TomePanel.JustClosed;
        }
    }

    // Logging out keeps the MonoBehaviour, so drop everything per-session here.
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNet_Shutdown_Panel
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // As a prefix, all of this runs before the network shutdown itself.
            TomePanel.Close();
            TomePause.Release();
            // Saved before the caches are cleared: the report written after the damage log refills them.
            SwingTimes.SaveIfDue(true);
            DamageLog.SaveIfDue(true);
            UsedWeapons.SaveIfDue(true);
            Bestiary.Reset();
            SkillOverride.ClearAll();
            LevelOverride.ClearAll();
            WeaponCatalog.Reset();
            Wardrobe.Reset();
        }
    }
}
