/*
 * Harmony patches hand game events to NortaVexPlugin.Runtime and can veto some of the game's own
 * methods. A prefix that returns false makes Harmony skip the original method. The runtime calls
 * are null-conditional with a fallback of false, so the game runs unchanged while Runtime is null.
 * The grab patches share one check and drop grab RPCs whose player view id does not resolve to a
 * PhotonView carrying a PhysGrabber.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NortaVex;

[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
internal static class NortaVexLevelGeneratorPatch
{
    /// <summary>
    /// PlayerSpawn is skipped only when Runtime exists and reports that it handled the spawn. A
    /// null Runtime gives false, so the original runs.
    /// </summary>
    private static bool Prefix() => !(NortaVexPlugin.Runtime?.AlranixTryHandleLateJoinSpawn() ?? false);
}

[HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
internal static class NortaVexPlayerEnteredPatch
{
    /// <summary>
    /// As a postfix, this runs after NetworkManager's own OnPlayerEnteredRoom has finished with the
    /// new player.
    /// </summary>
    private static void Postfix(Player newPlayer)
    {
        NortaVexPlugin.Runtime?.AlranixHandlePlayerEntered(newPlayer);
    }
}

[HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
internal static class NortaVexPlayerLeftPatch
{
    private static void Postfix(Player otherPlayer)
    {
        NortaVexPlugin.Runtime?.AlranixHandlePlayerLeft(otherPlayer);
    }
}

[HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
internal static class NortaVexLobbyStartPatch
{
    private static void Postfix()
    {
        // This runs after the original ButtonStart, so the refresh comes after whatever the lobby
        // start changed. The log line is written after the refresh call.
        NortaVexPlugin.Runtime?.AlranixForceJoinabilityRefresh(true);
        NortaVexPlugin.Instance?.AlranixLog.LogInfo(
            "NortaVex reopened the room immediately after the host pressed Start.");
    }
}

[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class NortaVexChangeLevelPatch
{
    /// <summary>
    /// Harmony injects arguments by parameter name, so these names must match ChangeLevel's own
    /// parameters. __instance is the RunManager being patched.
    /// </summary>
    private static bool Prefix(
        RunManager __instance,
        bool _completedLevel,
        bool _levelFailed,
        RunManager.ChangeLevelType _changeLevelType)
    {
        // A true result means the runtime deferred the level change, so ChangeLevel is cancelled
        // for this call.
        return !(NortaVexPlugin.Runtime?.AlranixTryDelaySceneChange(
            __instance, _completedLevel, _levelFailed, _changeLevelType) ?? false);
    }

    /// <summary>
    /// Harmony still runs postfixes when a prefix skips the original. This handler is therefore
    /// also reached for changes the prefix just delayed.
    /// </summary>
    private static void Postfix(RunManager __instance, RunManager.ChangeLevelType _changeLevelType)
    {
        NortaVexPlugin.Runtime?.AlranixHandleChangeLevelCompleted(__instance, _changeLevelType);
    }
}

/// <summary>
/// Every grab RPC prefix below calls this shared check. Its result becomes the prefix's return
/// value, so false drops the RPC.
/// </summary>
internal static class NortaVexGrabGuard
{
    /// <summary>
    /// Ids of zero or less are rejected without a lookup. For example, 0 logs and returns false.
    /// Any other id passes only if PhotonView.Find returns a view that has a PhysGrabber component.
    /// rpcName is used only in the debug messages.
    /// </summary>
    internal static bool TryResolveGrabber(int playerPhotonId, string rpcName)
    {
        if (playerPhotonId <= 0)
        {
            NortaVexPlugin.Instance?.AlranixLog.LogDebug(
                $"NortaVex ignored {rpcName} because it referenced an invalid player grabber view id.");
            return false;
        }

        PhotonView playerView = PhotonView.Find(playerPhotonId);
        // Unity's overloaded null comparison also treats destroyed objects as null, so a view that
        // is being torn down fails this check.
        if (playerView != null && playerView.GetComponent<PhysGrabber>() != null)
        {
            return true;
        }

        NortaVexPlugin.Instance?.AlranixLog.LogDebug(
            $"NortaVex ignored {rpcName} because player grabber view {playerPhotonId} is not available on the host yet.");
        return false;
    }
}

/// <summary>
/// The explicit parameter type array selects exactly one GrabLinkRPC overload for Harmony to patch.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObject), "GrabLinkRPC", new[]
{
    typeof(int),
    typeof(int),
    typeof(Vector3),
    typeof(Vector3),
    typeof(Vector3)
})]
internal static class NortaVexPhysGrabObjectGrabLinkPatch
{
    // The parameter name playerPhotonID must match the RPC's own parameter for Harmony to pass it
    // in.
    private static bool Prefix(PhysGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"PhysGrabObject.GrabLinkRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabPointSyncRPC", new[]
{
    typeof(int),
    typeof(Vector3)
})]
internal static class NortaVexPhysGrabObjectGrabPointSyncPatch
{
    private static bool Prefix(PhysGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"PhysGrabObject.GrabPointSyncRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabStartedRPC", new[]
{
    typeof(int),
    typeof(PhotonMessageInfo)
})]
internal static class NortaVexPhysGrabObjectGrabStartedPatch
{
    private static bool Prefix(PhysGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"PhysGrabObject.GrabStartedRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC", new[]
{
    typeof(int)
})]
internal static class NortaVexPhysGrabObjectGrabPlayerAddPatch
{
    // This RPC names its id photonViewID, so the prefix uses that name. The value is still checked
    // as a player grabber view id.
    private static bool Prefix(PhysGrabObject __instance, int photonViewID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            photonViewID,
            $"PhysGrabObject.GrabPlayerAddRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerRemoveRPC", new[]
{
    typeof(int)
})]
internal static class NortaVexPhysGrabObjectGrabPlayerRemovePatch
{
    private static bool Prefix(PhysGrabObject __instance, int photonViewID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            photonViewID,
            $"PhysGrabObject.GrabPlayerRemoveRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "GrabEndedRPC", new[]
{
    typeof(int),
    typeof(PhotonMessageInfo)
})]
internal static class NortaVexPhysGrabObjectGrabEndedPatch
{
    // Grab-end messages go through the same check, so an end message for an unresolved grabber is
    // dropped like the other grab RPCs.
    private static bool Prefix(PhysGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"PhysGrabObject.GrabEndedRPC on {__instance.name}");
    }
}

/// <summary>
/// StaticGrabObject's GrabLinkRPC takes a different parameter list than PhysGrabObject's, so its
/// signature is listed separately.
/// </summary>
[HarmonyPatch(typeof(StaticGrabObject), "GrabLinkRPC", new[]
{
    typeof(int),
    typeof(Vector3)
})]
internal static class NortaVexStaticGrabObjectGrabLinkPatch
{
    private static bool Prefix(StaticGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"StaticGrabObject.GrabLinkRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(StaticGrabObject), "GrabPointSyncRPC", new[]
{
    typeof(int),
    typeof(Vector3)
})]
internal static class NortaVexStaticGrabObjectGrabPointSyncPatch
{
    private static bool Prefix(StaticGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"StaticGrabObject.GrabPointSyncRPC on {__instance.name}");
    }
}

/// <summary>
/// This overload takes only the player id, unlike PhysGrabObject's GrabStartedRPC, which also takes
/// a PhotonMessageInfo.
/// </summary>
[HarmonyPatch(typeof(StaticGrabObject), "GrabStartedRPC", new[]
{
    typeof(int)
})]
internal static class NortaVexStaticGrabObjectGrabStartedPatch
{
    private static bool Prefix(StaticGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"StaticGrabObject.GrabStartedRPC on {__instance.name}");
    }
}

[HarmonyPatch(typeof(StaticGrabObject), "GrabEndedRPC", new[]
{
    typeof(int)
})]
internal static class NortaVexStaticGrabObjectGrabEndedPatch
{
    // This guards the last StaticGrabObject grab RPC, using the same rejection rules as the
    // PhysGrabObject patches.
    private static bool Prefix(StaticGrabObject __instance, int playerPhotonID)
    {
        return NortaVexGrabGuard.TryResolveGrabber(
            playerPhotonID,
            $"StaticGrabObject.GrabEndedRPC on {__instance.name}");
    }
}
