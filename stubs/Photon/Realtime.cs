// Stand-in for Photon.Realtime's Player, Room, RaiseEventOptions, ReceiverGroup and IOnEventCallback.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>A player in the room: the local one, or a remote one the host added.</summary>
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; internal set; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == PhotonNetwork.MasterClient;

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = nickName;
        }

        /// <summary>Merges the given properties into CustomProperties; in a room, every callback target
        /// then gets OnPlayerPropertiesUpdate(this, changed).</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, object webFlags = null)
        {
            Hashtable changed = new Hashtable();
            foreach (KeyValuePair<object, object> kv in propertiesToSet)
            {
                CustomProperties[kv.Key] = kv.Value;
                changed[kv.Key] = kv.Value;
            }
            if (PhotonNetwork.InRoom)
            {
                foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargetsOf<MonoBehaviourPunCallbacks>())
                    target.OnPlayerPropertiesUpdate(this, changed);
            }
            return true;
        }

        public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
    }

    /// <summary>The room this client is in: its name, its players by actor number and its master.</summary>
    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        internal int MasterClientId;

        internal Room(string name)
        {
            Name = name;
        }

        /// <summary>The player with that actor number, or null. (findMaster is not used by the stand-in.)</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            Player p;
            return Players.TryGetValue(id, out p) ? p : null;
        }
    }

    /// <summary>Which clients an event goes to.</summary>
    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    /// <summary>Who receives a raised event: a receiver group, or (when set) exactly the target actors.</summary>
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    /// <summary>Implemented by whatever wants the room's events (registered with PhotonNetwork.AddCallbackTarget).</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
