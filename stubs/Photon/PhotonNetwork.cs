// Stand-in for Photon.Pun's PhotonNetwork: one process is one client in one room (see PhotonHost for the host's side).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun
{
    // Inside the namespace, so that Player is Photon's and not PEAK's global Player.
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        // The state of this client. PhotonHost changes it; Reset starts it over.
        internal static Player localPlayer = new Player(-1, "Player");
        internal static Room room;
        internal static readonly List<object> callbackTargets = new List<object>();
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        internal static readonly Dictionary<string, GameObject> prefabPool = new Dictionary<string, GameObject>();
        internal static int lastViewId = 1000;

        /// <summary>This client's player: actor 1 in a room, -1 outside one.</summary>
        public static Player LocalPlayer => localPlayer;
        public static Room CurrentRoom => room;
        public static bool InRoom => room != null;
        public static Player MasterClient => room != null ? room.GetPlayer(room.MasterClientId) : null;
        public static bool IsMasterClient => InRoom && MasterClient == localPlayer;

        /// <summary>Everyone in the room, this client included, by actor number.</summary>
        public static Player[] PlayerList =>
            room != null ? room.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];

        public static void AddCallbackTarget(object target)
        {
            if (!callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            callbackTargets.Remove(target);
        }

        /// <summary>The callback targets of one kind, copied, so a callback may add or remove targets.</summary>
        internal static List<T> CallbackTargetsOf<T>()
        {
            return callbackTargets.OfType<T>().ToList();
        }

        /// <summary>Reaches this client's IOnEventCallback targets at once when the receivers include it:
        /// target actors containing the local actor, All, or MasterClient while this client is master.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            bool toMe;
            if (options.TargetActors != null) toMe = options.TargetActors.Contains(localPlayer.ActorNumber);
            else toMe = options.Receivers == ReceiverGroup.All
                || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toMe) DeliverEvent(new EventData { Code = eventCode, CustomData = eventContent, Sender = localPlayer.ActorNumber });
            return true;
        }

        internal static void DeliverEvent(EventData photonEvent)
        {
            foreach (IOnEventCallback target in CallbackTargetsOf<IOnEventCallback>())
            {
                try { target.OnEvent(photonEvent); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>PEAK's way to create an item owned by the room: as Instantiate, but its views have no owner,
        /// so the master controls it. (src/ passes true once as the fourth argument; the stand-in does not use it.)</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool extra = false)
        {
            return Spawn(prefabName, position, rotation, null);
        }

        /// <summary>Clones the prefab registered under that name, gives each of its PhotonViews a new view id
        /// owned by this client, and activates it. Null when no prefab has that name.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            return Spawn(prefabName, position, rotation, localPlayer);
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, Player owner)
        {
            GameObject prefab;
            if (!prefabPool.TryGetValue(prefabName ?? "", out prefab) || prefab == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate: no prefab named '" + prefabName + "' in the pool.");
                return null;
            }
            // The clone is made inactive, so its behaviours wake with their view ids already set.
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                AllocateView(view, owner);
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            foreach (PhotonView view in targetGo.GetComponentsInChildren<PhotonView>(true))
                views.Remove(view.viewId);
            UnityEngine.Object.Destroy(targetGo);
        }

        internal static int AllocateView(PhotonView view, Player owner)
        {
            view.viewId = ++lastViewId;
            view.owner = owner;
            views[view.viewId] = view;
            return view.viewId;
        }

        /// <summary>Calls the [PunRPC] method of that name on every component of the view's GameObject
        /// that has one, adding a PhotonMessageInfo when the method declares it last.</summary>
        internal static void InvokeRpc(PhotonView view, string methodName, object[] parameters, Player sender)
        {
            object[] args = parameters ?? new object[0];
            PhotonMessageInfo info = new PhotonMessageInfo(sender, view);
            bool found = false;
            foreach (MonoBehaviour component in view.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpcMethod(component.GetType(), methodName, args.Length);
                if (method == null) continue;
                found = true;
                object[] callArgs = args;
                if (method.GetParameters().Length == args.Length + 1)
                {
                    callArgs = new object[args.Length + 1];
                    args.CopyTo(callArgs, 0);
                    callArgs[args.Length] = info;
                }
                try { method.Invoke(component, callArgs); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            if (!found)
                Debug.LogError("RPC '" + methodName + "' with " + args.Length + " argument(s) not found on view "
                    + view.ViewID + " (" + view.gameObject.name + ").");
        }

        private static MethodInfo FindRpcMethod(Type type, string name, int argCount)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name || !Attribute.IsDefined(m, typeof(PunRPC), true)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == argCount) return m;
                    if (ps.Length == argCount + 1 && ps[argCount].ParameterType == typeof(PhotonMessageInfo)) return m;
                }
            }
            return null;
        }
    }
}
