// Stand-in for the one member of the loader's Harmony build that Lib.Harmony lacks: PatchAll for
// a single patch class, handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
