using System.IO;
using System.Linq;
using HarmonyLib;
using NortaVex;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace NortaVex.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadBindsSettingsAndPatchesAndQuitRemovesThem()
    {
        // With no config lines the file is deleted first, so the plug-in writes its defaults, and
        // the written file must hold the default KeepRoomJoinable line.
        Load();
        Assert.Contains("KeepRoomJoinable = true", File.ReadAllText(ConfigPath));
        // The eight defaults in order: four switches on, leash radius 7, snap cooldown 0.75 s,
        // settle delay 1.25 s, settle timeout 8 s.
        Assert.Equal(
            new object[] { true, true, true, true, 7f, 0.75f, 1.25f, 8f },
            new object[]
            {
                Plugin.AlranixEnabled.Value, Plugin.AlranixKeepRoomJoinable.Value, Plugin.AlranixLiveJoinActiveLevels.Value,
                Plugin.AlranixQueueDuringActiveLevels.Value, Plugin.AlranixWaitingLeashRadius.Value, Plugin.AlranixWaitingSnapCooldown.Value,
                Plugin.AlranixSceneSwitchSettleDelay.Value, Plugin.AlranixSceneSwitchSettleTimeout.Value
            });
        // Exactly 20 methods must carry a patch owned by the plug-in's Harmony id.
        Assert.Equal(20, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("alranix.repo.nortavex")));

        // Quitting sends OnApplicationQuit and then destroys every object, after which no patch,
        // static runtime or runtime object may remain.
        Engine.Quit();
        Assert.False(Harmony.HasAnyPatches("alranix.repo.nortavex"));
        Assert.Null(NortaVexPlugin.Runtime);
        Assert.Empty(Resources.FindObjectsOfTypeAll<NortaVexRuntime>());

        // A partial config file overrides only the keys it names: KeepRoomJoinable is absent and
        // keeps its default of true.
        Load("[General]", "Enabled = false", "[WaitingRoom]", "WaitingLeashRadius = 3.5");
        Assert.False(Plugin.AlranixEnabled.Value);
        Assert.Equal(3.5f, Plugin.AlranixWaitingLeashRadius.Value);
        Assert.True(Plugin.AlranixKeepRoomJoinable.Value);

        // A second load reuses the runtime rather than adding another.
        Load();
        Assert.Single(Resources.FindObjectsOfTypeAll<NortaVexRuntime>());
    }
}

public class RoomTests : PluginTest
{
    [Fact]
    public void RoomStaysOpenAndTheLobbyIsUnlockedOncePerRoom()
    {
        LoadInRunLevel();
        // Hosting the run level already counts one lobby unlock.
        Assert.Equal(1, SteamManager.instance.LobbyUnlocks);
        // Pressing start in the lobby menu must leave the room open but not visible and add a
        // second unlock.
        new GameObject("Lobby").AddComponent<MenuPageLobby>().ButtonStart();
        Assert.True(Room.IsOpen);
        Assert.False(Room.IsVisible);
        Assert.Equal(2, SteamManager.instance.LobbyUnlocks);

        // Frames(1.1f) runs 11 frames, since it stops once time reaches start + 1.09; within them
        // the room must reopen, while the unlock count stays 2 because unlocking happens once per
        // room.
        Room.IsOpen = false;
        Frames(1.1f);
        Assert.True(Room.IsOpen);
        Assert.Equal(2, SteamManager.instance.LobbyUnlocks);
    }

    [Fact]
    public void RandomMatchmakingRoomIsMadeVisibleWithoutUnlockingTheLobby()
    {
        Load();
        // A room reached through random matchmaking is made visible instead, and Steam is never
        // asked to unlock.
        GameHost.HostRunLevel(connectRandom: true);
        new GameObject("Lobby").AddComponent<MenuPageLobby>().ButtonStart();
        Assert.True(Room.IsOpen);
        Assert.True(Room.IsVisible);
        Assert.Equal(0, SteamManager.instance.LobbyUnlocks);
    }

    [Fact]
    public void KeepRoomJoinableOffLeavesTheRoomClosed()
    {
        LoadInRunLevel("[General]", "KeepRoomJoinable = false");
        new GameObject("Lobby").AddComponent<MenuPageLobby>().ButtonStart();
        // With the setting off, 15 frames later the room is still closed and nothing was unlocked.
        Frames(1.5f);
        Assert.False(Room.IsOpen);
        Assert.Equal(0, SteamManager.instance.LobbyUnlocks);
    }
}

public class LateJoinTests : PluginTest
{
    /// <summary>
    /// Counts RPCs recorded as sent to one player under one method name.
    /// </summary>
    private static int Sent(Player target, string method) => Room.SentRpcs.Count(sent => sent.Target == target && sent.Method == method);

    [Fact]
    public void EnteringPlayerIsTrackedAndALeavingOneIsForgotten()
    {
        LoadInRunLevel();
        Player joiner = GameHost.Join("Latecomer");
        // A joiner in the room holds the level change, so the scene stays Station; once they
        // leave, the next ChangeLevel goes straight to Manor.
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Assert.Equal("Level - Station", Scene);

        GameHost.Leave(joiner);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Assert.Equal("Level - Manor", Scene);
    }

    [Fact]
    public void LiveJoinerIsAdmittedBesideTheTruck()
    {
        LoadInRunLevel();
        PlayerAvatar avatar = JoinAndSpawn(out _);
        Assert.True(avatar.spawned);
        // The admitted avatar must sit 2.2 units from the origin, compared to three decimal
        // places.
        Assert.Equal(2.2f, Vector3.Distance(avatar.transform.position, Vector3.zero), 3);
    }

    [Fact]
    public void OriginalSpawnRunsWhenTheLevelIsNotGenerated()
    {
        LoadInRunLevel();
        LevelGenerator.Instance.Generated = false;
        PlayerAvatar avatar = JoinAndSpawn(out _);
        Assert.Equal(new Vector3(20f, 0f, 0f), avatar.transform.position);
    }

    [Fact]
    public void WaitingRoomModePrunesTheLevelOnceAndHoldsJoiners()
    {
        LoadInRunLevel("[General]", "LiveJoinActiveLevels = false");
        Frames(1f);
        PlayerAvatar avatar = JoinAndSpawn(out _);
        Frames(1f);
        // Waiting-room mode must remove exactly two buffered entries, in this order: the run
        // manager's UpdateLevelRPC, then the level generator's view with no method name, and must
        // leave the joiner unspawned.
        Assert.Equal(
            new (int, string?)[] { (Run.GetComponent<PhotonView>()!.ViewID, "UpdateLevelRPC"), (LevelGenerator.Instance.GetComponent<PhotonView>()!.ViewID, null) },
            Room.RemovedBufferedRpcs);
        Assert.False(avatar.spawned);

        // In waiting-room mode the change is not held even with a joiner present.
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Assert.Equal("Level - Manor", Scene);
    }

    [Theory]
    [InlineData(true, "GenerateDone")]
    [InlineData(false, null)]
    public void BufferedLevelStateIsPrunedOnlyOnceTheLevelHasGenerated(bool liveJoin, string? pruned)
    {
        // The same config line is written as True or False, and in both cases nothing is pruned
        // while Generated is false; one frame after it turns true, live join prunes GenerateDone
        // and waiting-room mode prunes the level generator view with no method name.
        LoadInRunLevel("[General]", $"LiveJoinActiveLevels = {liveJoin}");
        LevelGenerator.Instance.Generated = false;
        Frames(0.5f);
        Assert.Empty(Room.RemovedBufferedRpcs);
        LevelGenerator.Instance.Generated = true;
        Engine.Frame();
        Assert.Contains((LevelGenerator.Instance.GetComponent<PhotonView>()!.ViewID, pruned), Room.RemovedBufferedRpcs);
    }

    [Fact]
    public void HeldSceneChangeIsReplayedWhenWaitingRoomModeStarts()
    {
        LoadInRunLevel();
        JoinAndSpawn(out _);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(0.5f);
        // Switching to waiting-room mode while a change is held must replay it on the very next
        // frame.
        Plugin.AlranixLiveJoinActiveLevels.Value = false;
        Engine.Frame();
        Assert.Equal("Level - Manor", Scene);
    }

    [Fact]
    public void SceneChangeIsHeldUntilTheJoinerIsSyncedAndReplayedOnce()
    {
        LoadInRunLevel();
        JoinAndSpawn(out _);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        // With default settings the held change is still pending after 4.4 s, must go through by
        // 5.0 s, and the scene must then stay Manor for 2 more seconds.
        Frames(4.4f);
        Assert.Equal("Level - Station", Scene);
        Frames(0.6f);
        Assert.Equal("Level - Manor", Scene);
        Frames(2f);
        Assert.Equal("Level - Manor", Scene);
    }

    [Fact]
    public void SceneChangeIsReplayedAtTheSettleTimeout()
    {
        // A settle delay of 30 s is longer than the 2-s timeout, so the timeout decides: still
        // held at 1.8 s, through by 2.2 s.
        LoadInRunLevel("[WaitingRoom]", "SceneSwitchSettleDelay = 30", "SceneSwitchSettleTimeout = 2");
        JoinAndSpawn(out _);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(1.8f);
        Assert.Equal("Level - Station", Scene);
        Frames(0.4f);
        Assert.Equal("Level - Manor", Scene);
    }

    [Theory]
    [InlineData(true, RunManager.ChangeLevelType.Normal, "Level - Manor")]
    [InlineData(false, RunManager.ChangeLevelType.MainMenu, "Level - Main Menu")]
    [InlineData(false, RunManager.ChangeLevelType.LobbyMenu, "Level - Lobby Menu")]
    public void CompletedLevelAndMenuReturnAreNeverHeld(bool completed, RunManager.ChangeLevelType type, string next)
    {
        LoadInRunLevel();
        JoinAndSpawn(out _);
        // A completed level or a return to a menu goes through at once, without a single frame
        // passing.
        Run.ChangeLevel(completed, false, type);
        Assert.Equal(next, Scene);
    }

    [Fact]
    public void LiveJoinerIsStagedIntoTheLevelAtTheRuntimeDelaysOnce()
    {
        LoadInRunLevel();
        JoinAndSpawn(out Player joiner);
        // The replies a staged joiner must receive only after GenerateDone.
        string[] replay = { "ReceiveSyncData", "SetItemNameRPC", "GetValueRPC", "UpdateHealthRPC", "CrownPlayerRPC", "SyncHaul", "ExtractionPointsUnlockRPC" };

        // Expected timeline: UpdateLevelRPC once between 1.8 and 2.2 s, GenerateDone between 2.2
        // and 3.7 s, every replay method between 3.7 and 4.7 s, then no further RPC to anyone for
        // 3 s.
        Frames(1.8f);
        Assert.Equal(0, Sent(joiner, "UpdateLevelRPC"));
        Frames(0.4f);
        Assert.Equal(1, Sent(joiner, "UpdateLevelRPC"));
        Assert.Equal(0, Sent(joiner, "GenerateDone"));
        Frames(1.5f);
        Assert.Equal(1, Sent(joiner, "GenerateDone"));
        Assert.All(replay, method => Assert.Equal(0, Sent(joiner, method)));
        Frames(1f);
        Assert.All(replay, method => Assert.NotEqual(0, Sent(joiner, method)));
        int sent = Room.SentRpcs.Count;
        Frames(3f);
        Assert.Equal(sent, Room.SentRpcs.Count);
    }

    [Fact]
    public void QueuedJoinerIsParkedAndLeashedNoMoreOftenThanTheCooldown()
    {
        LoadInQueueMode();
        PlayerAvatar avatar = JoinAndSpawn(out _);
        Vector3 spot = avatar.transform.position;
        Assert.Equal(2.2f, Vector3.Distance(spot, Vector3.zero), 3);

        // Default leash radius 7: moving 6 units away is tolerated, moving 8 units away snaps back
        // on the next frame.
        avatar.transform.position = spot + new Vector3(6f, 0f, 0f);
        Frames(0.5f);
        Assert.Equal(spot + new Vector3(6f, 0f, 0f), avatar.transform.position);
        avatar.transform.position = spot + new Vector3(8f, 0f, 0f);
        Engine.Frame();
        Assert.Equal(spot, avatar.transform.position);
        // The cooldown is 0.75 s, so a second stray right after a snap stays put for 0.5 s and
        // must be pulled back by 0.9 s.
        avatar.transform.position = spot + new Vector3(8f, 0f, 0f);
        Frames(0.5f);
        Assert.NotEqual(spot, avatar.transform.position);
        Frames(0.4f);
        Assert.Equal(spot, avatar.transform.position);
    }

    [Fact]
    public void AvatarsGetSupportObjectsAndJoinersAreAddedToEnemiesOnce()
    {
        LoadInRunLevel();
        // After 0.2 s exactly one network-instantiated object holds a PlayerDeathHead, and both it
        // and the tumble point back at the host avatar.
        Frames(0.2f);
        Assert.Same(HostAvatar, Room.Instantiated.Select(created => created.GetComponent<PlayerDeathHead>()).Single(head => head != null)!.playerAvatar);
        Assert.Same(HostAvatar, HostAvatar.tumble.playerAvatar);

        PlayerAvatar avatar = JoinAndSpawn(out _);
        Frames(3f);
        // Three seconds after spawning, the joiner's view ID must be the only one added to the
        // single enemy, and added once.
        Assert.Equal(new[] { avatar.photonView.ViewID }, Object.FindObjectsOfType<Enemy>().Single().PlayersAdded);
        Assert.Same(avatar, avatar.tumble.playerAvatar);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HeldJoinerIsLeftOutOfTheTruckChecks(bool held)
    {
        // When held, the joiner is left out, so the host alone in the truck makes all players
        // count as in it, and self-destruction kills only the host; when live, the joiner blocks
        // the check and dies too.
        LoadInRunLevel(held ? new[] { "[General]", "LiveJoinActiveLevels = false" } : new string[0]);
        PlayerAvatar joiner = JoinAndSpawn(out _);
        HostAvatar.RoomVolumeCheck.inTruck = true;
        Assert.Equal(held, SemiFunc.PlayersAllInTruck());

        Object.FindObjectsOfType<TruckScreenText>().Single().PlayerSelfDestruction();
        Assert.True(HostAvatar.deadSet);
        Assert.Equal(!held, joiner.deadSet);
    }
}

public class SettleRuleTests : PluginTest
{
    [Fact]
    public void SettleTimeoutIsAtLeastOneSecond()
    {
        // A 0.2-s timeout is raised to 1 s: a joiner with no avatar holds the change through 0.8
        // s, and it goes through by 1.2 s.
        LoadInRunLevel("[WaitingRoom]", "SceneSwitchSettleTimeout = 0.2");
        GameHost.Join("Latecomer");
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(0.8f);
        Assert.Equal("Level - Station", Scene);
        Frames(0.4f);
        Assert.Equal("Level - Manor", Scene);
    }

    [Fact]
    public void SecondChangeLevelKeepsTheFirstRequestTimeAndTakesTheNewArguments()
    {
        LoadInRunLevel("[WaitingRoom]", "SceneSwitchSettleTimeout = 2");
        GameHost.Join("Latecomer");
        // The first request at 0 s starts the 2-s timeout; the second at 1.5 s only replaces the
        // arguments, so Shop is loaded by 2.2 s rather than at 3.5 s.
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(1f);
        GameHost.Join("Second latecomer");
        Frames(0.5f);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        Assert.Equal("Level - Station", Scene);
        Frames(0.7f);
        Assert.Equal("Level - Shop", Scene);
    }

    [Fact]
    public void SettleDelayIsAtLeastThreeQuartersOfASecond()
    {
        // Settle delay 0.1 in queue mode; with 0.02-s steps the change must still be held at 0.85
        // s and go through by 1.15 s, so 0.1 is not honoured.
        LoadInQueueMode("[WaitingRoom]", "SceneSwitchSettleDelay = 0.1");
        JoinAndSpawn(out _);
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(0.85f, 0.02f);
        Assert.Equal("Level - Station", Scene);
        Frames(0.3f, 0.02f);
        Assert.Equal("Level - Manor", Scene);
    }

    [Fact]
    public void JoinerWithTheLevelAnimationDoneSettlesBeforeTheSettleDelay()
    {
        LoadInQueueMode();
        // A joiner whose level animation has finished settles early: Manor must load within 0.9 s,
        // under the 1.25-s default delay.
        JoinAndSpawn(out _).levelAnimationCompleted = true;
        Run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Frames(0.9f, 0.02f);
        Assert.Equal("Level - Manor", Scene);
    }
}

public class GuardTests : PluginTest
{
    /// <summary>
    /// Builds an RPC event with PUN's keys: 0 view ID, 4 arguments, 3 method name and 5 shortcut
    /// index into RpcList, the last two added only when given.
    /// </summary>
    private static ExitGames.Client.Photon.Hashtable RpcEvent(int viewId, string? name, byte? shortcut = null, params object[] args)
    {
        ExitGames.Client.Photon.Hashtable rpc = new() { [(byte)0] = viewId, [(byte)4] = args };
        if (name != null)
        {
            rpc[(byte)3] = name;
        }

        if (shortcut != null)
        {
            rpc[(byte)5] = shortcut.Value;
        }

        return rpc;
    }

    [Fact]
    public void GrabRpcsRunOnlyForAViewWithAGrabber()
    {
        LoadInRunLevel();
        PhysGrabObject crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
        StaticGrabObject lever = new GameObject("Lever").AddComponent<StaticGrabObject>();
        // Each bad ID is rejected: 0, a view that does not exist, and an existing view (the round
        // director's) with no grabber behind it; only the host avatar's view adds a grabber.
        foreach (int badId in new[] { 0, 98765, RoundDirector.instance.photonView.ViewID })
        {
            crate.GrabStartedRPC(badId, new PhotonMessageInfo());
            crate.GrabPlayerAddRPC(badId);
            lever.GrabStartedRPC(badId);
        }

        Assert.Empty(crate.playerGrabbing);
        Assert.Empty(lever.playerGrabbing);
        crate.GrabStartedRPC(HostAvatar.photonView.ViewID, new PhotonMessageInfo());
        lever.GrabStartedRPC(HostAvatar.photonView.ViewID);
        Assert.Single(crate.playerGrabbing);
        Assert.Single(lever.playerGrabbing);
    }

    [Fact]
    public void ListedRpcsForAMissingViewAreSilencedByNameAndShortcut()
    {
        LoadInRunLevel();
        // Ensures the name is listed, so its index can serve as the shortcut byte below.
        if (!PhotonNetwork.PhotonServerSettings.RpcList.Contains("RPC_RequestEquip"))
        {
            PhotonNetwork.PhotonServerSettings.RpcList.Add("RPC_RequestEquip");
        }

        byte equip = (byte)PhotonNetwork.PhotonServerSettings.RpcList.IndexOf("RPC_RequestEquip");
        PhysGrabObject crate = HostAvatar.gameObject.AddComponent<PhysGrabObject>();
        // For a missing view, a listed RPC is dropped whether sent by name or by shortcut, so
        // nothing executes.
        PhotonNetwork.ExecuteRpc(RpcEvent(98765, "GrabStartedRPC", null, 1));
        PhotonNetwork.ExecuteRpc(RpcEvent(98765, null, equip));
        Assert.Empty(Room.ExecutedRpcs);

        // An RPC not on the list still runs for a missing view, and a grab on a real view runs,
        // making two.
        PhotonNetwork.ExecuteRpc(RpcEvent(98765, "UpdateHealthRPC"));
        PhotonNetwork.ExecuteRpc(RpcEvent(HostAvatar.photonView.ViewID, "GrabStartedRPC", null, HostAvatar.photonView.ViewID));
        Assert.Equal(2, Room.ExecutedRpcs.Count);
        Assert.Single(crate.playerGrabbing);

        Engine.Quit();
        Load("[General]", "Enabled = false");
        // With the plug-in disabled the same grab RPC for a missing view executes, making three.
        PhotonNetwork.ExecuteRpc(RpcEvent(98765, "GrabStartedRPC", null, 1));
        Assert.Equal(3, Room.ExecutedRpcs.Count);
    }

    [Fact]
    public void ExtractionActivationRunsOnlyForALiveExtractionPoint()
    {
        LoadInRunLevel();
        RoundDirector director = RoundDirector.instance;
        // Neither RPC activates anything for 0, a missing view, or the director's own view; only a
        // real extraction point's view turns activation on and becomes current.
        foreach (int badId in new[] { 0, 98765, director.photonView.ViewID })
        {
            director.RequestExtractionPointActivationRPC(badId);
            director.ExtractionPointActivateRPC(badId);
        }

        Assert.False(director.extractionPointActive);
        ExtractionPoint point = Object.FindObjectsOfType<ExtractionPoint>().Single();
        director.RequestExtractionPointActivationRPC(point.photonView.ViewID);
        Assert.True(director.extractionPointActive);
        Assert.Same(point, director.extractionPointCurrent);
    }
}
