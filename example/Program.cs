// Starts NortaVex as the loader does and plays the game's part around it: this machine hosts a run
// level, a player joins mid-level, the host changes level while they settle, and the game quits.
using System;
using System.Linq;
using NortaVex;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

new GameObject("BepInEx_Manager").AddComponent<NortaVexPlugin>();
GameHost.HostRunLevel();
Room room = PhotonNetwork.CurrentRoom!;
string level = SceneManager.GetActiveScene().name;
RunFrames(2f);

Player joiner = GameHost.Join("Latecomer");
// The joiner's client loads the level for a few seconds before its avatar reaches the host.
RunFrames(5f);
GameHost.AddAvatar(joiner);
LevelGenerator.Instance.PlayerSpawn();
RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
Console.WriteLine($"After ChangeLevel the scene is still {SceneManager.GetActiveScene().name}.");
for (int frame = 0; frame < 200 && SceneManager.GetActiveScene().name == level; frame++)
{
    Engine.Frame();
}

Console.WriteLine($"Scene now: {SceneManager.GetActiveScene().name}");
Console.WriteLine($"Room {room.Name}: open {room.IsOpen}, visible {room.IsVisible}; Steam lobby unlocks: {SteamManager.instance.LobbyUnlocks}");
Console.WriteLine($"Buffered RPCs removed: {string.Join(", ", room.RemovedBufferedRpcs.Select(removed => $"{removed.Method ?? "all"} on view {removed.ViewId}"))}");
Console.WriteLine($"RPCs sent to {joiner.NickName}: {string.Join(", ", room.SentRpcs.Where(sent => sent.Target == joiner).Select(sent => sent.Method))}");
Engine.Quit();

static void RunFrames(float seconds)
{
    for (float elapsed = 0f; elapsed < seconds; elapsed += 0.1f)
    {
        Engine.Frame();
    }
}
