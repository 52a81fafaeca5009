using System;
using System.IO;
using System.Linq;
using NortaVex;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaVex.Tests;

/// <summary>Starts the plug-in as the loader does, on the stand-in hosts, and quits the game after each test.</summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", "alranix.repo.nortavex.cfg");

    protected NortaVexPlugin Plugin = null!;

    protected static Room Room => PhotonNetwork.CurrentRoom!;

    protected static RunManager Run => RunManager.instance;

    protected static string Scene => SceneManager.GetActiveScene().name;

    protected static PlayerAvatar HostAvatar => SemiFunc.PlayerGetList().Single(avatar => avatar.photonView.OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

    /// <summary>Config lines, when given, are the user's edited config file.</summary>
    protected NortaVexPlugin Load(params string[] config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.Delete(ConfigPath);
        if (config.Length > 0)
        {
            File.WriteAllLines(ConfigPath, config);
        }

        return Plugin = new GameObject("BepInEx_Manager").AddComponent<NortaVexPlugin>();
    }

    protected void LoadInRunLevel(params string[] config)
    {
        Load(config);
        GameHost.HostRunLevel();
    }

    /// <summary>Live join off, and no run manager view, so waiting-room mode can't start and joiners are queued.</summary>
    protected void LoadInQueueMode(params string[] config)
    {
        LoadInRunLevel(new[] { "[General]", "LiveJoinActiveLevels = false" }.Concat(config).ToArray());
        UnityEngine.Object.Destroy(Run.GetComponent<PhotonView>()!);
    }

    /// <summary>A player joins, and their avatar reaches the host and is spawned by the level.</summary>
    protected static PlayerAvatar JoinAndSpawn(out Player joiner)
    {
        joiner = GameHost.Join("Latecomer");
        PlayerAvatar avatar = GameHost.AddAvatar(joiner);
        LevelGenerator.Instance.PlayerSpawn();
        return avatar;
    }

    protected static void Frames(float seconds, float step = 0.1f)
    {
        float end = Time.unscaledTime + seconds - (step / 10f);
        while (Time.unscaledTime < end)
        {
            Engine.Frame(step);
        }
    }

    public void Dispose() => Engine.Quit();
}
