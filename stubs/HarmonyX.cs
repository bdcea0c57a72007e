// Shim for the two HarmonyX calls that the plug-in makes (HarmonyX ships with BepInEx and is not served
// here): each hands on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXShim
    {
        /// <summary>Applies the [HarmonyPatch] methods declared in that type.</summary>
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
