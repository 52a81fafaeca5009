/*
 * Two Harmony prefixes cut down on failures from Photon RPCs whose target view no longer exists.
 * The first runs before PhotonNetwork.ExecuteRpc. When the plugin setting is on, it skips listed
 * RPCs whose view is missing. The second runs before two RoundDirector extraction RPCs. It skips
 * them unless the view ID resolves to an object with an ExtractionPoint, and logs each skip at
 * debug level.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NortaVex
{
    [HarmonyPatch]
    internal static class NortaVexMissingViewRpcQuietPatch
    {
        /// <summary>
        /// Matching is ordinal, so case must agree exactly. Any RPC name not listed here still
        /// reaches ExecuteRpc even when its view is missing.
        /// </summary>
        private static readonly HashSet<string> AlranixNoisyMissingViewRpcs = new HashSet<string>(StringComparer.Ordinal)
        {
            "GrabLinkRPC",
            "GrabPointSyncRPC",
            "GrabStartedRPC",
            "GrabEndedRPC",
            "RPC_RequestEquip"
        };

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc");
        }

        /// <summary>
        /// Returning true lets ExecuteRpc run. Each early return below passes the call through when
        /// the plugin is absent or disabled, the keys are unavailable, the view ID isn't an int, or
        /// the view exists.
        /// </summary>
        private static bool Prefix(Hashtable rpcData)
        {
            if (NortaVexPlugin.Instance == null || !NortaVexPlugin.Instance.AlranixEnabled.Value)
            {
                return true;
            }

            if (!NortaVexRuntime.AlranixTryGetRpcHashtableKeys(out byte viewIdKey, out byte methodNameKey, out byte methodShortcutKey))
            {
                return true;
            }

            if (rpcData == null || !rpcData.ContainsKey(viewIdKey) || !(rpcData[viewIdKey] is int photonViewId))
            {
                return true;
            }

            if (PhotonNetwork.GetPhotonView(photonViewId) != null)
            {
                return true;
            }

            string rpcName = AlranixGetRpcMethodName(rpcData, methodNameKey, methodShortcutKey);
            // An unresolved or empty name also passes through.
            return string.IsNullOrEmpty(rpcName) || !AlranixNoisyMissingViewRpcs.Contains(rpcName);
        }

        private static string AlranixGetRpcMethodName(Hashtable rpcData, byte methodNameKey, byte methodShortcutKey)
        {
            // The shortcut index, which PUN sends as a byte, takes precedence over the name. An
            // index outside RpcList falls back to the name entry instead of failing.
            if (rpcData.ContainsKey(methodShortcutKey) && rpcData[methodShortcutKey] is byte rpcIndex)
            {
                List<string> rpcList = PhotonNetwork.PhotonServerSettings.RpcList;
                if (rpcIndex < rpcList.Count)
                {
                    return rpcList[rpcIndex];
                }
            }

            if (!rpcData.ContainsKey(methodNameKey))
            {
                return null;
            }

            // A name entry that isn't a string gives null, which the caller treats as
            // pass-through.
            return rpcData[methodNameKey] as string;
        }
    }

    [HarmonyPatch]
    internal static class NortaVexExtractionActivationGuardPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(RoundDirector), "RequestExtractionPointActivationRPC");
            yield return AccessTools.Method(typeof(RoundDirector), "ExtractionPointActivateRPC");
        }

        /// <summary>
        /// Harmony supplies whichever of the two targets is running, so one prefix serves both and
        /// names the right one in the log.
        /// </summary>
        private static bool Prefix(int photonViewID, MethodBase __originalMethod)
        {
            if (AlranixIsValidExtractionPointView(photonViewID))
            {
                return true;
            }

            string rpcName = __originalMethod?.Name ?? "unknown extraction activation RPC";
            NortaVexPlugin.Instance?.AlranixLog.LogDebug(
                $"NortaVex ignored {rpcName} for missing/stale extraction point PhotonView {photonViewID}.");
            return false;
        }

        internal static bool AlranixIsValidExtractionPointView(int photonViewID)
        {
            if (photonViewID <= 0)
            {
                return false;
            }

            PhotonView photonView = PhotonView.Find(photonViewID);
            // A view that exists but has no ExtractionPoint is rejected as well.
            return photonView != null && photonView.gameObject != null && photonView.GetComponent<ExtractionPoint>() != null;
        }
    }
}
