// Host-only side of the Photon stand-in: the room, the remote players and the prefab pool, as the server and
// the other clients would change them. src/ never calls this; the example and the tests do.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that Player is Photon's and not PEAK's global Player.
    using Photon.Realtime;

    public static class PhotonHost
    {
        private static int nextActorNumber = 2;

        /// <summary>The prefab pool that PhotonNetwork.Instantiate / InstantiateItemRoom clone from, by name.</summary>
        public static IReadOnlyDictionary<string, GameObject> Prefabs => PhotonNetwork.prefabPool;

        public static void RegisterPrefab(string name, GameObject prefab)
        {
            PhotonNetwork.prefabPool[name] = prefab;
        }

        /// <summary>Gives a view built by the host (a Character's, a scene item's) a new view id and an owner:
        /// the given player, or this client when owner is null. Returns the view id.</summary>
        public static int AssignView(PhotonView view, Player owner = null)
        {
            return PhotonNetwork.AllocateView(view, owner ?? PhotonNetwork.LocalPlayer);
        }

        /// <summary>Joins a new room as actor 1, its master; the callback targets get OnJoinedRoom.</summary>
        public static void JoinRoom(string roomName, string nickName = "Player")
        {
            Player me = PhotonNetwork.localPlayer;
            me.ActorNumber = 1;
            me.NickName = nickName;
            me.UserId = nickName;
            Room room = new Room(roomName);
            room.Players[1] = me;
            room.MasterClientId = 1;
            nextActorNumber = 2;
            PhotonNetwork.room = room;
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                target.OnJoinedRoom();
        }

        /// <summary>Leaves the room (the local player becomes actor -1); the callback targets get OnLeftRoom.</summary>
        public static void LeaveRoom()
        {
            PhotonNetwork.room = null;
            PhotonNetwork.localPlayer.ActorNumber = -1;
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                target.OnLeftRoom();
        }

        /// <summary>A remote player joins with the next actor number and these custom properties;
        /// the callback targets get OnPlayerEnteredRoom.</summary>
        public static Player AddRemotePlayer(string nickName, Hashtable properties = null)
        {
            Player p = new Player(nextActorNumber++, nickName);
            if (properties != null)
                foreach (KeyValuePair<object, object> kv in properties) p.CustomProperties[kv.Key] = kv.Value;
            PhotonNetwork.room.Players[p.ActorNumber] = p;
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                target.OnPlayerEnteredRoom(p);
            return p;
        }

        /// <summary>A player leaves; the callback targets get OnPlayerLeftRoom. When it was the master,
        /// the player with the lowest actor number becomes master.</summary>
        public static void RemovePlayer(Player player)
        {
            Room room = PhotonNetwork.room;
            room.Players.Remove(player.ActorNumber);
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                target.OnPlayerLeftRoom(player);
            if (room.MasterClientId == player.ActorNumber && room.Players.Count > 0)
                SetMaster(room.Players.Values.OrderBy(p => p.ActorNumber).First());
        }

        /// <summary>Makes that player the master; the callback targets get OnMasterClientSwitched.</summary>
        public static void SetMaster(Player player)
        {
            PhotonNetwork.room.MasterClientId = player.ActorNumber;
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                target.OnMasterClientSwitched(player);
        }

        /// <summary>An event sent by another player reaches this client's IOnEventCallback targets.</summary>
        public static void DeliverEvent(Player from, byte code, object content)
        {
            PhotonNetwork.DeliverEvent(new EventData { Code = code, CustomData = content, Sender = from.ActorNumber });
        }

        /// <summary>An RPC sent by another player reaches the view's [PunRPC] method here, with that Sender.</summary>
        public static void DeliverRpc(Player from, PhotonView view, string methodName, params object[] parameters)
        {
            PhotonNetwork.InvokeRpc(view, methodName, parameters, from);
        }

        /// <summary>Starts over: out of any room, a new local player, and no callback targets, views or prefabs.</summary>
        public static void Reset()
        {
            PhotonNetwork.room = null;
            PhotonNetwork.localPlayer = new Player(-1, "Player");
            PhotonNetwork.callbackTargets.Clear();
            PhotonNetwork.views.Clear();
            PhotonNetwork.prefabPool.Clear();
            PhotonNetwork.lastViewId = 1000;
            nextActorNumber = 2;
        }
    }
}
