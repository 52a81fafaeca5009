/*
 * Skips the extraction activation RPC when the runtime blocks the view ID; a null runtime lets it
 * run.
 */
using HarmonyLib;

namespace NortaVex;

[HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.RequestExtractionPointActivationRPC))]
internal static class NortaVexExtractionActivationPatch
{
    static bool Prefix(int photonViewID)
    {
        return !(NortaVexPlugin.Runtime?.AlranixTryBlockInvalidExtractionActivation(photonViewID) ?? false);
    }
}
