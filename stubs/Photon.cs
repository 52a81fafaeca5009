// Stand-in for Photon PUN and Photon Realtime: no network, one room on this machine that records in
// memory the RPCs sent (view, method, target, arguments), the RPCs run, the buffered RPCs removed,
// the objects instantiated and the events raised, so each effect can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Hashtable
    {
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new() { Reliability = true };

        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public class Room
    {
        internal readonly List<(int ViewId, string Method, Player Target, object[] Args)> SentRpcs = new();
        internal readonly List<(int ViewId, string? Method)> ExecutedRpcs = new();
        internal readonly List<(int ViewId, string? Method)> RemovedBufferedRpcs = new();
        internal readonly List<GameObject> Instantiated = new();
        internal readonly List<(byte Code, object Content, EventCaching Caching)> RaisedEvents = new();

        internal Room(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Dictionary<int, Player> Players { get; } = new();
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        RemoveFromRoomCache = 6
    }

    public class RaiseEventOptions
    {
        public EventCaching CachingOption;
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class ServerSettings
    {
        public List<string> RpcList = new();
    }

    public static class PhotonNetwork
    {
        // Keys of the RPC event hashtable: target view id, method name, arguments, RPC-list shortcut;
        // keyByteSeven keys an instantiation id in the remove filter.
        private static byte keyByteZero = 0;
        private static byte keyByteThree = 3;
        private static byte keyByteFour = 4;
        private static byte keyByteFive = 5;
        private static byte keyByteSeven = 7;
        private static Hashtable removeFilter = new();
        private static RaiseEventOptions ServerCleanOptions = new();

        internal static readonly Dictionary<int, PhotonView> Views = new();
        private static int _nextActorNumber;
        private static int _nextViewNumber;

        public static Room? CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new(-1, "Host");
        /// <summary>
        /// Any room makes this machine the master client here, unlike PUN, where only the player
        /// the server names as master is one.
        /// </summary>
        public static bool IsMasterClient => InRoom;
        public static ServerSettings PhotonServerSettings { get; } = new();

        /// <summary>Creates the room with this machine in it as actor 1, the master client.</summary>
        internal static Room CreateRoom(string name)
        {
            Views.Clear();
            _nextActorNumber = 0;
            _nextViewNumber = 0;
            CurrentRoom = new Room(name);
            LocalPlayer = AddPlayer("Host", announce: false);
            return CurrentRoom;
        }

        /// <summary>A remote player enters the room; every callbacks behaviour hears of it.</summary>
        internal static Player AddPlayer(string nickName, bool announce = true)
        {
            Player player = new(++_nextActorNumber, nickName);
            CurrentRoom!.Players[player.ActorNumber] = player;
            if (announce)
            {
                foreach (MonoBehaviourPunCallbacks callbacks in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
                {
                    callbacks.OnPlayerEnteredRoom(player);
                }
            }

            return player;
        }

        internal static void RemovePlayer(Player player)
        {
            CurrentRoom!.Players.Remove(player.ActorNumber);
            foreach (MonoBehaviourPunCallbacks callbacks in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
            {
                callbacks.OnPlayerLeftRoom(player);
            }
        }

        /// <summary>
        /// One counter serves every owner here and has no cap, unlike PUN, which counts ids per
        /// player within that player's block of 1000.
        /// </summary>
        internal static int AllocateViewID(int ownerActorNumber) => (ownerActorNumber * 1000) + ++_nextViewNumber;

        /// <summary>Clones the prefab of that name and gives each of its views an id owned by this machine.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            // The prefab is looked up among loaded objects that belong to no scene, where PUN
            // loads it by name from a Resources folder through its prefab pool.
            GameObject prefab = Resources.FindObjectsOfTypeAll<GameObject>().First(candidate => candidate.name == prefabName && !candidate.scene.IsValid());
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in instance.GetComponents<PhotonView>())
            {
                view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
                view.OwnerActorNr = LocalPlayer.ActorNumber;
                view.InstantiationId = view.ViewID;
            }

            CurrentRoom!.Instantiated.Add(instance);
            return instance;
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string? methodName = null, int[]? callerActors = null)
        {
            CurrentRoom!.RemovedBufferedRpcs.Add((viewId, methodName));
        }

        public static PhotonView? GetPhotonView(int viewID)
        {
            return Views.TryGetValue(viewID, out PhotonView? view) && view != null ? view : null;
        }

        /// <summary>
        /// Runs a received RPC: the target view's behaviour method named by the event (or by its
        /// RpcList shortcut), with the event's arguments and a PhotonMessageInfo where the method takes one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExecuteRpc(Hashtable rpcData)
        {
            int viewId = (int)rpcData[keyByteZero]!;
            string? methodName = rpcData[keyByteFive] is byte shortcut ? PhotonServerSettings.RpcList[shortcut] : rpcData[keyByteThree] as string;
            object[] arguments = rpcData[keyByteFour] as object[] ?? Array.Empty<object>();
            CurrentRoom!.ExecutedRpcs.Add((viewId, methodName));
            PhotonView? view = GetPhotonView(viewId);
            if (view == null)
            {
                Console.WriteLine($"[Error  :    Photon] Received RPC \"{methodName}\" for viewID {viewId} but this PhotonView does not exist!");
                return;
            }

            foreach (MonoBehaviour behaviour in view.gameObject.GetComponents<MonoBehaviour>())
            {
                // Any method with that name is taken, with no [PunRPC] check, which PUN requires.
                MethodInfo? method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(candidate => candidate.Name == methodName);
                if (method != null)
                {
                    // The added PhotonMessageInfo always names this machine as the sender, where
                    // PUN names the player who sent the RPC.
                    object[] call = method.GetParameters().Length > arguments.Length
                        ? arguments.Append(new PhotonMessageInfo { Sender = LocalPlayer }).ToArray()
                        : arguments;
                    method.Invoke(behaviour, call);
                    return;
                }
            }
        }

        private static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            CurrentRoom!.RaisedEvents.Add((eventCode, eventContent, raiseEventOptions.CachingOption));
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                PhotonNetwork.Views[value] = this;
            }
        }

        public int OwnerActorNr { get; set; }
        public Player? Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out Player? owner) ? owner : null;
        public int InstantiationId { get; set; }

        public static PhotonView? Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        /// <summary>Sends to one player: the room records it.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            // The call is only recorded, even when the target is this machine, where PUN runs it
            // locally.
            PhotonNetwork.CurrentRoom!.SentRpcs.Add((ViewID, methodName, targetPlayer, parameters));
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>()!;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }
    }
}
