// Stand-in for the game's own start-up and for the contents of its level scenes, which come from the
// game's assets: the managers it keeps across scenes, a hosted room, one run level with its
// generator, truck, spawn points, enemy, extraction point, item and the host's avatar, and players
// who join that room.
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class GameHost
{
    /// <summary>Hosts a room on this machine as master client and loads the first run level into it.</summary>
    public static void HostRunLevel(bool connectRandom = false)
    {
        PhotonNetwork.CreateRoom("NortaVex test room");
        GameObject managers = new("Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GameManager>().connectRandom = connectRandom;
        managers.AddComponent<SteamManager>();
        managers.AddComponent<StatsManager>().dictionaryOfDictionaries["playerHealth"] = new() { ["76561190000000001"] = 100 };
        managers.AddComponent<ShopManager>();
        managers.AddComponent<SessionManager>().crownedPlayerSteamID = "76561190000000001";
        GameObject runManager = NewView("Run Manager", 0).gameObject;
        runManager.AddComponent<RunManagerPUN>();
        runManager.AddComponent<RunManager>();
        Object.DontDestroyOnLoad(runManager);
        Object.DontDestroyOnLoad(NewView("Pun Manager", 0).gameObject.AddComponent<PunManager>().gameObject);

        RunManager.instance.levelCurrent = RunManager.instance.levels[0];
        Engine.LoadScene(RunManager.instance.levelCurrent.name, BuildRunLevel);
    }

    private static void BuildRunLevel()
    {
        LevelGenerator generator = NewView("Level Generator", 0).gameObject.AddComponent<LevelGenerator>();
        generator.PlayerDeathHeadPrefab = NewPrefab("PlayerDeathHead");
        generator.PlayerDeathHeadPrefab.AddComponent<PlayerDeathHead>();
        generator.PlayerTumblePrefab = NewPrefab("PlayerTumble");
        generator.PlayerTumblePrefab.AddComponent<PlayerTumble>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        NewView("Round Director", 0).gameObject.AddComponent<RoundDirector>();
        new GameObject("Network Manager").AddComponent<NetworkManager>();
        new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>().gameObject.AddComponent<TruckScreenText>();
        new GameObject("Spawn Point").AddComponent<SpawnPoint>().transform.position = new Vector3(20f, 0f, 0f);
        new GameObject("Enemy - Duck").AddComponent<Enemy>();
        NewView("Extraction Point", 0).gameObject.AddComponent<ExtractionPoint>();
        ItemAttributes item = NewView("Item Gun", 0).gameObject.AddComponent<ItemAttributes>();
        item.value = 4000;
        item.instanceName = "Item Gun/1";

        new GameObject("Player Controller").AddComponent<PlayerController>();
        PlayerAvatar host = AddAvatar(PhotonNetwork.LocalPlayer);
        host.Spawn(new Vector3(2f, 0f, 0f), Quaternion.identity);
    }

    /// <summary>A remote player enters the room; the room's callbacks hear of it.</summary>
    public static Player Join(string nickName) => PhotonNetwork.AddPlayer(nickName);

    /// <summary>The player's avatar, as their client instantiates it: owned by them, known by Steam id and name, not yet spawned.</summary>
    public static PlayerAvatar AddAvatar(Player player)
    {
        PhotonView view = NewView("PlayerAvatar " + player.NickName, player.ActorNumber);
        view.gameObject.AddComponent<PhysGrabber>();
        PlayerAvatar avatar = view.gameObject.AddComponent<PlayerAvatar>();
        avatar.steamID = "7656119000000000" + player.ActorNumber;
        avatar.playerName = player.NickName;
        return avatar;
    }

    public static void Leave(Player player) => PhotonNetwork.RemovePlayer(player);

    private static PhotonView NewView(string name, int ownerActorNumber)
    {
        PhotonView view = new GameObject(name).AddComponent<PhotonView>();
        view.ViewID = PhotonNetwork.AllocateViewID(ownerActorNumber);
        view.OwnerActorNr = ownerActorNumber;
        return view;
    }

    /// <summary>A prefab asset: in no scene, with a view and a grab object as the support prefabs carry.</summary>
    private static GameObject NewPrefab(string name)
    {
        GameObject prefab = new(name);
        prefab.scene = default;
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<PhysGrabObject>();
        return prefab;
    }
}
