/*
 * Carries the local player's cats across scene changes in the same Photon room. While nothing is
 * pending, Update calls Capture once per second to snapshot every cat this player owns, both in
 * the world and in the backpack. A scene change marks the snapshot pending only when the room name
 * still matches. After that, Update calls TryRestore each frame, which waits for a settled
 * character, drops snapshots that arrived cats already match, and requests the rest near the
 * player, retrying every 6 s for up to four attempts. The static instance lets PendingClan answer
 * from anywhere.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats
{
    /// <summary>Keeps your cats with you when the scene changes. Snapshots your cats every second,
    /// and after a scene change in the same room re-creates any that didn't arrive once you're
    /// spawned and settled.</summary>
    sealed class CatCarryOver : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Role is not sent with the restore request; Arrived uses it to request the role again on
        /// a matched cat.
        /// </summary>
        struct Snap
        {
            public int type;
            public string name;
            public float age;
            public int collar;
            public int[] cos;
            public int[] marks;
            public bool clan;
            public int role;
        }

        /// <summary>
        /// Set by Awake, so the most recently woken instance is the one PendingClan reads.
        /// </summary>
        static CatCarryOver s_instance;

        /// <summary>Whether a clan cat of this type is still waiting to be brought back.</summary>
        public static bool PendingClan(int type)
        {
            if (s_instance == null || !s_instance.pending)
            {
                return false;
            }
            foreach (Snap s in s_instance.snaps)
            {
                if (s.clan && s.type == type)
                {
                    return true;
                }
            }
            return false;
        }

        readonly List<Snap> snaps = new();
        readonly HashSet<CatBrain> arrived = new();
        string snapRoom;
        int snapActor = -1;
        bool pending;
        int attempts;
        float retryAt;
        float sceneAt;
        float nextCapture;
        float readySince = -1f;

        void Awake()
        {
            s_instance = this;
            // Clearing spawnedAs restarts the settle wait for the new scene's character.
            SceneManager.activeSceneChanged += (_, to) =>
            {
                pending = snaps.Count > 0 && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                          && PhotonNetwork.CurrentRoom.Name == snapRoom;
                attempts = 0;
                arrived.Clear();
                sceneAt = Time.unscaledTime;
                spawnedAs = null;
                if (pending)
                {
                    Plugin.D($"Carry-over: {snaps.Count} cat(s) waiting for you in '{to.name}'");
                }
            };
        }

        /// <summary>
        /// Leaving the room discards the snapshot, so a later scene change has nothing to restore.
        /// </summary>
        public override void OnLeftRoom()
        {
            snaps.Clear();
            pending = false;
            attempts = 0;
        }

        void Update()
        {
            // Capture is skipped while restoring, so the snapshot taken before the scene change is
            // not replaced by the new scene's state.
            if (pending)
            {
                TryRestore();
                return;
            }
            if (Time.unscaledTime < nextCapture)
            {
                return;
            }
            // Unscaled time keeps the one-second cadence going under any time scale.
            nextCapture = Time.unscaledTime + 1f;
            Capture();
        }

        void Capture()
        {
            Character c = Character.localCharacter;
            // Returning before the clear keeps the previous snapshot when there is no character or
            // no room.
            if (c == null || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            snaps.Clear();
            snapRoom = PhotonNetwork.CurrentRoom?.Name;
            snapActor = me;

            // Deduplicates by data reference, so a cat seen in the world and in the backpack
            // yields one snapshot.
            HashSet<ItemInstanceData> have = new();
            foreach (CatBrain b in CatBrain.All)
            {
                if (b != null && b.ownerActor == me && b.item.data != null && have.Add(b.item.data))
                {
                    Add(b.item.data);
                }
            }
            // Also the cats of yours stowed in your backpack.
            BackpackSlot bs = c.player != null ? c.player.backpackSlot : null;
            if (bs != null && !bs.IsEmpty() && bs.data != null
                && bs.data.TryGetDataEntry(DataEntryKey.BackpackItems, out BackpackData bd) && bd.itemSlots != null)
            {
                foreach (ItemSlot s in bd.itemSlots)
                {
                    // Backpack entries count only when the slot's prefab is a CatItem and its data
                    // names this player as owner.
                    if (s != null && !s.IsEmpty() && s.prefab is CatItem && s.data != null
                        && CatData.Owner(s.data) == me && have.Add(s.data))
                    {
                        Add(s.data);
                    }
                }
            }
        }

        void Add(ItemInstanceData d)
        {
            // Data that isn't a cat is ignored, and a null name is stored as an empty string.
            if (!CatData.IsCat(d))
            {
                return;
            }
            snaps.Add(new Snap
            {
                type = CatData.Type(d),
                name = CatData.Name(d) ?? "",
                age = CatData.Age(d),
                collar = CatData.Collar(d),
                cos = CatData.Cosmetics(d),
                marks = CatData.Markings(d),
                clan = CatData.Clan(d),
                role = CatData.Role(d)
            });
        }

        Character spawnedAs;

        void TryRestore()
        {
            Character c = Character.localCharacter;
            // Leaving the room cancels the restore; a missing or dead character just waits.
            if (!PhotonNetwork.InRoom)
            {
                pending = false;
                snaps.Clear();
                return;
            }
            if (c == null || c.data.dead)
            {
                return;
            }
            // The snapshot belongs to the player who took it.
            if (PhotonNetwork.LocalPlayer == null || PhotonNetwork.LocalPlayer.ActorNumber != snapActor)
            {
                pending = false;
                snaps.Clear();
                return;
            }
            // Wait until your character has landed and settled for a few seconds.
            if (c != spawnedAs)
            {
                spawnedAs = c;
                readySince = -1f;
            }
            // Ready requires being awake, grounded, not falling, not passed out on the beach and
            // not warping; any lapse resets the timer.
            bool ready = !c.data.passedOut && !c.data.fullyPassedOut && c.data.isGrounded && c.data.fallSeconds <= 0f
                         && c.data.passedOutOnTheBeach <= 0f && !c.warping;
            if (!ready)
            {
                readySince = -1f;
                return;
            }
            if (readySince < 0f)
            {
                readySince = Time.unscaledTime;
            }
            // Needs 3 s of unbroken readiness and 6 s since the scene change: with the scene at t
            // = 0, ready from t = 2 goes at t = 6, and ready from t = 5 goes at t = 8.
            if (Time.unscaledTime - readySince < 3f || Time.unscaledTime - sceneAt < 6f)
            {
                return;
            }

            if (attempts > 0 && Time.unscaledTime < retryAt)
            {
                return;
            }

            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            // The arrived set persists across attempts, so each cat satisfies only one snapshot
            // and two identical cats need two arrivals.
            snaps.RemoveAll(s => Arrived(s, me, arrived));
            // After four attempts the remaining snapshots are dropped with a warning.
            if (snaps.Count == 0 || attempts >= 4)
            {
                if (snaps.Count > 0)
                {
                    Plugin.Log.LogWarning($"Carry-over: {snaps.Count} cat(s) couldn't be brought back");
                }
                pending = false;
                snaps.Clear();
                attempts = 0;
                return;
            }

            string first = null;
            Vector3 look = c.data.lookDirection_Flat.sqrMagnitude > 0.01f ? c.data.lookDirection_Flat.normalized : Vector3.forward;
            // The side axis is horizontal and at right angles to the flat look direction.
            Vector3 side = Vector3.Cross(Vector3.up, look);
            int k = 0;
            foreach (Snap s in snaps)
            {
                // k = 0 and 1 sit 1 unit to either side, k = 2 and 3 sit 1.5 units, each 0.6
                // ahead.
                float dir = k % 2 == 0 ? 1f : -1f;
                float span = 1f + 0.5f * (k / 2);
                Vector3 at = c.Center + side * dir * span + look * 0.6f;
                // Drops the point onto terrain from 2 units above, searching 6 units down; on a
                // miss the unsnapped point is used.
                if (Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, HelperFunctions.terrainMapMask))
                {
                    at = hit.point + Vector3.up * 0.15f;
                }
                // Cats are placed beside and a little ahead of you, alternating sides.
                CatNet.RequestRestore(s.type, s.name, s.age, s.collar, s.cos, s.marks, at, s.clan);
                first ??= s.name.Length > 0 ? s.name : CatTypes.Get(s.type).Name;
                k++;
            }

            // The notice appears only on the first attempt, so retries stay quiet.
            if (k > 0 && attempts == 0)
            {
                CatNet.Notice(k == 1 ? first + " came along with you!" : $"Your {k} cats came along with you!");
            }
            attempts++;
            retryAt = Time.unscaledTime + 6f;
        }

        /// <summary>Has a cat matching this snapshot (owner, breed and name), and not yet matched to
        /// another snapshot, arrived? If so, its role is requested back when it differs.</summary>
        static bool Arrived(Snap s, int actor, HashSet<CatBrain> taken)
        {
            foreach (CatBrain b in CatBrain.All)
            {
                // The cat joins the taken set only after owner, type and name all match, and the
                // first such cat is accepted.
                if (b == null || b.ownerActor != actor || b.typeId != s.type || b.catName != s.name || !taken.Add(b))
                {
                    continue;
                }
                if (s.role > 0 && b.role != s.role)
                {
                    b.RequestRole(s.role);
                }
                return true;
            }
            return false;
        }
    }
}
