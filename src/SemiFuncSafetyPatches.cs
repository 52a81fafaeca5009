/*
 * Harmony prefixes let the plugin runtime replace the all-in-truck check and handle
 * self-destruction; a false return skips the original.
 */
using HarmonyLib;

namespace NortaVex;

[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayersAllInTruck))]
internal static class NortaVexPlayersAllInTruckPatch {
    static bool Prefix(ref bool __result) {
        // A handled check supplies the result; otherwise, or with no runtime, the original runs.
        if (NortaVexPlugin.Runtime?.AlranixTryEvaluatePlayersAllInTruck(out var allInTruck) ?? false)
        {
            __result = allInTruck;
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.PlayerSelfDestruction))]
internal static class NortaVexPlayerSelfDestructionPatch {
    static bool Prefix(TruckScreenText __instance) {
        return !(NortaVexPlugin.Runtime?.AlranixTryHandlePlayerSelfDestruction(__instance) ?? false);
    }
}
