/*
 * Harmony patches on Character that feed the damage log from the game's own damage path. The
 * RPC_Damage prefix hands the resolving hit to BeginHit, and its postfix always calls EndHit.
 * Inside it, the ApplyDamage patches compare health before and after and pass the difference to
 * Landed. The Damage prefix reports a player's hit on a creature owned elsewhere as unseen. Every
 * patch catches its own exceptions, so the game's method still runs.
 */
using System;
using HarmonyLib;

namespace TomeOfArms
{
    /// <summary>
    /// Records what each weapon actually did, from the game's own numbers rather than from a
    /// reading of it. Three patches on three facts:
    ///
    ///   RPC_Damage       the hit is about to resolve HERE: who struck whom, with what, and the
    ///                    state of the target as it arrives.
    ///   ApplyDamage      the health it actually removed, which is the only damage a hit does.
    ///   Damage           a hit the local player sends at a creature this machine does not own.
    ///
    /// Only creatures that are neither players nor tamed count.
    /// </summary>
    internal static class DamageLogGuard
    {
        private static bool _complained;

        internal static void Complain(Exception e)
        {
            // Only the first exception is logged, so a fault repeated on every hit gives one
            // warning.
            if (_complained) return;
            _complained = true;
            TomeOfArmsMod.Log.LogWarning("Tome of Arms could not record a hit: " + e);
        }

        /// <summary>
        /// mustOwn is true for a hit resolved on this machine and false for one that is sent to
        /// another owner.
        /// </summary>
        internal static bool Ours(Character creature, bool mustOwn)
        {
            if (creature == null) return false;

            // Damage on a player is not a weapon's measurement against an enemy.
            if (creature.IsPlayer()) return false;

            // Nor is damage on a tamed creature.
            if (creature.IsTamed()) return false;

            ZNetView znv = creature.GetComponent<ZNetView>();
            // A creature without a valid network view is never counted.
            if (znv == null || !znv.IsValid()) return false;
            return znv.IsOwner() == mustOwn;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPCDamage_DamageLog
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit, float ___m_backstabTime)
        {
            try
            {
                if (hit == null) return;

                if (!DamageLogGuard.Ours(__instance, true)) return;
                DamageLog.BeginHit(__instance, hit, ___m_backstabTime);
            }
            catch (Exception e) { DamageLogGuard.Complain(e); }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs even when the prefix recorded nothing, so no hit state survives into the next
            // RPC_Damage.
            try { DamageLog.EndHit(); }
            catch (Exception e) { DamageLogGuard.Complain(e); }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_DamageLog
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, ref float __state)
        {
            // A negative state tells the postfix the creature is not one to count.
            __state = -1f;
            try
            {
                if (DamageLogGuard.Ours(__instance, true)) __state = __instance.GetHealth();
            }
            catch (Exception e) { DamageLogGuard.Complain(e); }
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit, float __state, float ___m_backstabTime)
        {
            if (__state < 0f || __instance == null) return;
            try
            {
                // Health before minus health after: 100 down to 70 gives 30. Nothing is reported
                // unless health actually fell.
                float lost = __state - __instance.GetHealth();
                if (lost > 0f) DamageLog.Landed(__instance, hit, lost, ___m_backstabTime);
            }
            catch (Exception e) { DamageLogGuard.Complain(e); }
        }
    }

    /// <summary>
    /// A hit the local player deals to a creature whose owner is another machine. It is resolved
    /// there, so here it is only counted as an unseen hit against the weapon and the enemy.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Character_Damage_DamageLog
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Checked first, so only the local player's hits reach the ownership test.
                if (hit == null || !DamageLog.IsMine(hit)) return;
                // Passing false means only creatures this machine does not own are counted here;
                // owned ones are resolved through RPC_Damage.
                if (!DamageLogGuard.Ours(__instance, false)) return;
                DamageLog.SentUnseen(__instance, hit);
            }
            catch (Exception e) { DamageLogGuard.Complain(e); }
        }
    }
}
