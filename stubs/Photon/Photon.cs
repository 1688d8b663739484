/*
 * Stand-in for the network service (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), plain:
 * one process is one client. The driver (StandIn.Network) puts the client offline or in a room
 * with other players and can hand over the master role. RaiseEvent stamps Sender with the local
 * actor and raises an event whose receivers include this client on NetworkingClient.EventReceived
 * on the next frame, with the payload unchanged; every send is kept for the driver to read, and
 * the driver can deliver an event from another actor. Instantiate clones a prefab from Resources
 * with a PhotonView and a new ViewID. PhotonView.RPC runs the method here at once
 * when its target includes this client, and keeps buffered calls until RemoveBufferedRPCs removes
 * them. SetRoomOpen opens or closes the room, and the server's confirmation of a close comes at
 * once (persistentObjectsRoomClosed).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum DisconnectCause { None }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => PhotonNetworkState.local == this;
        public bool IsMasterClient => PhotonNetworkState.room != null && PhotonNetworkState.room.MasterClientId == ActorNumber;
        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    public class Room
    {
        internal Room(string name) => Name = name;
        public string Name { get; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; } = 6;
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public DisconnectCause DisconnectedCause { get; internal set; }
        internal void Raise(EventData data) => EventReceived?.Invoke(data);
    }

    internal static class PhotonNetworkState
    {
        internal static Room room;
        internal static Player local = new(1, "Player");
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public static class PhotonNetwork
    {
        internal static readonly List<EventData> queued = new();
        internal static readonly List<(byte code, object content, RaiseEventOptions options)> sent = new();
        internal static readonly Dictionary<int, PhotonView> views = new();
        internal static int nextViewId = 1;
        // Buffered calls: the view, the method and the caller's actor number.
        internal static readonly List<(int viewId, string method, int actor)> buffered = new();
        static bool persistentObjectsRoomClosed;
        static bool hooked;

        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static bool InRoom => PhotonNetworkState.room != null;
        public static Room CurrentRoom => PhotonNetworkState.room;
        public static Player LocalPlayer => PhotonNetworkState.local;
        public static Player MasterClient => InRoom && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out var p) ? p : InRoom ? null : LocalPlayer;
        // Offline, this client is its own master.
        public static bool IsMasterClient => !InRoom || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new[] { LocalPlayer };
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);
        public static string CloudRegion => InRoom ? "eu" : null;
        public static IEnumerable<PhotonView> PhotonViewCollection => views.Values;

        // One process: no round trip.
        public static int GetPing() => 0;

        public static void SetRoomOpen(bool open)
        {
            if (!InRoom) return;
            CurrentRoom.IsOpen = open;
            persistentObjectsRoomClosed = !open;
        }

        public static bool RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            if (!IsMasterClient) return false;
            buffered.RemoveAll(b => (viewId == 0 || b.viewId == viewId) && (methodName == null || b.method == methodName)
                && (callersActorNumbers == null || callersActorNumbers.Contains(b.actor)));
            return true;
        }

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.FrameStarted += () =>
            {
                var due = queued.ToList();
                queued.Clear();
                foreach (var e in due) NetworkingClient.Raise(e);
            };
        }

        internal static bool Reaches(RaiseEventOptions options, int actor, int sender)
        {
            options ??= RaiseEventOptions.Default;
            if (options.TargetActors != null) return options.TargetActors.Contains(actor);
            return options.Receivers switch
            {
                ReceiverGroup.All => true,
                ReceiverGroup.MasterClient => CurrentRoom?.MasterClientId == actor,
                _ => actor != sender,
            };
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            sent.Add((eventCode, eventContent, raiseEventOptions));
            Hook();
            if (Reaches(raiseEventOptions, LocalPlayer.ActorNumber, LocalPlayer.ActorNumber))
                queued.Add(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, Player owner)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) { Debug.LogError("PhotonNetwork.Instantiate: no prefab '" + prefabName + "'"); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            view.ViewID = (owner?.ActorNumber ?? 0) * 1000 + nextViewId++;
            view.Owner = owner;
            view.isRuntimeInstantiated = true;
            return go;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, LocalPlayer);
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, null);

        public static void Destroy(GameObject target)
        {
            if (target != null) UnityEngine.Object.Destroy(target);
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        public static void LoadLevel(string levelName) => StandIn.Engine.LoadScene(levelName);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        int viewId;
        public Player Owner { get; internal set; }
        public int OwnerActorNr => Owner?.ActorNumber ?? 0;
        public bool isRuntimeInstantiated;
        public bool PersistAcrossSceneReset { get; set; }
        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId != 0) PhotonNetwork.views.Remove(viewId);
                viewId = value;
                if (value != 0) PhotonNetwork.views[value] = this;
            }
        }
        // Room objects (no owner) belong to the master client.
        public bool IsMine => Owner == null ? PhotonNetwork.IsMasterClient : Owner == PhotonNetwork.LocalPlayer;

        public static PhotonView Find(int viewID) => PhotonNetwork.views.TryGetValue(viewID, out var v) && v != null ? v : null;

        // Runs the named method at once on this object's scripts when the target includes this
        // client.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered or RpcTarget.AllBufferedViaServer)
                PhotonNetwork.buffered.Add((ViewID, methodName, PhotonNetwork.LocalPlayer.ActorNumber));
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient)) return;
            foreach (var script in GetComponents<MonoBehaviour>())
                script.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(script, parameters);
        }

        void OnDestroy()
        {
            if (PhotonNetwork.views.TryGetValue(viewId, out var v) && v == (object)this) PhotonNetwork.views.Remove(viewId);
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// The driver's side of the network: rooms, players, the master role, what was sent and
    /// events from other players.
    /// </summary>
    public static class Network
    {
        public static void GoOffline()
        {
            PhotonNetworkState.room = null;
            PhotonNetwork.buffered.Clear();
            PhotonNetworkState.local = new Player(1, PhotonNetworkState.local.NickName);
        }

        // Puts this client in a room as localActor, with the other players given by actor
        // number and name; masterActor holds the master role.
        public static void JoinRoom(int localActor, string localName, int masterActor, params (int actor, string name)[] others)
        {
            var room = new Room("Room");
            PhotonNetworkState.local = new Player(localActor, localName);
            room.Players[localActor] = PhotonNetworkState.local;
            foreach (var (actor, name) in others) room.Players[actor] = new Player(actor, name);
            room.MasterClientId = masterActor;
            PhotonNetworkState.room = room;
        }

        public static Player AddPlayer(int actor, string name) => PhotonNetworkState.room.Players[actor] = new Player(actor, name);
        public static void SetMaster(int actor) => PhotonNetworkState.room.MasterClientId = actor;
        // Hands a view to a player of the room (a remote player's avatar, say).
        public static void SetOwner(PhotonView view, int actor) => view.Owner = PhotonNetworkState.room.Players[actor];

        public static IReadOnlyList<(int viewId, string method, int actor)> Buffered => PhotonNetwork.buffered;

        public static IReadOnlyList<(byte code, object content, RaiseEventOptions options)> Sent => PhotonNetwork.sent;
        public static void ClearSent() => PhotonNetwork.sent.Clear();

        // Delivers an event from another actor on the next frame, as if it came over the network.
        public static void Deliver(byte code, object content, int senderActor)
        {
            PhotonNetwork.Hook();
            PhotonNetwork.queued.Add(new EventData { Code = code, Sender = senderActor, CustomData = content });
        }
    }
}
