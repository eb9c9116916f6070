/*
 * Stand-in for the one call of the game's Harmony fork (HarmonyX) that the served Lib.Harmony lacks:
 * PatchAll for a single class. It hands on to Lib.Harmony's class processor, which does the patching.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllType
    {
        /// <summary>Applies the patches that the class's Harmony attributes describe.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
