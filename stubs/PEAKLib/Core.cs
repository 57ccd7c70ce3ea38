// Stand-in for PEAKLib.Core's ModDefinition and NetworkPrefabManager.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PEAKLib.Core
{
    /// <summary>A mod that registers content, one per id.</summary>
    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> all = new Dictionary<string, ModDefinition>();

        public string Id { get; }

        private ModDefinition(string id)
        {
            Id = id;
        }

        public static ModDefinition GetOrCreate(string id)
        {
            ModDefinition mod;
            if (!all.TryGetValue(id, out mod)) all[id] = mod = new ModDefinition(id);
            return mod;
        }
    }

    /// <summary>Network prefabs by name: registered into Photon's prefab pool, spawned through PhotonNetwork.Instantiate.</summary>
    public static class NetworkPrefabManager
    {
        public static void RegisterNetworkPrefab(string name, GameObject prefab)
        {
            PhotonHost.RegisterPrefab(name, prefab);
        }

        public static GameObject SpawnNetworkPrefab(string name, Vector3 position, Quaternion rotation)
        {
            return PhotonNetwork.Instantiate(name, position, rotation);
        }
    }
}
