// Stand-in: the two HarmonyX-only calls that src/ makes, handed on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
