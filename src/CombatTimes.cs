/*
 * Harmony hooks on the game's attack, freeze and strike methods feed SwingTimes with the local
 * player's combat events. A StartAttack prefix records whether the swing is secondary, and the
 * Start postfix passes that flag on, along with the weapon, chain level and draw. The
 * OnAttackTrigger postfix counts blows, and the FreezeFrame postfix counts landed hits that mark a
 * swing as connected.
 */
using System;
using HarmonyLib;

namespace TomeOfArms
{
    /// <summary>
    /// Every trigger is passed on, but SwingTimes.OnStrike only counts the ones from the attack it
    /// is currently following.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class Attack_OnAttackTrigger_SwingTimes
    {
        [HarmonyPostfix]
        private static void Postfix(Attack __instance)
        {
            SwingTimes.OnStrike(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "FreezeFrame")]
    internal static class Character_FreezeFrame_SwingTimes
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Freezes on other characters are ignored, so only the player's own landed blows mark
            // a swing as connected.
            if (__instance != null && __instance == Player.m_localPlayer)
                SwingTimes.OnFreeze();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Humanoid_StartAttack_SwingTimes
    {
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // The prefix runs before Start, so the flag is already set when the Start postfix
            // below reads it.
            if (__instance != null && __instance == Player.m_localPlayer)
                SwingTimes.StartingSecondary = secondaryAttack;
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class Attack_Start_SwingTimes
    {
        private static bool _complained;

        [HarmonyPostfix]
        private static void Postfix(Attack __instance, bool __result, Humanoid character, ItemDrop.ItemData weapon,
                                    float attackDrawPercentage, int ___m_currentAttackCainLevel)
        {
            // Attacks that failed to start, and attacks by anyone but the local player, are never
            // timed.
            if (!__result || weapon == null || character == null || character != Player.m_localPlayer)
                return;
            try
            {
                SwingTimes.OnAttackStarted(Player.m_localPlayer, __instance, weapon, ___m_currentAttackCainLevel,
                                           attackDrawPercentage, SwingTimes.StartingSecondary);
            }
            catch (Exception error)
            {
                // Only the first failure is logged, so an error repeated on every swing cannot
                // flood the log.
                if (_complained)
                    return;
                _complained = true;
                TomeOfArmsMod.Log.LogWarning(string.Format("Tome of Arms could not time a swing: {0}", error));
            }
        }
    }
}
