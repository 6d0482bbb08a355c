// Stand-in for HarmonyX, the Harmony fork that BepInEx ships: its PatchAll(Type) overload, handed on
// to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
