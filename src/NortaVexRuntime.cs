using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGamesPhotonHashtable = ExitGames.Client.Photon.Hashtable;
using PhotonSendOptions = ExitGames.Client.Photon.SendOptions;

namespace NortaVex;

internal sealed class NortaVexRuntime : MonoBehaviour
{
    /// <summary>
    /// All timers here use unscaled time, so pausing or slow motion does not stretch the timeouts.
    /// </summary>
    private const float AlranixJoinabilityRefreshInterval = 1f;
    private const float AlranixSupportAuditInterval = 1f;
    private const float AlranixWaitingAnchorRadiusBase = 1.3f;
    private const float NortaVexReadyHoldTime = 0.2f;
    private const float NortaVexMinimumIdentityTime = 0.5f;
    private const float AlranixLiveJoinUpdateLevelDelay = 2.0f;
    private const float AlranixLiveJoinGenerateDoneDelay = 3.5f;
    private const float AlranixLiveJoinReplayDelay = 4.5f;

    private static readonly FieldInfo AlranixGameManagerConnectRandomField = AccessTools.Field(typeof(GameManager), "connectRandom");
    private static readonly FieldInfo AlranixPlayerAvatarSpawnedField = AccessTools.Field(typeof(PlayerAvatar), "spawned");
    private static readonly FieldInfo AlranixPlayerAvatarDeathHeadField = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo AlranixPlayerAvatarTumbleField = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    private static readonly FieldInfo AlranixPlayerDeathHeadPhysGrabObjectField = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");
    private static readonly FieldInfo AlranixPlayerDeathHeadSetupField = AccessTools.Field(typeof(PlayerDeathHead), "setup");
    private static readonly FieldInfo AlranixPlayerTumblePhysGrabObjectField = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
    private static readonly FieldInfo AlranixPlayerTumbleSetupField = AccessTools.Field(typeof(PlayerTumble), "setup");
    private static readonly FieldInfo AlranixPlayerAvatarSteamIdField = AccessTools.Field(typeof(PlayerAvatar), "steamID");
    private static readonly FieldInfo AlranixPlayerAvatarPlayerNameField = AccessTools.Field(typeof(PlayerAvatar), "playerName");
    private static readonly FieldInfo AlranixPlayerAvatarLevelAnimationCompletedField = AccessTools.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
    private static readonly FieldInfo AlranixRunManagerGameOverField = AccessTools.Field(typeof(RunManager), "gameOver");
    private static readonly FieldInfo AlranixRunManagerPunField = AccessTools.Field(typeof(RunManager), "runManagerPUN");
    private static readonly FieldInfo AlranixRunManagerPunPhotonViewField = AccessTools.Field(typeof(RunManagerPUN), "photonView");
    private static readonly FieldInfo AlranixLevelGeneratorPhotonViewField = AccessTools.Field(typeof(LevelGenerator), "PhotonView");
    private static readonly FieldInfo AlranixLevelGeneratorDeathHeadPrefabField = AccessTools.Field(typeof(LevelGenerator), "PlayerDeathHeadPrefab");
    private static readonly FieldInfo AlranixLevelGeneratorTumblePrefabField = AccessTools.Field(typeof(LevelGenerator), "PlayerTumblePrefab");
    private static readonly FieldInfo AlranixPhotonRemoveFilterField = AccessTools.Field(typeof(PhotonNetwork), "removeFilter");
    private static readonly FieldInfo AlranixPhotonKeyByteZeroField = AccessTools.Field(typeof(PhotonNetwork), "keyByteZero");
    private static readonly FieldInfo AlranixPhotonKeyByteThreeField = AccessTools.Field(typeof(PhotonNetwork), "keyByteThree");
    private static readonly FieldInfo AlranixPhotonKeyByteFiveField = AccessTools.Field(typeof(PhotonNetwork), "keyByteFive");
    private static readonly FieldInfo AlranixPhotonKeyByteSevenField = AccessTools.Field(typeof(PhotonNetwork), "keyByteSeven");
    private static readonly FieldInfo AlranixPhotonServerCleanOptionsField = AccessTools.Field(typeof(PhotonNetwork), "ServerCleanOptions");
    private static readonly MethodInfo AlranixPhotonRaiseEventInternalMethod = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal");

    private readonly HashSet<int> _alranixHostWaitingActors = new();
    private readonly HashSet<int> _alranixDeferredWaitingRoomActors = new();
    private readonly HashSet<int> _alranixEnemyRegisteredActors = new();
    private readonly HashSet<int> _alranixLiveJoinLevelUpdateSentActors = new();
    private readonly HashSet<int> _alranixLiveJoinBootstrapSentActors = new();
    private readonly HashSet<int> _alranixLiveStateReplayedActors = new();
    private readonly Dictionary<int, float> _nortaVexDetectedAt = new();
    private readonly Dictionary<int, float> _nortaVexReadyAt = new();
    private readonly Dictionary<int, float> _alranixNextSnapByActor = new();

    private AlranixDelayedSceneChangeRequest? _alranixDelayedSceneChange;
    private bool _alranixRunningDelayedSceneChange;
    private bool _alranixLiveJoinCachePrepared;
    private bool _alranixSteamLobbyUnlockApplied;
    private string _alranixSteamLobbyUnlockRoomName = string.Empty;
    private bool _alranixRunLevelCachePruned;
    private float _alranixNextJoinabilityRefreshTime;
    private float _alranixNextSupportAuditTime;

    private sealed class AlranixDelayedSceneChangeRequest
    {
        internal RunManager RunManager = null!;
        internal bool CompletedLevel;
        internal bool LevelFailed;
        internal RunManager.ChangeLevelType ChangeLevelType;
        internal float RequestedAt;
        internal bool TimeoutLogged;
    }

    /// <summary>
    /// The runner is unparented and kept across scene loads, so its state and scene-load hook last
    /// for the whole session.
    /// </summary>
    private void Awake()
    {
        gameObject.transform.parent = null;
        DontDestroyOnLoad(gameObject);
        gameObject.hideFlags = HideFlags.HideAndDontSave;
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += AlranixOnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= AlranixOnSceneLoaded;
    }

    /// <summary>
    /// Joinability is refreshed at most once per second of unscaled time. The other upkeep steps
    /// run every frame and do their own gating.
    /// </summary>
    private void Update()
    {
        if (NortaVexPlugin.Instance == null || !NortaVexPlugin.Instance.AlranixEnabled.Value)
        {
            return;
        }

        if (Time.unscaledTime >= _alranixNextJoinabilityRefreshTime)
        {
            AlranixRefreshJoinability();
            _alranixNextJoinabilityRefreshTime = Time.unscaledTime + AlranixJoinabilityRefreshInterval;
        }

        // The prune step runs before the late-join upkeep so that, once waiting-room mode starts,
        // the tracking it clears is not worked on in the same frame.
        AlranixMaybePruneRunLevelCache();
        AlranixMaintainSupportObjects();
        AlranixMaintainLateJoinState();
        AlranixMaintainWaitingPlayers();
        AlranixProcessDelayedSceneChange();
    }

    /// <summary>
    /// Called from the game's spawn path. Returns true when this class took over spawning for
    /// avatars that are not yet spawned, and false when there were none or the host cannot run the
    /// logic. In waiting-room mode the joiner is only backfilled into enemies and held. Otherwise
    /// they are tracked and then either queued or admitted.
    /// </summary>
    internal bool AlranixTryHandleLateJoinSpawn()
    {
        if (!AlranixCanHostLateJoinLogic())
        {
            return false;
        }

        List<PlayerAvatar> pendingSpawns = SemiFunc.PlayerGetList()
            .Where(avatar => avatar != null && avatar.photonView != null && !AlranixGetAvatarSpawned(avatar))
            .ToList();

        if (pendingSpawns.Count == 0)
        {
            return false;
        }

        foreach (PlayerAvatar lateJoiner in pendingSpawns)
        {
            int actorNumber = lateJoiner.photonView.OwnerActorNr;
            if (AlranixEnsureRunLevelWaitingRoomMode())
            {
                AlranixBackfillLateJoinerIntoEnemySystems(lateJoiner);
                // Add returns false for an actor already held, so the log line is written once per
                // actor per scene.
                if (_alranixDeferredWaitingRoomActors.Add(actorNumber))
                {
                    NortaVexPlugin.Instance!.AlranixLog.LogInfo(
                        $"NortaVex is holding late joiner {AlranixGetAvatarDisplayName(lateJoiner)} ({actorNumber}) outside the active level until the next scene.");
                }
                continue;
            }

            AlranixTrackLateJoin(actorNumber);
            AlranixEnsureSupportObjects(lateJoiner);
            if (AlranixShouldQueueLateJoiner())
            {
                AlranixQueueLateJoiner(lateJoiner);
            }
            else
            {
                AlranixAdmitLateJoiner(lateJoiner);
            }
        }

        return true;
    }

    /// <summary>
    /// Drops every per-actor entry for the leaving actor. A returning player gets a new actor
    /// number from Photon, so nothing carries over.
    /// </summary>
    internal void AlranixHandlePlayerLeft(Player player)
    {
        _alranixHostWaitingActors.Remove(player.ActorNumber);
        _alranixDeferredWaitingRoomActors.Remove(player.ActorNumber);
        _alranixEnemyRegisteredActors.Remove(player.ActorNumber);
        _alranixLiveJoinLevelUpdateSentActors.Remove(player.ActorNumber);
        _alranixLiveJoinBootstrapSentActors.Remove(player.ActorNumber);
        _alranixLiveStateReplayedActors.Remove(player.ActorNumber);
        _alranixNextSnapByActor.Remove(player.ActorNumber);
        AlranixClearLateJoinTracking(player.ActorNumber);
    }

    /// <summary>
    /// Tracks the joiner as soon as Photon reports them, before any avatar exists. The settle
    /// timeout therefore counts from room entry.
    /// </summary>
    internal void AlranixHandlePlayerEntered(Player player)
    {
        if (!AlranixCanHostLateJoinLogic() || !SemiFunc.RunIsLevel())
        {
            return;
        }

        if (AlranixEnsureRunLevelWaitingRoomMode())
        {
            NortaVexPlugin.Instance!.AlranixLog.LogInfo(
                $"Late join detected for {player.NickName} ({player.ActorNumber}); NortaVex is keeping them in the waiting room until the next scene.");
            return;
        }

        AlranixTrackLateJoin(player.ActorNumber);
        string mode = AlranixShouldQueueLateJoiner() ? "park them in the Lumen holding cell" : "drop them into the truck and replay the live run state";
        NortaVexPlugin.Instance!.AlranixLog.LogInfo(
            $"Late join detected for {player.NickName} ({player.ActorNumber}); NortaVex will {mode}.");
    }

    /// <summary>
    /// Returns true when the host's level change is held, meaning the caller should skip its own
    /// switch. The running flag stops the replayed ChangeLevel from being caught and held again. A
    /// completed level is never held, and neither is a return to a menu. A second request while one
    /// is held overwrites the stored arguments but keeps the first RequestedAt, so the timeout
    /// still counts from the first request.
    /// </summary>
    internal bool AlranixTryDelaySceneChange(RunManager runManager, bool completedLevel, bool levelFailed, RunManager.ChangeLevelType changeLevelType)
    {
        if (_alranixRunningDelayedSceneChange || !AlranixCanHostRoomControl() || !SemiFunc.RunIsLevel())
        {
            return false;
        }

        if (AlranixEnsureRunLevelWaitingRoomMode())
        {
            return false;
        }

        if (completedLevel && !levelFailed)
        {
            if (_nortaVexDetectedAt.Count > 0)
            {
                NortaVexPlugin.Instance?.AlranixLog.LogInfo(
                    $"NortaVex is not delaying the completed-run truck departure. Any unfinished live joiners will be carried forward by the normal level switch: {AlranixDescribeTrackedLateJoiners()}.");
            }

            return false;
        }

        if (_nortaVexDetectedAt.Count == 0)
        {
            return false;
        }

        if (changeLevelType == RunManager.ChangeLevelType.MainMenu ||
            changeLevelType == RunManager.ChangeLevelType.LobbyMenu)
        {
            return false;
        }

        if (_alranixDelayedSceneChange == null)
        {
            _alranixDelayedSceneChange = new AlranixDelayedSceneChangeRequest
            {
                RunManager = runManager,
                CompletedLevel = completedLevel,
                LevelFailed = levelFailed,
                ChangeLevelType = changeLevelType,
                RequestedAt = Time.unscaledTime
            };

            NortaVexPlugin.Instance!.AlranixLog.LogInfo(
                $"NortaVex is delaying the scene switch while late joiners finish syncing: {AlranixDescribeTrackedLateJoiners()}.");
            return true;
        }

        _alranixDelayedSceneChange.RunManager = runManager;
        _alranixDelayedSceneChange.CompletedLevel = completedLevel;
        _alranixDelayedSceneChange.LevelFailed = levelFailed;
        _alranixDelayedSceneChange.ChangeLevelType = changeLevelType;
        return true;
    }

    internal void AlranixHandleChangeLevelCompleted(RunManager runManager, RunManager.ChangeLevelType changeLevelType)
    {
        AlranixPrepareLiveJoinLevelDescriptor(runManager, changeLevelType);
        AlranixEnsureRunLevelWaitingRoomMode();
    }

    /// <summary>
    /// PUN keys its RPC event hashtable by private static bytes: the target view id, the method name
    /// and the RpcList shortcut. Returns false when any of them can't be read, so nothing is filtered.
    /// </summary>
    internal static bool AlranixTryGetRpcHashtableKeys(out byte viewIdKey, out byte methodNameKey, out byte methodShortcutKey)
    {
        object? viewKey = AlranixPhotonKeyByteZeroField?.GetValue(null);
        object? nameKey = AlranixPhotonKeyByteThreeField?.GetValue(null);
        object? shortcutKey = AlranixPhotonKeyByteFiveField?.GetValue(null);
        viewIdKey = viewKey is byte viewKeyByte ? viewKeyByte : default;
        methodNameKey = nameKey is byte nameKeyByte ? nameKeyByte : default;
        methodShortcutKey = shortcutKey is byte shortcutKeyByte ? shortcutKeyByte : default;
        return viewKey is byte && nameKey is byte && shortcutKey is byte;
    }

    /// <summary>
    /// Returns true, so the activation request is cancelled, when the id names no live extraction
    /// point.
    /// </summary>
    internal bool AlranixTryBlockInvalidExtractionActivation(int photonViewID)
    {
        return !NortaVexExtractionActivationGuardPatch.AlranixIsValidExtractionPointView(photonViewID);
    }

    /// <summary>
    /// Joiners held outside the level (waiting-room mode or the holding cell) can't reach the truck.
    /// While one is held, the truck check answers over the other players only and returns true;
    /// otherwise it returns false and the game's own check runs.
    /// </summary>
    internal bool AlranixTryEvaluatePlayersAllInTruck(out bool allInTruck)
    {
        allInTruck = false;
        if (!AlranixCanHostLateJoinLogic() || !AlranixHasHeldLateJoiners())
        {
            return false;
        }

        allInTruck = SemiFunc.PlayerGetList()
            .Where(avatar => avatar != null && !AlranixIsHeldLateJoiner(avatar))
            .All(avatar => avatar.RoomVolumeCheck != null && avatar.RoomVolumeCheck.inTruck);
        return true;
    }

    /// <summary>
    /// A held joiner is no part of the truck's outcome: while one is held, the self-destruction acts
    /// on the other players only and the game's handler is skipped. Otherwise it returns false and
    /// the game's handler runs unchanged.
    /// </summary>
    internal bool AlranixTryHandlePlayerSelfDestruction(TruckScreenText truckScreenText)
    {
        if (!AlranixCanHostLateJoinLogic() || !AlranixHasHeldLateJoiners())
        {
            return false;
        }

        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList().Where(avatar => avatar != null && !AlranixIsHeldLateJoiner(avatar)))
        {
            avatar.PlayerDeath(-1);
        }

        NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex kept {_alranixDeferredWaitingRoomActors.Count + _alranixHostWaitingActors.Count} held late joiners out of the truck self-destruction on {truckScreenText.name}.");
        return true;
    }

    private bool AlranixHasHeldLateJoiners()
    {
        return _alranixDeferredWaitingRoomActors.Count > 0 || _alranixHostWaitingActors.Count > 0;
    }

    private bool AlranixIsHeldLateJoiner(PlayerAvatar avatar)
    {
        int actorNumber = avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
        return _alranixDeferredWaitingRoomActors.Contains(actorNumber) || _alranixHostWaitingActors.Contains(actorNumber);
    }

    /// <summary>
    /// Every scene load starts from a clean state. This includes the waiting-room latch and the
    /// lobby unlock flag, so a new level is pruned and unlocked again. Joinability is refreshed at
    /// once rather than waiting for the next one-second tick.
    /// </summary>
    private void AlranixOnSceneLoaded(Scene _, LoadSceneMode __)
    {
        _alranixHostWaitingActors.Clear();
        _alranixDeferredWaitingRoomActors.Clear();
        _alranixEnemyRegisteredActors.Clear();
        _alranixLiveJoinLevelUpdateSentActors.Clear();
        _alranixLiveJoinBootstrapSentActors.Clear();
        _alranixLiveStateReplayedActors.Clear();
        _nortaVexDetectedAt.Clear();
        _nortaVexReadyAt.Clear();
        _alranixNextSnapByActor.Clear();
        _alranixDelayedSceneChange = null;
        _alranixRunningDelayedSceneChange = false;
        _alranixLiveJoinCachePrepared = false;
        _alranixSteamLobbyUnlockApplied = false;
        _alranixRunLevelCachePruned = false;
        _alranixNextJoinabilityRefreshTime = 0f;
        _alranixNextSupportAuditTime = 0f;
        _alranixSteamLobbyUnlockRoomName = string.Empty;
        AlranixRefreshJoinability();
    }

    private void AlranixRefreshJoinability()
    {
        if (!AlranixCanHostRoomControl())
        {
            _alranixSteamLobbyUnlockApplied = false;
            _alranixSteamLobbyUnlockRoomName = string.Empty;
            return;
        }

        AlranixForceJoinabilityRefresh(forceSteamLobbyUnlock: false);
    }

    /// <summary>
    /// Keeps the room open. A random-matchmaking room is also made visible. Otherwise the Steam
    /// lobby is unlocked once per room name, unless forced. A new room name resets the flag, so
    /// moving to another room unlocks again.
    /// </summary>
    internal void AlranixForceJoinabilityRefresh(bool forceSteamLobbyUnlock = false)
    {
        if (!AlranixCanHostRoomControl() || !NortaVexPlugin.Instance!.AlranixKeepRoomJoinable.Value)
        {
            _alranixSteamLobbyUnlockApplied = false;
            _alranixSteamLobbyUnlockRoomName = string.Empty;
            return;
        }

        Room? currentRoom = PhotonNetwork.CurrentRoom;
        if (currentRoom == null)
        {
            _alranixSteamLobbyUnlockApplied = false;
            _alranixSteamLobbyUnlockRoomName = string.Empty;
            return;
        }

        if (!string.Equals(_alranixSteamLobbyUnlockRoomName, currentRoom.Name, StringComparison.Ordinal))
        {
            _alranixSteamLobbyUnlockRoomName = currentRoom.Name;
            _alranixSteamLobbyUnlockApplied = false;
        }

        currentRoom.IsOpen = true;

        if (AlranixGetConnectRandom())
        {
            currentRoom.IsVisible = true;
            _alranixSteamLobbyUnlockApplied = false;
        }

        if (!AlranixGetConnectRandom() && SteamManager.instance != null)
        {
            if (_alranixSteamLobbyUnlockApplied && !forceSteamLobbyUnlock)
            {
                return;
            }

            try
            {
                SteamManager.instance.UnlockLobby(false);
                _alranixSteamLobbyUnlockApplied = true;
            }
            catch (Exception exception)
            {
                _alranixSteamLobbyUnlockApplied = false;
                NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex could not unlock the Steam lobby yet: {exception.Message}");
            }
        }
    }

    private bool AlranixGetCurrentRunGameOver()
    {
        return AlranixGetFieldValue<bool>(AlranixRunManagerGameOverField, RunManager.instance);
    }

    private bool AlranixLiveJoinEnabled()
    {
        return NortaVexPlugin.Instance?.AlranixLiveJoinActiveLevels.Value ?? false;
    }

    private void AlranixPrepareLiveJoinLevelDescriptor(RunManager runManager, RunManager.ChangeLevelType changeLevelType)
    {
        if (!AlranixLiveJoinEnabled() ||
            !AlranixCanHostRoomControl() ||
            runManager == null ||
            runManager.levelCurrent == null ||
            !SemiFunc.RunIsLevel())
        {
            return;
        }

        PhotonView? photonView = AlranixGetRunManagerPhotonView();
        if (photonView == null || photonView.ViewID <= 0)
        {
            return;
        }

        // The level descriptor buffered by the host's own switch is stripped here. In live-join
        // mode it is sent later to each joiner, one at a time, by AlranixAdvanceLiveJoinBootstrap.
        PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, "UpdateLevelRPC");
        NortaVexPlugin.Instance!.AlranixLog.LogInfo(
            $"NortaVex removed buffered UpdateLevelRPC for {runManager.levelCurrent.name} ({changeLevelType}) right after the host level switch so late joiners do not consume the stale room handoff on entry.");
    }

    private void AlranixPrepareLiveJoinRoomState()
    {
        if (_alranixLiveJoinCachePrepared || !AlranixLiveJoinEnabled() || !AlranixCanHostLateJoinLogic() || !SemiFunc.RunIsLevel())
        {
            return;
        }

        PhotonView? photonView = AlranixGetFieldValue<PhotonView>(AlranixLevelGeneratorPhotonViewField, LevelGenerator.Instance);
        if (photonView == null || photonView.ViewID <= 0)
        {
            return;
        }

        // Removing the buffered GenerateDone stops a joiner from entering Start by itself. The
        // host sends GenerateDone per player once they pass the identity checks. It is buffered
        // only once the level has generated, so this waits for that. The flag makes this run once
        // per scene.
        PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, "GenerateDone");
        _alranixLiveJoinCachePrepared = true;
        NortaVexPlugin.Instance!.AlranixLog.LogInfo("NortaVex removed buffered GenerateDone so live joiners can be staged into Start only after the host decides they are ready.");
    }

    private void AlranixMaybePruneRunLevelCache()
    {
        AlranixPrepareLiveJoinRoomState();
        AlranixEnsureRunLevelWaitingRoomMode();
    }

    private void AlranixMaintainSupportObjects()
    {
        if (!AlranixLiveJoinEnabled() || !AlranixCanHostRoomControl() || LevelGenerator.Instance == null || SemiFunc.MenuLevel())
        {
            return;
        }

        if (Time.unscaledTime < _alranixNextSupportAuditTime)
        {
            return;
        }

        _alranixNextSupportAuditTime = Time.unscaledTime + AlranixSupportAuditInterval;

        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            if (avatar == null)
            {
                continue;
            }

            AlranixEnsureSupportObjects(avatar);
        }
    }

    /// <summary>
    /// Runs every frame while joiners are tracked. An actor stops being tracked when they
    /// disconnect, when they have been settled for NortaVexReadyHoldTime (0.2s), or when the settle
    /// timeout passes. The timeout is at least 1s whatever the config says.
    /// </summary>
    private void AlranixMaintainLateJoinState()
    {
        if (!AlranixCanHostRoomControl() || _nortaVexDetectedAt.Count == 0)
        {
            return;
        }

        float settleTimeout = Mathf.Max(1f, NortaVexPlugin.Instance!.AlranixSceneSwitchSettleTimeout.Value);
        foreach (int actorNumber in _nortaVexDetectedAt.Keys.ToList())
        {
            if (!AlranixIsActorStillConnected(actorNumber))
            {
                AlranixClearLateJoinTracking(actorNumber);
                continue;
            }

            float detectedAt = _nortaVexDetectedAt[actorNumber];
            PlayerAvatar? avatar = AlranixFindAvatar(actorNumber);
            if (avatar == null || avatar.photonView == null)
            {
                if (Time.unscaledTime - detectedAt >= settleTimeout)
                {
                    NortaVexPlugin.Instance!.AlranixLog.LogWarning($"NortaVex timed out waiting for actor {actorNumber} to finish spawning on the host.");
                    AlranixClearLateJoinTracking(actorNumber);
                }

                continue;
            }

            AlranixEnsureSupportObjects(avatar);
            AlranixBackfillLateJoinerIntoEnemySystems(avatar);
            AlranixAdvanceLiveJoinBootstrap(avatar, detectedAt);

            if (AlranixIsLateJoinerSettled(avatar, detectedAt))
            {
                // The first settled frame only records the time. Tracking ends once the joiner has
                // stayed settled for 0.2s, so a one-frame settle does not release a held scene
                // switch.
                if (!_nortaVexReadyAt.ContainsKey(actorNumber))
                {
                    _nortaVexReadyAt[actorNumber] = Time.unscaledTime;
                    NortaVexPlugin.Instance!.AlranixLog.LogInfo($"Late joiner {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) has settled on the host.");
                }
                else if (Time.unscaledTime - _nortaVexReadyAt[actorNumber] >= NortaVexReadyHoldTime)
                {
                    AlranixClearLateJoinTracking(actorNumber);
                }

                continue;
            }

            // If the joiner stops being settled, the hold timer restarts, so the 0.2s must be
            // continuous.
            _nortaVexReadyAt.Remove(actorNumber);

            if (Time.unscaledTime - detectedAt >= settleTimeout)
            {
                NortaVexPlugin.Instance!.AlranixLog.LogWarning($"NortaVex waited {settleTimeout:0.0}s for {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) to settle and will stop delaying scene switches for them.");
                AlranixClearLateJoinTracking(actorNumber);
            }
        }
    }

    /// <summary>
    /// Live-join handshake for one joiner, run every frame until it is done. The three stages are
    /// gated on time since detection and on the stage before: UpdateLevelRPC at 2.0s or later (and
    /// only with full identity), GenerateDone at 3.5s or later, then the state replay at 4.5s or
    /// later. Each stage is recorded in its own set, so it is sent at most once per tracking cycle.
    /// </summary>
    private void AlranixAdvanceLiveJoinBootstrap(PlayerAvatar avatar, float detectedAt)
    {
        if (!AlranixLiveJoinEnabled() || avatar.photonView == null || !AlranixGetAvatarSpawned(avatar))
        {
            return;
        }

        int actorNumber = avatar.photonView.OwnerActorNr;
        if (actorNumber <= 0)
        {
            return;
        }

        Player? targetPlayer = PhotonNetwork.CurrentRoom?.Players.TryGetValue(actorNumber, out Player? player) == true ? player : null;
        if (targetPlayer == null)
        {
            return;
        }

        float elapsed = Time.unscaledTime - detectedAt;

        try
        {
            if (!_alranixLiveJoinLevelUpdateSentActors.Contains(actorNumber) && elapsed >= AlranixLiveJoinUpdateLevelDelay)
            {
                // Returning here also skips the later stages this frame. They cannot run until the
                // level update has been sent anyway.
                if (!AlranixHasLateJoinIdentity(avatar, detectedAt))
                {
                    return;
                }

                PhotonView? runManagerPhotonView = AlranixGetRunManagerPhotonView();
                if (runManagerPhotonView != null)
                {
                    runManagerPhotonView.RPC(
                        "UpdateLevelRPC",
                        targetPlayer,
                        RunManager.instance.levelCurrent.name,
                        RunManager.instance.levelsCompleted,
                        AlranixGetCurrentRunGameOver());
                    _alranixLiveJoinLevelUpdateSentActors.Add(actorNumber);
                    NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex pushed the current level descriptor to {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) after a live-join delay.");
                }
            }

            // GenerateDone needs the level update to have been sent. A joiner given Start before
            // knowing the level would be in the wrong scene.
            if (_alranixLiveJoinLevelUpdateSentActors.Contains(actorNumber) &&
                !_alranixLiveJoinBootstrapSentActors.Contains(actorNumber) &&
                elapsed >= AlranixLiveJoinGenerateDoneDelay)
            {
                PhotonView? generateDoneView = AlranixGetFieldValue<PhotonView>(AlranixLevelGeneratorPhotonViewField, LevelGenerator.Instance);
                if (generateDoneView != null)
                {
                    generateDoneView.RPC("GenerateDone", targetPlayer);
                    _alranixLiveJoinBootstrapSentActors.Add(actorNumber);
                    NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex released {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) into the Start state after a live-join bootstrap delay.");
                }
            }

            // The replay goes out only after GenerateDone. Otherwise the RPCs would reach objects
            // the joiner has not yet brought into the Start state.
            if (_alranixLiveJoinBootstrapSentActors.Contains(actorNumber) &&
                !_alranixLiveStateReplayedActors.Contains(actorNumber) &&
                elapsed >= AlranixLiveJoinReplayDelay)
            {
                AlranixReplayStatsToJoiner(targetPlayer);
                AlranixReplayItemsToJoiner(targetPlayer);
                AlranixReplayPlayerStateToJoiner(targetPlayer);
                AlranixReplayRoundStateToJoiner(targetPlayer);
                _alranixLiveStateReplayedActors.Add(actorNumber);
                NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex replayed live run state to {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}).");
            }
        }
        catch (Exception exception)
        {
            NortaVexPlugin.Instance?.AlranixLog.LogWarning($"NortaVex could not advance live-join bootstrap for actor {actorNumber}: {exception.Message}");
        }
    }

    /// <summary>
    /// Unlike the settle check, this one tries to create or repair the support objects before
    /// testing them, so it can fix things as it checks.
    /// </summary>
    private bool AlranixHasLateJoinIdentity(PlayerAvatar avatar, float detectedAt)
    {
        if (!AlranixGetAvatarSpawned(avatar))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(AlranixGetAvatarSteamId(avatar)) || string.IsNullOrWhiteSpace(AlranixGetAvatarPlayerName(avatar)))
        {
            return false;
        }

        AlranixEnsureSupportObjects(avatar);
        if (!AlranixHasSupportObjectsReady(avatar))
        {
            return false;
        }

        int actorNumber = avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
        if (actorNumber > 0 && !_alranixEnemyRegisteredActors.Contains(actorNumber))
        {
            return false;
        }

        return Time.unscaledTime - detectedAt >= NortaVexMinimumIdentityTime;
    }

    /// <summary>
    /// Sends every stats dictionary to the joiner in batches of up to 4 entries per ReceiveSyncData
    /// call. Only the last batch carries final = true. For example, 9 entries go out as 4, 4 and 1,
    /// with final set on the third call. A new hashtable is made after each send, so sent batches
    /// are never changed.
    /// </summary>
    private void AlranixReplayStatsToJoiner(Player targetPlayer)
    {
        if (PunManager.instance == null || PunManager.instance.photonView == null || StatsManager.instance == null)
        {
            return;
        }

        List<KeyValuePair<string, Dictionary<string, int>>> entries = StatsManager.instance.dictionaryOfDictionaries.ToList();
        if (entries.Count == 0)
        {
            return;
        }

        ExitGamesPhotonHashtable syncData = new();
        int batchedEntries = 0;
        for (int index = 0; index < entries.Count; index++)
        {
            KeyValuePair<string, Dictionary<string, int>> entry = entries[index];
            syncData[entry.Key] = AlranixConvertDictionaryToHashtable(entry.Value);
            batchedEntries++;

            bool flushBatch = batchedEntries >= 4 || index == entries.Count - 1;
            if (!flushBatch)
            {
                continue;
            }

            bool final = index == entries.Count - 1;
            PunManager.instance.photonView.RPC("ReceiveSyncData", targetPlayer, syncData, final);
            syncData = new ExitGamesPhotonHashtable();
            batchedEntries = 0;
        }
    }

    /// <summary>
    /// Items are sent in ViewID order so the joiner gets a consistent sequence. Equip state goes
    /// out only for items that are not idle.
    /// </summary>
    private void AlranixReplayItemsToJoiner(Player targetPlayer)
    {
        if (PunManager.instance == null || PunManager.instance.photonView == null)
        {
            return;
        }

        foreach (ItemAttributes item in FindObjectsOfType<ItemAttributes>().Where(item => item != null && item.photonView != null && item.photonView.ViewID > 0).OrderBy(item => item.photonView.ViewID))
        {
            string itemName = !string.IsNullOrWhiteSpace(item.instanceName) ? item.instanceName : item.itemAssetName;
            if (!string.IsNullOrWhiteSpace(itemName))
            {
                PunManager.instance.photonView.RPC("SetItemNameRPC", targetPlayer, itemName, item.photonView.ViewID);
            }

            item.photonView.RPC("GetValueRPC", targetPlayer, item.value);

            if (item.disableUI)
            {
                item.photonView.RPC("DisableUIRPC", targetPlayer, true);
            }

            ItemEquippable? itemEquippable = item.itemEquippable;
            if (itemEquippable != null && itemEquippable.currentState != ItemEquippable.ItemState.Idle)
            {
                item.photonView.RPC(
                    "RPC_UpdateItemState",
                    targetPlayer,
                    (int)itemEquippable.currentState,
                    itemEquippable.inventorySpotIndex,
                    itemEquippable.ownerPlayerId);
            }
        }
    }

    private void AlranixReplayPlayerStateToJoiner(Player targetPlayer)
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList().Where(player => player != null && player.photonView != null))
        {
            if (player.playerHealth != null)
            {
                player.photonView.RPC("UpdateHealthRPC", targetPlayer, player.playerHealth.health, player.playerHealth.maxHealth, false);
            }

            // A player who is dead, disabled or has an inactive object is replayed as dead. The -1
            // argument is passed as it stands.
            if (player.deadSet || player.isDisabled || !player.gameObject.activeSelf)
            {
                player.photonView.RPC("PlayerDeathRPC", targetPlayer, -1);
            }

            if (player.tumble != null && player.tumble.photonView != null && player.tumble.isTumbling)
            {
                player.tumble.photonView.RPC("TumbleSetRPC", targetPlayer, true, false);
                if (player.tumble.tumbleOverride)
                {
                    player.tumble.photonView.RPC("TumbleOverrideRPC", targetPlayer, true);
                }
            }
        }
    }

    private void AlranixReplayRoundStateToJoiner(Player targetPlayer)
    {
        if (PunManager.instance?.photonView != null)
        {
            if (!string.IsNullOrWhiteSpace(SessionManager.instance?.crownedPlayerSteamID))
            {
                PunManager.instance.photonView.RPC("CrownPlayerRPC", targetPlayer, SessionManager.instance!.crownedPlayerSteamID);
            }

            if (RoundDirector.instance != null)
            {
                PunManager.instance.photonView.RPC("SyncHaul", targetPlayer, RoundDirector.instance.totalHaul);
            }

            if (SemiFunc.RunIsShop() && ShopManager.instance != null)
            {
                PunManager.instance.photonView.RPC("UpdateShoppingCostRPC", targetPlayer, ShopManager.instance.totalCost);
            }
        }

        if (RoundDirector.instance?.photonView == null)
        {
            return;
        }

        // Either the active extraction point is replayed, or the points are sent as unlocked.
        // Those two RPCs are exclusive, and completion of all points is sent on its own.
        if (RoundDirector.instance.extractionPointActive && RoundDirector.instance.extractionPointCurrent != null && RoundDirector.instance.extractionPointCurrent.photonView != null)
        {
            RoundDirector.instance.photonView.RPC("ExtractionPointActivateRPC", targetPlayer, RoundDirector.instance.extractionPointCurrent.photonView.ViewID);
        }
        else
        {
            RoundDirector.instance.photonView.RPC("ExtractionPointsUnlockRPC", targetPlayer);
        }

        if (RoundDirector.instance.allExtractionPointsCompleted)
        {
            RoundDirector.instance.photonView.RPC("ExtractionCompletedAllRPC", targetPlayer);
        }
    }

    /// <summary>
    /// Holds queued joiners within the leash radius (at least 1) of their waiting spot. A joiner
    /// outside it is respawned there, but no more often than the snap cooldown, which is at least
    /// 0.1s. Actors whose avatar is gone are dropped from the queue.
    /// </summary>
    private void AlranixMaintainWaitingPlayers()
    {
        if (!AlranixCanHostLateJoinLogic() || _alranixHostWaitingActors.Count == 0)
        {
            return;
        }

        foreach (int actorNumber in _alranixHostWaitingActors.ToList())
        {
            PlayerAvatar? avatar = AlranixFindAvatar(actorNumber);
            if (avatar == null || avatar.photonView == null)
            {
                _alranixHostWaitingActors.Remove(actorNumber);
                _alranixNextSnapByActor.Remove(actorNumber);
                continue;
            }

            if (!SemiFunc.RunIsLevel())
            {
                continue;
            }

            (Vector3 anchorPosition, Quaternion anchorRotation) = AlranixGetWaitingSpawn(actorNumber);
            float leash = Mathf.Max(1f, NortaVexPlugin.Instance!.AlranixWaitingLeashRadius.Value);
            if (Vector3.Distance(avatar.transform.position, anchorPosition) <= leash)
            {
                continue;
            }

            float nextSnap = _alranixNextSnapByActor.TryGetValue(actorNumber, out float scheduled) ? scheduled : 0f;
            if (Time.unscaledTime < nextSnap)
            {
                continue;
            }

            avatar.Spawn(anchorPosition, anchorRotation);
            _alranixNextSnapByActor[actorNumber] = Time.unscaledTime + Mathf.Max(0.1f, NortaVexPlugin.Instance.AlranixWaitingSnapCooldown.Value);
        }
    }

    /// <summary>
    /// Replays a held level change once no joiners are tracked or the settle timeout (at least 1s)
    /// has passed since the first request. The request is cleared before ChangeLevel so a reentrant
    /// call cannot replay it twice. The finally clears the guard even when ChangeLevel throws.
    /// </summary>
    private void AlranixProcessDelayedSceneChange()
    {
        if (_alranixDelayedSceneChange == null)
        {
            return;
        }

        AlranixDelayedSceneChangeRequest request = _alranixDelayedSceneChange;
        // Equals(null) also catches a RunManager that Unity has destroyed while the managed
        // reference is still set.
        if (request.RunManager == null || request.RunManager.Equals(null))
        {
            _alranixDelayedSceneChange = null;
            return;
        }

        float timeout = Mathf.Max(1f, NortaVexPlugin.Instance!.AlranixSceneSwitchSettleTimeout.Value);
        bool timedOut = Time.unscaledTime - request.RequestedAt >= timeout;
        if (_nortaVexDetectedAt.Count > 0 && !timedOut)
        {
            return;
        }

        if (_nortaVexDetectedAt.Count > 0 && timedOut && !request.TimeoutLogged)
        {
            request.TimeoutLogged = true;
            NortaVexPlugin.Instance.AlranixLog.LogWarning(
                $"NortaVex is forcing the delayed scene switch after {timeout:0.0}s because these actors never finished settling: {AlranixDescribeTrackedLateJoiners()}.");
        }

        _alranixDelayedSceneChange = null;
        NortaVexPlugin.Instance.AlranixLog.LogInfo("NortaVex is replaying the delayed scene switch.");
        _alranixRunningDelayedSceneChange = true;

        try
        {
            request.RunManager.ChangeLevel(request.CompletedLevel, request.LevelFailed, request.ChangeLevelType);
        }
        finally
        {
            _alranixRunningDelayedSceneChange = false;
        }
    }

    private void AlranixQueueLateJoiner(PlayerAvatar avatar)
    {
        int actorNumber = avatar.photonView!.OwnerActorNr;
        _alranixHostWaitingActors.Add(actorNumber);

        (Vector3 spawnPosition, Quaternion spawnRotation) = AlranixGetWaitingSpawn(actorNumber);
        avatar.Spawn(spawnPosition, spawnRotation);
        AlranixRefreshAvatarRoomState(avatar);
        AlranixBackfillLateJoinerIntoEnemySystems(avatar);

        NortaVexPlugin.Instance!.AlranixLog.LogInfo($"Parked late joiner {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) in the Lumen holding cell.");
    }

    /// <summary>
    /// With live join in a run level, the joiner starts at the waiting spot near the truck.
    /// Otherwise they go to the spawn point farthest from other active players.
    /// </summary>
    private void AlranixAdmitLateJoiner(PlayerAvatar avatar)
    {
        int actorNumber = avatar.photonView!.OwnerActorNr;
        _alranixHostWaitingActors.Remove(actorNumber);
        _alranixNextSnapByActor.Remove(actorNumber);

        (Vector3 spawnPosition, Quaternion spawnRotation) = AlranixLiveJoinEnabled() && SemiFunc.RunIsLevel()
            ? AlranixGetWaitingSpawn(actorNumber)
            : AlranixGetAdmissionSpawn(avatar);

        avatar.Spawn(spawnPosition, spawnRotation);
        AlranixRefreshAvatarRoomState(avatar);
        AlranixBackfillLateJoinerIntoEnemySystems(avatar);

        NortaVexPlugin.Instance!.AlranixLog.LogInfo($"Admitted late joiner {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) directly into the current scene at the truck spawn.");
    }

    /// <summary>
    /// Gives the avatar a death head and a tumble object, creating either from the level
    /// generator's prefab if it is missing. New ones are spawned at height 3000, away from play.
    /// They go through PhotonNetwork.Instantiate in multiplayer so every client gets them. Avatars
    /// with no Steam id yet are skipped, since the identity checks would fail anyway.
    /// </summary>
    private void AlranixEnsureSupportObjects(PlayerAvatar avatar)
    {
        if (avatar == null || LevelGenerator.Instance == null || SemiFunc.MenuLevel() || !AlranixHasAvatarSteamIdentity(avatar))
        {
            return;
        }

        bool repaired = false;
        GameObject? deathHeadPrefab = AlranixGetLevelDeathHeadPrefab();
        PlayerDeathHead? currentDeathHead = AlranixGetAvatarDeathHead(avatar);
        if (currentDeathHead != null)
        {
            repaired |= AlranixRepairDeathHeadSupport(avatar, currentDeathHead);
        }
        else if (deathHeadPrefab != null)
        {
            GameObject deathHeadObject = GameManager.Multiplayer()
                ? PhotonNetwork.Instantiate(deathHeadPrefab.name, new Vector3(0f, 3000f, 0f), Quaternion.identity)
                : Instantiate(deathHeadPrefab, new Vector3(0f, 3000f, 0f), Quaternion.identity);
            currentDeathHead = deathHeadObject.GetComponent<PlayerDeathHead>();
            if (currentDeathHead != null)
            {
                currentDeathHead.playerAvatar = avatar;
                AlranixSetAvatarDeathHead(avatar, currentDeathHead);
                repaired = true;
            }
        }

        GameObject? tumblePrefab = AlranixGetLevelTumblePrefab();
        PlayerTumble? currentTumble = AlranixGetAvatarTumble(avatar);
        if (currentTumble != null)
        {
            repaired |= AlranixRepairTumbleSupport(avatar, currentTumble);
        }
        else if (tumblePrefab != null)
        {
            GameObject tumbleObject = GameManager.Multiplayer()
                ? PhotonNetwork.Instantiate(tumblePrefab.name, new Vector3(0f, 3000f, 0f), Quaternion.identity)
                : Instantiate(tumblePrefab, new Vector3(0f, 3000f, 0f), Quaternion.identity);
            currentTumble = tumbleObject.GetComponent<PlayerTumble>();
            if (currentTumble != null)
            {
                currentTumble.playerAvatar = avatar;
                AlranixSetAvatarTumble(avatar, currentTumble);
                repaired = true;
            }
        }

        if (repaired)
        {
            NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex prepared support objects for {AlranixGetAvatarDisplayName(avatar)}.");
        }
    }

    private bool AlranixRepairDeathHeadSupport(PlayerAvatar avatar, PlayerDeathHead deathHead)
    {
        bool repaired = false;
        if (deathHead.playerAvatar != avatar)
        {
            deathHead.playerAvatar = avatar;
            AlranixSetAvatarDeathHead(avatar, deathHead);
            repaired = true;
        }

        if (!AlranixGetDeathHeadSetup(deathHead) && AlranixGetDeathHeadPhysGrabObject(deathHead) != null)
        {
            try
            {
                deathHead.SetupDone();
                // The setup flag is set here as well, because the settle checks read it to decide
                // readiness.
                AlranixSetDeathHeadSetup(deathHead, true);
                repaired = true;
            }
            catch (Exception exception)
            {
                NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex could not finish death head setup for {AlranixGetAvatarDisplayName(avatar)}: {exception.Message}");
            }
        }

        return repaired;
    }

    private bool AlranixRepairTumbleSupport(PlayerAvatar avatar, PlayerTumble tumble)
    {
        bool repaired = false;
        if (tumble.playerAvatar != avatar)
        {
            tumble.playerAvatar = avatar;
            AlranixSetAvatarTumble(avatar, tumble);
            repaired = true;
        }

        // The tumble gets SetupDone only after its PhysGrabObject exists. Unlike the death-head
        // path, the setup flag is not written here, so the settle check waits for SetupDone itself
        // to set it.
        if (!AlranixGetTumbleSetup(tumble) && AlranixGetTumblePhysGrabObject(tumble) != null)
        {
            try
            {
                tumble.SetupDone();
                repaired = true;
            }
            catch (Exception exception)
            {
                NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex could not finish tumble setup for {AlranixGetAvatarDisplayName(avatar)}: {exception.Message}");
            }
        }

        return repaired;
    }

    /// <summary>
    /// Picks the spawn point whose nearest spawned, non-queued player is farthest away. If no such
    /// player exists, the clearance counts as 9999, and the first valid point wins because later
    /// ties do not replace it.
    /// </summary>
    private (Vector3 Position, Quaternion Rotation) AlranixGetAdmissionSpawn(PlayerAvatar lateJoiner)
    {
        List<SpawnPoint> spawnPoints = AlranixFindSceneObjects<SpawnPoint>();
        if (spawnPoints.Count == 0)
        {
            return AlranixGetFallbackSpawn();
        }

        SpawnPoint spawnPoint = spawnPoints[0];
        float bestClearance = float.NegativeInfinity;

        foreach (SpawnPoint candidateSpawn in spawnPoints)
        {
            if (candidateSpawn == null)
            {
                continue;
            }

            float nearestPlayerDistance = float.PositiveInfinity;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player == null ||
                    player == lateJoiner ||
                    !AlranixGetAvatarSpawned(player) ||
                    player.photonView == null ||
                    _alranixHostWaitingActors.Contains(player.photonView.OwnerActorNr))
                {
                    continue;
                }

                nearestPlayerDistance = Mathf.Min(
                    nearestPlayerDistance,
                    Vector3.Distance(candidateSpawn.transform.position, player.transform.position));
            }

            float clearance = float.IsPositiveInfinity(nearestPlayerDistance) ? 9999f : nearestPlayerDistance;
            if (clearance > bestClearance)
            {
                bestClearance = clearance;
                spawnPoint = candidateSpawn;
            }
        }

        return (spawnPoint.transform.position, spawnPoint.transform.rotation);
    }

    /// <summary>
    /// Spreads waiting joiners around the anchor in a fixed pattern. The angle is the actor number
    /// times 47 degrees, and the radius is 1.3 plus 0.45 for each step of actorNumber mod 3. For
    /// example, actor 2 gets 94 degrees at radius 2.2. The result is stable for an actor, so the
    /// leash check compares against the same point every frame.
    /// </summary>
    private (Vector3 Position, Quaternion Rotation) AlranixGetWaitingSpawn(int actorNumber)
    {
        (Vector3 anchorPosition, Quaternion anchorRotation) = AlranixGetWaitingAnchor();
        float angle = actorNumber * 47f;
        float radius = AlranixWaitingAnchorRadiusBase + ((actorNumber % 3) * 0.45f);
        Vector3 offset = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius);
        return (anchorPosition + offset, anchorRotation);
    }

    /// <summary>
    /// The anchor is the truck safety spawn if there is one, then the first spawn point, then the
    /// local player or camera. The last resort is the origin.
    /// </summary>
    private (Vector3 Position, Quaternion Rotation) AlranixGetWaitingAnchor()
    {
        TruckSafetySpawnPoint? truckSpawn = AlranixFindSceneObjects<TruckSafetySpawnPoint>().FirstOrDefault();
        if (truckSpawn != null)
        {
            return (truckSpawn.transform.position, truckSpawn.transform.rotation);
        }

        List<SpawnPoint> spawnPoints = AlranixFindSceneObjects<SpawnPoint>();
        if (spawnPoints.Count > 0 && spawnPoints[0] != null)
        {
            return (spawnPoints[0].transform.position, spawnPoints[0].transform.rotation);
        }

        return AlranixGetFallbackSpawn();
    }

    private static (Vector3 Position, Quaternion Rotation) AlranixGetFallbackSpawn()
    {
        if (PlayerController.instance != null)
        {
            return (PlayerController.instance.transform.position, PlayerController.instance.transform.rotation);
        }

        if (Camera.main != null)
        {
            return (Camera.main.transform.position, Camera.main.transform.rotation);
        }

        return (Vector3.zero, Quaternion.identity);
    }

    private static PlayerAvatar? AlranixFindAvatar(int actorNumber)
    {
        return SemiFunc.PlayerGetList().FirstOrDefault(player => player != null && player.photonView != null && player.photonView.OwnerActorNr == actorNumber);
    }

    private bool AlranixShouldQueueLateJoiner()
    {
        if (!SemiFunc.RunIsLevel())
        {
            return false;
        }

        if (AlranixLiveJoinEnabled())
        {
            return false;
        }

        return NortaVexPlugin.Instance!.AlranixQueueDuringActiveLevels.Value;
    }

    /// <summary>
    /// Detection time is set only on first sight, so tracking the same actor again does not extend
    /// their timeout. The stage sets are still reset so the handshake runs again from the start.
    /// </summary>
    private void AlranixTrackLateJoin(int actorNumber)
    {
        if (!_nortaVexDetectedAt.ContainsKey(actorNumber))
        {
            _nortaVexDetectedAt[actorNumber] = Time.unscaledTime;
        }

        _alranixDeferredWaitingRoomActors.Remove(actorNumber);
        _alranixEnemyRegisteredActors.Remove(actorNumber);
        _alranixLiveJoinLevelUpdateSentActors.Remove(actorNumber);
        _alranixLiveJoinBootstrapSentActors.Remove(actorNumber);
        _alranixLiveStateReplayedActors.Remove(actorNumber);
        _nortaVexReadyAt.Remove(actorNumber);
    }

    /// <summary>
    /// Clears only the timing entries. The handshake sets stay, so a cleared actor is not sent the
    /// same stages again.
    /// </summary>
    private void AlranixClearLateJoinTracking(int actorNumber)
    {
        _nortaVexDetectedAt.Remove(actorNumber);
        _nortaVexReadyAt.Remove(actorNumber);
    }

    /// <summary>
    /// Returns true when the run level is in waiting-room mode, where joiners are held until the
    /// next scene. Live join always returns false here, so the two modes never mix. Once the prune
    /// succeeds, the result is latched in _alranixRunLevelCachePruned until the next scene load
    /// resets it.
    /// </summary>
    private bool AlranixEnsureRunLevelWaitingRoomMode()
    {
        if (AlranixLiveJoinEnabled())
        {
            return false;
        }

        if (_alranixRunLevelCachePruned)
        {
            return true;
        }

        // The level generator's buffered RPCs exist only once the level has generated, so the
        // prune waits for that rather than latching on an empty cache.
        if (!AlranixCanHostLateJoinLogic() || !SemiFunc.RunIsLevel())
        {
            return false;
        }

        if (AlranixGetRunManagerPhotonView() == null)
        {
            return false;
        }

        // Waiting-room mode only counts as entered if at least one buffered view was actually
        // pruned. If the run manager view is found but nothing is pruned, the method returns false
        // and retries on a later frame.
        int prunedViews = AlranixPruneBufferedRunLevelState();
        if (prunedViews <= 0)
        {
            return false;
        }

        _alranixRunLevelCachePruned = true;
        // Switching to waiting-room mode drops all live-join tracking. Nobody is waiting to settle
        // into this level any more, so AlranixProcessDelayedSceneChange replays a held scene change
        // at once.
        _alranixHostWaitingActors.Clear();
        _nortaVexDetectedAt.Clear();
        _nortaVexReadyAt.Clear();
        NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex pruned buffered active-level state for {prunedViews} Photon views. New joiners will wait for the next scene instead of loading into the live run.");
        return true;
    }

    /// <summary>
    /// Requires the same checks as AlranixHasLateJoinIdentity (spawned, Steam id and name set,
    /// support objects set up, enemies backfilled, at least 0.5s since detection). After that,
    /// either the level animation has finished or the configured settle delay has passed. That
    /// delay is at least 0.75s. For example, with config 0.5 the floor wins and the joiner settles
    /// at 0.75s. With live join, the joiner also needs the live run state replayed, since the
    /// handshake runs only while they are tracked.
    /// </summary>
    private bool AlranixIsLateJoinerSettled(PlayerAvatar avatar, float detectedAt)
    {
        if (!AlranixGetAvatarSpawned(avatar))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(AlranixGetAvatarSteamId(avatar)) || string.IsNullOrWhiteSpace(AlranixGetAvatarPlayerName(avatar)))
        {
            return false;
        }

        if (!AlranixHasSupportObjectsReady(avatar))
        {
            return false;
        }

        // An actor number of 0 (no view) skips the enemy check rather than failing it.
        int actorNumber = avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
        if (actorNumber > 0 && !_alranixEnemyRegisteredActors.Contains(actorNumber))
        {
            return false;
        }

        if (AlranixLiveJoinEnabled() && !_alranixLiveStateReplayedActors.Contains(actorNumber))
        {
            return false;
        }

        float elapsed = Time.unscaledTime - detectedAt;
        if (elapsed < NortaVexMinimumIdentityTime)
        {
            return false;
        }

        if (AlranixGetAvatarLevelAnimationCompleted(avatar))
        {
            return true;
        }

        float settleDelay = Mathf.Max(0.75f, NortaVexPlugin.Instance!.AlranixSceneSwitchSettleDelay.Value);
        return elapsed >= settleDelay;
    }

    /// <summary>
    /// Registers the joiner's view with each enemy found in the scene, once per actor per tracking
    /// cycle. The actor is marked registered even if some PlayerAdded calls threw, so failing
    /// enemies are not retried. When the scene has no enemies, nothing is marked, and the check
    /// runs again on the next call.
    /// </summary>
    private void AlranixBackfillLateJoinerIntoEnemySystems(PlayerAvatar avatar)
    {
        if (avatar.photonView == null)
        {
            return;
        }

        int actorNumber = avatar.photonView.OwnerActorNr;
        int viewId = avatar.photonView.ViewID;
        if (actorNumber <= 0 || viewId <= 0 || _alranixEnemyRegisteredActors.Contains(actorNumber))
        {
            return;
        }

        // The HashSet drops duplicate enemies, so PlayerAdded is called once per enemy.
        HashSet<Enemy> enemies = new(AlranixFindSceneObjects<Enemy>().Where(enemy => enemy != null));
        if (enemies.Count == 0)
        {
            return;
        }

        int backfilled = 0;
        foreach (Enemy enemy in enemies)
        {
            try
            {
                enemy.PlayerAdded(viewId);
                backfilled++;
            }
            catch (Exception exception)
            {
                NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex could not backfill {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) into enemy {enemy.name}: {exception.Message}");
            }
        }

        _alranixEnemyRegisteredActors.Add(actorNumber);
        NortaVexPlugin.Instance!.AlranixLog.LogInfo($"NortaVex backfilled {AlranixGetAvatarDisplayName(avatar)} ({actorNumber}) into {backfilled} enemy trackers.");
    }

    private static void AlranixRefreshAvatarRoomState(PlayerAvatar avatar)
    {
        try
        {
            avatar.RoomVolumeCheck?.CheckSet();
        }
        catch
        {
        }
    }

    private int AlranixPruneBufferedRunLevelState()
    {
        int prunedViews = 0;

        PhotonView? runManagerPhotonView = AlranixGetRunManagerPhotonView();
        if (runManagerPhotonView != null)
        {
            // Without a buffered UpdateLevelRPC, a new joiner cannot load the running level from
            // the room cache on entry.
            PhotonNetwork.RemoveBufferedRPCs(runManagerPhotonView.ViewID, "UpdateLevelRPC");
            prunedViews++;
        }

        PhotonView? levelGeneratorPhotonView = AlranixGetFieldValue<PhotonView>(AlranixLevelGeneratorPhotonViewField, LevelGenerator.Instance);
        if (levelGeneratorPhotonView != null)
        {
            // Removes every buffered RPC on the level generator view, not just GenerateDone.
            // Joiners then get no generation handoff for this level and stay out until the next
            // scene.
            PhotonNetwork.RemoveBufferedRPCs(levelGeneratorPhotonView.ViewID);
            prunedViews++;
        }

        return prunedViews;
    }

    private void AlranixRemoveInstantiationCache(PhotonView photonView)
    {
        if (photonView.InstantiationId == 0 || AlranixPhotonRaiseEventInternalMethod == null)
        {
            return;
        }

        object? removeKey = AlranixPhotonKeyByteSevenField?.GetValue(null);
        if (removeKey == null)
        {
            return;
        }

        ExitGamesPhotonHashtable? currentRemoveFilter = AlranixGetFieldValue<ExitGamesPhotonHashtable>(AlranixPhotonRemoveFilterField, null);
        ExitGamesPhotonHashtable removeFilter = new();
        if (currentRemoveFilter != null)
        {
            foreach (DictionaryEntry entry in currentRemoveFilter)
            {
                removeFilter[entry.Key] = entry.Value;
            }
        }

        removeFilter[removeKey] = photonView.InstantiationId;

        // The shared clean options are changed only for this call. The finally puts back their
        // caching option even when the invoke throws.
        RaiseEventOptions? serverCleanOptions = AlranixGetFieldValue<RaiseEventOptions>(AlranixPhotonServerCleanOptionsField, null);
        EventCaching originalCachingOption = serverCleanOptions?.CachingOption ?? EventCaching.DoNotCache;
        RaiseEventOptions raiseEventOptions = serverCleanOptions ?? new RaiseEventOptions();
        raiseEventOptions.CachingOption = EventCaching.RemoveFromRoomCache;

        try
        {
            AlranixPhotonRaiseEventInternalMethod.Invoke(null, new object[]
            {
                (byte)202,
                removeFilter,
                raiseEventOptions,
                PhotonSendOptions.SendReliable
            });
        }
        catch (Exception exception)
        {
            NortaVexPlugin.Instance?.AlranixLog.LogDebug($"NortaVex could not clear instantiation cache for {photonView.name}: {exception.Message}");
        }
        finally
        {
            if (serverCleanOptions != null)
            {
                serverCleanOptions.CachingOption = originalCachingOption;
            }
        }
    }

    private static PhotonView? AlranixGetRunManagerPhotonView()
    {
        RunManagerPUN? runManagerPun = AlranixGetFieldValue<RunManagerPUN>(AlranixRunManagerPunField, RunManager.instance);
        if (runManagerPun == null)
        {
            return null;
        }

        return AlranixGetFieldValue<PhotonView>(AlranixRunManagerPunPhotonViewField, runManagerPun);
    }

    private static bool AlranixIsActorStillConnected(int actorNumber)
    {
        return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(actorNumber);
    }

    private string AlranixDescribeTrackedLateJoiners()
    {
        List<string> labels = new();
        foreach (int actorNumber in _nortaVexDetectedAt.Keys.OrderBy(value => value))
        {
            PlayerAvatar? avatar = AlranixFindAvatar(actorNumber);
            if (avatar != null)
            {
                labels.Add($"{AlranixGetAvatarDisplayName(avatar)} ({actorNumber})");
                continue;
            }

            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(actorNumber, out Player? player))
            {
                labels.Add($"{player.NickName} ({actorNumber})");
            }
            else
            {
                labels.Add(actorNumber.ToString());
            }
        }

        // An empty label list happens only when no joiners are tracked.
        return labels.Count == 0 ? "unknown players" : string.Join(", ", labels);
    }

    /// <summary>
    /// Room control needs the plugin to be enabled and this client to be the master client in a
    /// multiplayer room.
    /// </summary>
    private static bool AlranixCanHostRoomControl()
    {
        if (NortaVexPlugin.Instance == null || !NortaVexPlugin.Instance.AlranixEnabled.Value)
        {
            return false;
        }

        if (GameManager.instance == null || !PhotonNetwork.InRoom || !GameManager.Multiplayer() || !PhotonNetwork.IsMasterClient)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Late-join handling also needs level generation to have finished.
    /// </summary>
    private static bool AlranixCanHostLateJoinLogic()
    {
        if (!AlranixCanHostRoomControl())
        {
            return false;
        }

        if (GameDirector.instance == null || LevelGenerator.Instance == null)
        {
            return false;
        }

        return SemiFunc.LevelGenDone();
    }

    private static bool AlranixGetConnectRandom()
    {
        return AlranixGetFieldValue<bool>(AlranixGameManagerConnectRandomField, GameManager.instance);
    }

    private static bool AlranixGetAvatarSpawned(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<bool>(AlranixPlayerAvatarSpawnedField, avatar);
    }

    private static string AlranixGetAvatarSteamId(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<string>(AlranixPlayerAvatarSteamIdField, avatar) ?? string.Empty;
    }

    private static bool AlranixHasAvatarSteamIdentity(PlayerAvatar avatar)
    {
        return avatar != null && !string.IsNullOrWhiteSpace(AlranixGetAvatarSteamId(avatar));
    }

    private static string AlranixGetAvatarPlayerName(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<string>(AlranixPlayerAvatarPlayerNameField, avatar) ?? string.Empty;
    }

    private static bool AlranixGetAvatarLevelAnimationCompleted(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<bool>(AlranixPlayerAvatarLevelAnimationCompletedField, avatar);
    }

    private static bool AlranixHasSupportObjectsReady(PlayerAvatar avatar)
    {
        PlayerDeathHead? deathHead = AlranixGetAvatarDeathHead(avatar);
        if (deathHead == null || deathHead.playerAvatar != avatar || !AlranixGetDeathHeadSetup(deathHead))
        {
            return false;
        }

        PlayerTumble? tumble = AlranixGetAvatarTumble(avatar);
        return tumble != null && tumble.playerAvatar == avatar && AlranixGetTumbleSetup(tumble);
    }

    private static PlayerDeathHead? AlranixGetAvatarDeathHead(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<PlayerDeathHead>(AlranixPlayerAvatarDeathHeadField, avatar);
    }

    private static void AlranixSetAvatarDeathHead(PlayerAvatar avatar, PlayerDeathHead deathHead)
    {
        AlranixSetFieldValue(AlranixPlayerAvatarDeathHeadField, avatar, deathHead);
    }

    private static PlayerTumble? AlranixGetAvatarTumble(PlayerAvatar avatar)
    {
        return AlranixGetFieldValue<PlayerTumble>(AlranixPlayerAvatarTumbleField, avatar);
    }

    private static void AlranixSetAvatarTumble(PlayerAvatar avatar, PlayerTumble tumble)
    {
        AlranixSetFieldValue(AlranixPlayerAvatarTumbleField, avatar, tumble);
    }

    private static bool AlranixGetDeathHeadSetup(PlayerDeathHead deathHead)
    {
        return AlranixGetFieldValue<bool>(AlranixPlayerDeathHeadSetupField, deathHead);
    }

    private static PhysGrabObject? AlranixGetDeathHeadPhysGrabObject(PlayerDeathHead deathHead)
    {
        return AlranixGetFieldValue<PhysGrabObject>(AlranixPlayerDeathHeadPhysGrabObjectField, deathHead);
    }

    private static void AlranixSetDeathHeadSetup(PlayerDeathHead deathHead, bool setup)
    {
        AlranixSetFieldValue(AlranixPlayerDeathHeadSetupField, deathHead, setup);
    }

    private static PhysGrabObject? AlranixGetTumblePhysGrabObject(PlayerTumble tumble)
    {
        return AlranixGetFieldValue<PhysGrabObject>(AlranixPlayerTumblePhysGrabObjectField, tumble);
    }

    private static bool AlranixGetTumbleSetup(PlayerTumble tumble)
    {
        return AlranixGetFieldValue<bool>(AlranixPlayerTumbleSetupField, tumble);
    }

    private static GameObject? AlranixGetLevelDeathHeadPrefab()
    {
        return AlranixGetFieldValue<GameObject>(AlranixLevelGeneratorDeathHeadPrefabField, LevelGenerator.Instance);
    }

    private static GameObject? AlranixGetLevelTumblePrefab()
    {
        return AlranixGetFieldValue<GameObject>(AlranixLevelGeneratorTumblePrefabField, LevelGenerator.Instance);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns prefabs and assets. Keeping only objects in a
    /// valid, named scene limits the result to live scene instances.
    /// </summary>
    private static List<T> AlranixFindSceneObjects<T>() where T : UnityEngine.Object
    {
        List<T> results = new();
        foreach (T item in Resources.FindObjectsOfTypeAll<T>())
        {
            if (item == null)
            {
                continue;
            }

            if (item is Component component)
            {
                if (component.gameObject.scene.IsValid() && !string.IsNullOrWhiteSpace(component.gameObject.scene.name))
                {
                    results.Add(item);
                }

                continue;
            }

            if (item is GameObject gameObject && gameObject.scene.IsValid() && !string.IsNullOrWhiteSpace(gameObject.scene.name))
            {
                results.Add(item);
            }
        }

        return results;
    }

    /// <summary>
    /// Prefers the Photon nickname, then the avatar's player name, then the object name.
    /// </summary>
    private static string AlranixGetAvatarDisplayName(PlayerAvatar avatar)
    {
        if (avatar.photonView?.Owner != null && !string.IsNullOrWhiteSpace(avatar.photonView.Owner.NickName))
        {
            return avatar.photonView.Owner.NickName;
        }

        string playerName = AlranixGetAvatarPlayerName(avatar);
        return string.IsNullOrWhiteSpace(playerName) ? avatar.name : playerName;
    }

    private static ExitGamesPhotonHashtable AlranixConvertDictionaryToHashtable(Dictionary<string, int> dictionary)
    {
        ExitGamesPhotonHashtable hashtable = new();
        foreach (KeyValuePair<string, int> entry in dictionary)
        {
            hashtable[entry.Key] = entry.Value;
        }

        return hashtable;
    }

    /// <summary>
    /// Reads through reflection and never throws. A missing field, a null instance for an instance
    /// field, a type mismatch or a failing read all return default, so a missing game field reads
    /// as false or null.
    /// </summary>
    private static T? AlranixGetFieldValue<T>(FieldInfo? fieldInfo, object? instance)
    {
        if (fieldInfo == null || (!fieldInfo.IsStatic && instance == null))
        {
            return default;
        }

        try
        {
            object? value = fieldInfo.GetValue(fieldInfo.IsStatic ? null : instance);
            if (value is T typedValue)
            {
                return typedValue;
            }
        }
        catch
        {
        }

        return default;
    }

    /// <summary>
    /// Writes are silently skipped when the field or instance is missing or when the set throws.
    /// </summary>
    private static void AlranixSetFieldValue(FieldInfo? fieldInfo, object? instance, object? value)
    {
        if (fieldInfo == null || (!fieldInfo.IsStatic && instance == null))
        {
            return;
        }

        try
        {
            fieldInfo.SetValue(fieldInfo.IsStatic ? null : instance, value);
        }
        catch
        {
        }
    }
}
