// Stand-in for the co-op game that loads NortaVex: only the classes, fields and methods that the
// plug-in uses, each doing the plain thing its name says. Methods that NortaVex patches are kept out
// of line (NoInlining) so a Harmony patch always takes. Fields that NortaVex reads by reflection
// keep their exact names and stay non-public.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class Level
{
    public Level(string name)
    {
        this.name = name;
    }

    public string name { get; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    internal bool connectRandom;

    private void Awake() => instance = this;

    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    private void Awake() => instance = this;
}

public class RunManagerPUN : MonoBehaviour
{
    private PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType
    {
        Normal,
        RunLevel,
        LobbyMenu,
        MainMenu,
        Shop
    }

    public static RunManager instance;
    public Level levelMainMenu = new("Level - Main Menu");
    public Level levelLobbyMenu = new("Level - Lobby Menu");
    public Level levelShop = new("Level - Shop");
    public List<Level> levels = new() { new("Level - Station"), new("Level - Manor") };
    public Level levelCurrent;
    public int levelsCompleted;
    private bool gameOver;
    private RunManagerPUN runManagerPUN;

    private void Awake()
    {
        instance = this;
        levelCurrent = levelLobbyMenu;
        runManagerPUN = GetComponent<RunManagerPUN>();
    }

    /// <summary>Picks the next level (a menu, the shop or the next run level) and loads its scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        if (_completedLevel)
        {
            levelsCompleted++;
        }

        gameOver = _levelFailed;
        levelCurrent = _changeLevelType switch
        {
            ChangeLevelType.MainMenu => levelMainMenu,
            ChangeLevelType.LobbyMenu => levelLobbyMenu,
            ChangeLevelType.Shop => levelShop,
            _ => levels[(levels.IndexOf(levelCurrent) + 1) % levels.Count]
        };
        Engine.LoadScene(levelCurrent.name);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated = true;
    private PhotonView PhotonView;
    internal GameObject PlayerDeathHeadPrefab;
    internal GameObject PlayerTumblePrefab;

    private void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
    }

    /// <summary>Spawns every avatar not yet spawned at the level's spawn points, in turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        SpawnPoint[] spawnPoints = FindObjectsOfType<SpawnPoint>();
        int index = 0;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList().Where(player => !player.spawned))
        {
            Transform spot = spawnPoints[index++ % spawnPoints.Length].transform;
            player.Spawn(spot.position, spot.rotation);
        }
    }
}

public class PlayerHealth
{
    public int health = 100;
    public int maxHealth = 100;
}

/// <summary>The stand-in has no room volumes: the in-truck state is set where the player stands.</summary>
public class RoomVolumeCheck
{
    public bool inTruck;

    public void CheckSet()
    {
    }
}

public class PlayerAvatar : MonoBehaviourPun
{
    public PlayerHealth playerHealth = new();
    public RoomVolumeCheck RoomVolumeCheck = new();
    public PlayerTumble tumble;
    public bool isDisabled;
    public bool deadSet;
    internal bool spawned;
    private PlayerDeathHead playerDeathHead;
    internal string steamID;
    internal string playerName;
    internal bool levelAnimationCompleted;

    public void Spawn(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        spawned = true;
    }

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private PhysGrabObject physGrabObject;
    private bool setup;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    public void SetupDone() => setup = true;
}

public class PlayerTumble : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public bool tumbleOverride;
    private PhysGrabObject physGrabObject;
    private bool setup;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    public void SetupDone() => setup = true;
}

public class PhysGrabber : MonoBehaviour
{
    public Vector3 physGrabPoint;

    /// <summary>The grabber behind a player view id, as the grab RPCs look it up.</summary>
    internal static PhysGrabber Of(int playerPhotonID) => PhotonView.Find(playerPhotonID)!.GetComponent<PhysGrabber>()!;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLinkRPC(int playerPhotonID, int colliderID, Vector3 point, Vector3 cameraRelativeGrabPoint, Vector3 cameraRelativeGrabRotation) =>
        PhysGrabber.Of(playerPhotonID).physGrabPoint = point;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPointSyncRPC(int playerPhotonID, Vector3 point) => PhysGrabber.Of(playerPhotonID).physGrabPoint = point;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo info) => playerGrabbing.Add(PhysGrabber.Of(playerPhotonID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID) => playerGrabbing.Add(PhysGrabber.Of(photonViewID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerRemoveRPC(int photonViewID) => playerGrabbing.Remove(PhysGrabber.Of(photonViewID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEndedRPC(int playerPhotonID, PhotonMessageInfo info) => playerGrabbing.Remove(PhysGrabber.Of(playerPhotonID));
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLinkRPC(int playerPhotonID, Vector3 point) => PhysGrabber.Of(playerPhotonID).physGrabPoint = point;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPointSyncRPC(int playerPhotonID, Vector3 point) => PhysGrabber.Of(playerPhotonID).physGrabPoint = point;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID) => playerGrabbing.Add(PhysGrabber.Of(playerPhotonID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEndedRPC(int playerPhotonID) => playerGrabbing.Remove(PhysGrabber.Of(playerPhotonID));
}

public class ExtractionPoint : MonoBehaviourPun
{
}

public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public bool allExtractionPointsCompleted;
    public int totalHaul;

    private void Awake() => instance = this;

    /// <summary>The host grants a client's request by activating the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID) => ExtractionPointActivateRPC(photonViewID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivateRPC(int photonViewID)
    {
        extractionPointCurrent = PhotonView.Find(photonViewID)!.GetComponent<ExtractionPoint>()!;
        extractionPointActive = true;
    }
}

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState
    {
        Idle,
        Equipping,
        Equipped,
        Unequipping
    }

    public ItemState currentState;
    public int ownerPlayerId;
    public int inventorySpotIndex;
}

public class ItemAttributes : MonoBehaviourPun
{
    public int value;
    public string instanceName;
    public string itemAssetName;
    public bool disableUI;
    public ItemEquippable itemEquippable;

    private void Awake() => itemEquippable = GetComponent<ItemEquippable>();
}

public class SpawnPoint : MonoBehaviour
{
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake() => instance = this;
}

public class Enemy : MonoBehaviour
{
    internal readonly List<int> PlayersAdded = new();

    public void PlayerAdded(int photonID) => PlayersAdded.Add(photonID);
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    internal int LobbyUnlocks;

    private void Awake() => instance = this;

    public void UnlockLobby(bool _privateLobby) => LobbyUnlocks++;
}

public class PunManager : MonoBehaviourPun
{
    public static PunManager instance;

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();

    private void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;

    private void Awake() => instance = this;
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public string crownedPlayerSteamID;

    private void Awake() => instance = this;
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
    }
}

public class MenuPageLobby : MonoBehaviour
{
    /// <summary>Starting the run closes the room to new players, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        PhotonNetwork.CurrentRoom!.IsOpen = false;
        PhotonNetwork.CurrentRoom.IsVisible = false;
    }
}

public class TruckScreenText : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSelfDestruction()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            player.PlayerDeath(-1);
        }
    }
}

public static class SemiFunc
{
    public static List<PlayerAvatar> PlayerGetList() => Resources.FindObjectsOfTypeAll<PlayerAvatar>().ToList();

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool MenuLevel() =>
        RunManager.instance != null &&
        (RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu || RunManager.instance.levelCurrent == RunManager.instance.levelLobbyMenu);

    public static bool LevelGenDone() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool PlayersAllInTruck() => PlayerGetList().All(player => player.RoomVolumeCheck.inTruck);
}
