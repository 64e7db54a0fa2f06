// Stand-in for HarmonyX's one call that Lib.Harmony lacks: Harmony.UnpatchSelf(), which removes only the
// patches this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
