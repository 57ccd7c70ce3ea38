// Stand-in for Photon.Pun's PhotonView, PunRPC, PhotonMessageInfo, RpcTarget and ViewSynchronization.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that Player is Photon's and not PEAK's global Player.
    using Photon.Realtime;

    /// <summary>Who a PhotonView.RPC goes to.</summary>
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered
    }

    /// <summary>How a view sends its observed components. Kept as data; nothing is sent.</summary>
    public enum ViewSynchronization
    {
        Off,
        UnreliableOnChange
    }

    /// <summary>Marks a method that PhotonView.RPC may call by name.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class PunRPC : System.Attribute
    {
    }

    /// <summary>Passed as the last argument to an RPC method that declares it.</summary>
    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player sender, PhotonView view)
        {
            Sender = sender;
            photonView = view;
        }
    }

    /// <summary>A networked object's identity: its view id and owner. RPCs are called by name on the
    /// components of its GameObject when the target includes this client.</summary>
    public class PhotonView : MonoBehaviour
    {
        public List<Component> ObservedComponents;
        public ViewSynchronization Synchronization;

        // Set by PhotonNetwork.Instantiate and PhotonHost.AssignView; 0 while the view has no id.
        // Not copied by a plain Object.Instantiate: a plain copy is not a networked object.
        [System.NonSerialized] internal int viewId;
        [System.NonSerialized] internal Player owner;

        public int ViewID => viewId;
        /// <summary>The owning player, or null for an object of the room (then the master controls it).</summary>
        public Player Owner => owner;
        public Player Controller => owner ?? PhotonNetwork.MasterClient;
        public int OwnerActorNr => owner != null ? owner.ActorNumber : 0;
        public bool IsMine => Controller != null && Controller.IsLocal;

        /// <summary>The view with that id, or null when there is none or it was destroyed.</summary>
        public static PhotonView Find(int viewID)
        {
            PhotonView view;
            if (PhotonNetwork.views.TryGetValue(viewID, out view) && view != null) return view;
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool toMe = target == RpcTarget.All || target == RpcTarget.AllBuffered
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (toMe) PhotonNetwork.InvokeRpc(this, methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal)
                PhotonNetwork.InvokeRpc(this, methodName, parameters, PhotonNetwork.LocalPlayer);
        }
    }
}
