// Stand-in for HarmonyX's rule that a class processor made for a type with no Harmony attributes patches
// nothing; Lib.Harmony would run such a type's methods named Prepare, Cleanup and the like as patch callbacks.
// The loader applies it once, before it makes the first plug-in.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXClassProcessor
    {
        private static bool _applied;

        public static void Apply()
        {
            if (_applied) return;
            _applied = true;
            new Harmony("HarmonyX.ClassProcessor").Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                prefix: new HarmonyMethod(typeof(HarmonyXClassProcessor), nameof(Annotated)));
        }

        private static bool Annotated(Type ___containerType, ref List<MethodInfo> __result)
        {
            __result = null;
            return HarmonyMethodExtensions.GetFromType(___containerType).Count > 0;
        }
    }
}
