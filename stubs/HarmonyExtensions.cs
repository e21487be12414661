// Stand-in for the loader's Harmony fork: it has Harmony.PatchAll(Type), which Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // The patch classes carry their targets on each method's [HarmonyPatch] attributes.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
