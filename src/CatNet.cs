/*
 * Carries the cat mod's Photon traffic between peers. Each client advertises its mod presence and
 * feature level through player custom properties, checks spawn, restore and destroy requests
 * locally, and sends them as reliable events to the master client. OnEvent dispatches incoming
 * events by code; the host checks spawn requests in HostSpawn before it instantiates a room item
 * and sends its instance data to everyone. Notices, give confirmations, rescue credit and
 * abilities go to a single target actor, and most of them are gated on the recipient's advertised
 * feature level. Notices end up in the static LastNotice fields, and Instance is set in Awake,
 * with callbacks registered in OnEnable and removed in OnDisable.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;
using ExitGames.Client.Photon;
using System.Collections;

namespace PeakCats
{
    internal class CatNet : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Set by Awake, so it holds whichever component woke last.
        /// </summary>
        public static CatNet Instance;

        /// <summary>
        /// The message and unscaled timestamp of the latest notice, overwritten by every Notice
        /// call.
        /// </summary>
        public static string LastNotice = "";
        /// <summary>
        /// Starting at -99, well before Time.unscaledTime begins at zero, makes the empty startup
        /// notice look long expired to any age check.
        /// </summary>
        public static float LastNoticeTime = -99f;

        /// <summary>
        /// Custom Photon event codes. The sender and OnEvent must use the same byte for each kind
        /// of message.
        /// </summary>
        private const byte EvSpawn = 173;
        private const byte EvDestroy = 174;
        private const byte EvNotice = 175;
        private const byte EvGiveTaken = 176;
        private const byte EvAbility = 177;
        private const byte EvRescued = 178;

        /// <summary>
        /// PropKey holds the protocol int that HasMod checks. PropVer holds the feature level that
        /// FeatureOf reads and the version gates compare against.
        /// </summary>
        private const string PropKey = "PeakCats"; private const string PropVer = "PeakCatsVer";
        void Awake() { Instance = this; }

        public override void OnEnable()
        {
            base.OnEnable();
            // Registering with PhotonNetwork routes custom events to OnEvent through
            // IOnEventCallback.
            PhotonNetwork.AddCallbackTarget(this);
            // Returns early when there is no local player yet, so OnJoinedRoom advertises again
            // once in a room.
            AdvertiseMod();
        }

        public override void OnDisable()
        {
            base.OnDisable();
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        private static void AdvertiseMod()
        {
            if (PhotonNetwork.LocalPlayer == null) return;
            // Publishes protocol 1 and feature level 190, along with the journal and Halloween
            // masks, so other peers can read all four from this player's properties.
            ExitGames.Client.Photon.Hashtable hashtable = new ExitGames.Client.Photon.Hashtable { { PropKey, 1 }, { PropVer, 190 }, { CatJournal.PropWild, CatJournal.WildMask }, { CatHalloween.PropSpooky, CatHalloween.Mask } };
            PhotonNetwork.LocalPlayer.SetCustomProperties(hashtable);
        }

        public override void OnJoinedRoom()
        {
            AdvertiseMod(); Plugin.D("Joined room; advertised PeakCats protocol " + 1);
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player p)
        {
            // Deferred through a coroutine, so the newcomer has time to publish their properties
            // before they are checked.
            StartCoroutine(CheckLater(p));
        }

        private IEnumerator CheckLater(Photon.Realtime.Player p)
        {
            // After four seconds, ContainsValue skips players who have already left. The first
            // branch reports a missing mod, and the second reports a feature level below 130.
            yield return new WaitForSeconds(4f);
            if (p != null && !HasMod(p) && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsValue(p))
                Notice(p.NickName + " doesn't have PeakCats - they can't see cats. New cats are paused.");
            else if (p != null && HasMod(p) && FeatureOf(p) < 130 && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.ContainsValue(p))
                Notice(p.NickName + " has an older PeakCats - markings won't work on cats they hold or host. Update in r2modman!");
        }

        public static bool HasMod(Photon.Realtime.Player p)
        {
            object v;
            // Only a boxed int equal to exactly 1 counts, so a missing key, another type or
            // another value all read as no mod.
            return p != null && p.CustomProperties != null && p.CustomProperties.TryGetValue(PropKey, out v) && v is int && (int)v == 1;
        }

        public static int FeatureOf(Photon.Realtime.Player p)
        {
            object v;
            // Returns 0 when the property is absent, so every feature gate below fails for a
            // player without it.
            return (p != null && p.CustomProperties != null && p.CustomProperties.TryGetValue(PropVer, out v) && v is int) ? (int)v : 0;
        }

        public static bool EveryoneHasMod(out string missing)
        {
            missing = null;
            // Outside a room this returns true and leaves missing null. Otherwise every player
            // without the mod is listed.
            if (!PhotonNetwork.InRoom) return true;
            List<string> names = new List<string>();
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                if (!HasMod(p)) names.Add(p.NickName);
            if (names.Count == 0) return true;
            // For example, two players without the mod named A and B give "A, B" and a false
            // result.
            missing = string.Join(", ", names);
            return false;
        }

        public static void Notice(string msg)
        {
            // The text passes through CatWarrior.Speak before it is stored and logged. Unscaled
            // time keeps the timestamp independent of Time.timeScale.
            msg = CatWarrior.Speak(msg);
            LastNotice = msg; LastNoticeTime = Time.unscaledTime; Plugin.Log.LogInfo("[notice] " + msg);
        }

        /// <summary>
        /// The checks run in order and the first failure supplies the reason: not in a game,
        /// someone missing the mod, then being dead.
        /// </summary>
        public static bool CanSpawn(out string why)
        {
            why = null;
            if (!PhotonNetwork.InRoom || Character.localCharacter == null) { why = "Join a game first."; return false; }
            if (!EveryoneHasMod(out string missing)) { why = "Everyone needs PeakCats to spawn cats. Missing: " + missing; return false; }
            if (Character.localCharacter.data.dead) { why = "You can't do that while dead."; return false; }
            return true;
        }

        // === SPAWN REQUEST ===
        public static void RequestSpawn(int type, string name, bool inHand, bool grown = false, int collar = 0)
        {
            // The local checks mirror the host's, so most refusals are shown without a network
            // round trip. HostSpawn still repeats the mod and adoption checks.
            if (!CanSpawn(out string why)) { Notice(why); return; }
            if (!CatJournal.CanAdopt(type)) { Notice("Rescue a wild " + CatTypes.BreedName(CatTypes.Get(type)) + " on the mountain first!"); return; }
            if (HostTooOldFor(type)) return;
            Character c = Character.localCharacter;
            // The default spot is 1.2 units ahead along the flat look direction. When the cat is
            // not spawned in hand, a terrain hit within 25 units of the camera replaces it, lifted
            // 0.2 along the surface normal.
            Vector3 pos = c.Center + c.data.lookDirection_Flat * 1.2f;
            RaycastHit hit;
            if (!inHand && Physics.Raycast(MainCamera.instance.transform.position, MainCamera.instance.transform.forward, out hit, 25f, HelperFunctions.terrainMapMask))
                pos = hit.point + hit.normal * 0.2f;

            // HostSpawn reads this array by index, so the order must match: type, name, inHand,
            // view id, position, grown, collar. Longer payloads add age, cosmetics, restore and
            // markings at indexes 7 to 10.
            object[] payload = new object[] { type, CatData.Sanitize(name), inHand, c.photonView.ViewID, pos, grown, collar };

            bool remembered = false;
            // A remembered look is sent if it has any marking or cosmetic, or if ClanKits is off,
            // in which case even an empty look is sent. Index 7 stays null, so the host falls back
            // to the grown flag for age.
            if (CatLooks.TryGet(type, name, out int[] cos, out int[] mk))
            {
                if (CatMarkings.AnyLayer(mk) || AnyCos(cos) || !CatWarrior.On(CatWarrior.ClanKits))
                {
                    payload = new object[] { type, CatData.Sanitize(name), inHand, c.photonView.ViewID, pos, grown, collar, null, cos, false, mk };
                    remembered = true;
                }
            }

            // With no remembered look and ClanKits on, the cat gets random markings and no
            // cosmetics. That look is remembered, so a later spawn with the same type and name
            // reuses it.
            if (!remembered && CatWarrior.On(CatWarrior.ClanKits))
            {
                int[] look = CatWarrior.RandomMarkings();
                int[] none = new int[CatCosmetics.SlotCount];
                CatLooks.Remember(type, name, none, look);
                payload = new object[] { type, CatData.Sanitize(name), inHand, c.photonView.ViewID, pos, grown, collar, null, none, false, look };
            }

            // Only the master client receives the request and may refuse it.
            PhotonNetwork.RaiseEvent(EvSpawn, payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            // The adoption is recorded as soon as the event is raised, without waiting for the
            // host to accept.
            CatJournal.Adopted(type);
            Plugin.D("Requested cat spawn type=" + type + " name='" + name + "' inHand=" + inHand);
        }

        private static bool HostTooOldFor(int type)
        {
            // Only types at or above HexType are gated. A local master, or a host advertising at
            // least 190, passes.
            if (type < CatHalloween.HexType) return false;
            if (PhotonNetwork.IsMasterClient || FeatureOf(PhotonNetwork.MasterClient) >= 190)
                return false;
            Notice("The host needs PeakCats 1.9.0 or newer for " + CatTypes.Get(type).Name + ".");
            return true;
        }

        public static void RequestClanSpawn(int type)
        {
            if (!CanSpawn(out string why)) { Notice(why); return; }
            // One Clan cat per type: one already in the world, in a pending carry-over or in any
            // of the local player's slots blocks a second.
            if (ClanCatOut(type) != null || ClanCatCarried(type)) { Notice(CatClan.ShownName(CatClan.Get(type)) + " is already here!"); return; }
            if (!PhotonNetwork.IsMasterClient && FeatureOf(PhotonNetwork.MasterClient) < 140)
            { Notice("The host needs PeakCats 1.5.0 or newer for Clan cats."); return; }
            if (!CatJournal.CanAdopt(type)) { Notice("Rescue a wild " + CatTypes.BreedName(CatTypes.Get(type)) + " on the mountain first!"); return; }
            if (HostTooOldFor(type)) return;
            Character c = Character.localCharacter;

            // The member is read after BeBorn, so the payload carries whatever state BeBorn
            // leaves.
            CatClan.BeBorn(type);
            CatJournal.Adopted(type);
            CatClan.Member m = CatClan.Get(type);
            Vector3 pos = c.Center + c.data.lookDirection_Flat * 1.2f;
            // This is the full twelve-field payload, with index 11 set to true for the Clan flag.
            // The cat counts as grown when its age is at least 0.999. The arrays are cloned, so
            // the payload holds its own copies.
            object[] payload = new object[] { type, CatData.Sanitize(m.name), true, c.photonView.ViewID, pos, m.age >= 0.999f, m.collar, m.age, (int[])m.cos.Clone(), false, (int[])m.marks.Clone(), true };
            PhotonNetwork.RaiseEvent(EvSpawn, payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            Plugin.D("Requested Clan cat '" + m.name + "' (type " + type + ", age " + m.age.ToString("F2") + ")");
        }

        public static CatBrain ClanCatOut(int type)
        {
            // With no local player the actor number is -1, and only cats recorded with owner -1
            // could match.
            int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            foreach (CatBrain b in CatBrain.All)
                if (b != null && b.ownerActor == me && b.typeId == type && b.item.data != null && CatData.Clan(b.item.data)) return b;
            return null;
        }

        public static bool ClanCatCarried(int type)
        {
            // A Clan cat waiting in a pending carry-over counts as carried, even before it is in a
            // slot.
            if (CatCarryOver.PendingClan(type)) return true;
            Character c = Character.localCharacter;
            Player player = c != null ? c.player : null;
            if (player == null) return false;
            int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            // A slot matches when it holds a CatItem flagged Clan with this type and the local
            // actor as owner.
            bool Mine(ItemSlot s) { return s != null && !s.IsEmpty() && s.prefab is CatItem && s.data != null && CatData.Clan(s.data) && CatData.Type(s.data) == type && CatData.Owner(s.data) == me; }
            foreach (ItemSlot s in player.itemSlots) if (Mine(s)) return true;
            if (Mine(player.tempFullSlot)) return true;
            BackpackSlot back = player.backpackSlot;
            // Backpack contents live inside the backpack's instance data, so their nested slots
            // are searched as well.
            if (back != null && !back.IsEmpty() && back.data != null && back.data.TryGetDataEntry(DataEntryKey.BackpackItems, out BackpackData bd) && bd.itemSlots != null)
                foreach (ItemSlot s in bd.itemSlots) if (Mine(s)) return true;
            return false;
        }

        private static bool AnyCos(int[] c) { if (c != null) foreach (int v in c) if (v != 0) return true; return false; }

        public static void RequestRestore(int type, string name, float age, int collar, int[] cosmetics, int[] markings, Vector3 pos, bool clan = false)
        {
            Character c = Character.localCharacter;
            if (c == null || !PhotonNetwork.InRoom) return;
            // Index 9 is set to true for restore, which makes the host skip the adoption check and
            // the rate limit. Null cosmetics or markings are sent as empty arrays.
            object[] payload = new object[] { type, CatData.Sanitize(name), false, c.photonView.ViewID, pos, age >= 0.999f, collar, age, cosmetics ?? new int[0], true, markings ?? new int[0], clan };
            PhotonNetwork.RaiseEvent(EvSpawn, payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            Plugin.D("Requested cat restore '" + name + "'");
        }

        public static void RequestDestroyItem(Item it)
        {
            if (it == null) return;
            // The master destroys the item directly. Any other client can only ask, and the host
            // destroys the item only if its own checks pass.
            if (PhotonNetwork.IsMasterClient) { PhotonNetwork.Destroy(it.gameObject); return; }
            PhotonNetwork.RaiseEvent(EvDestroy, it.photonView.ViewID,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // === RECEIVE ===
        public void OnEvent(EventData ev)
        {
            // Any exception from a malformed payload or a failed cast is logged per event instead
            // of escaping the callback.
            try
            {
                switch (ev.Code)
                {
                    case EvSpawn:
                        // ev.Sender is passed on so HostSpawn can match it against the owner of
                        // the character view.
                        if (PhotonNetwork.IsMasterClient) HostSpawn((object[])ev.CustomData, ev.Sender);
                        break;
                    case EvDestroy:
                        if (PhotonNetwork.IsMasterClient)
                        {
                            PhotonView pv = PhotonView.Find((int)ev.CustomData);
                            Item it = pv != null ? pv.GetComponent<Item>() : null;
                            // The host destroys the item only if it is not a cat, lies on the
                            // ground, can be consumed or has uses, and is within three units of
                            // some cat.
                            if (it != null && !(it is CatItem) && it.itemState == ItemState.Ground &&
                                (it.GetComponent<Action_Consume>() != null || it.GetComponent<Action_ReduceUses>() != null) &&
                                NearACat(it.transform.position))
                                PhotonNetwork.Destroy(pv.gameObject);
                        }
                        break;
                    case EvNotice:
                        Notice((string)ev.CustomData);
                        break;
                    case EvGiveTaken:
                        // Accepted only when the master client sent it and the payload is an int.
                        if (PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber && ev.CustomData is int itemId)
                            CatInteract.GiveTaken(itemId);
                        break;
                    case EvRescued:
                        if (PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber && ev.CustomData is object[] rd)
                            CatJournal.Rescued((int)rd[0], CatTypes.BiomeName((Biome.BiomeType)(int)rd[1]));
                        break;
                    case EvAbility:
                        object[] ab = ev.CustomData as object[];
                        // Applied when the master client sent it, or when the sender controls a
                        // cat owned by the local player. The inner parentheses group the master
                        // test.
                        if (ab != null && (PhotonNetwork.MasterClient != null && ev.Sender == PhotonNetwork.MasterClient.ActorNumber || ControlsMyCat(ev.Sender)))
                            CatBrain.ApplyAbilityToMe((int)ab[0], (float)ab[1]);
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("CatNet event " + ev.Code + " failed: " + e); }
        }

        /// <summary>
        /// True when the given actor is the current controller of a photon view that belongs to a
        /// cat owned by the local player.
        /// </summary>
        private static bool ControlsMyCat(int actor)
        {
            Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
            if (me == null) return false;
            foreach (CatBrain b in CatBrain.All)
                if (b != null && b.ownerActor == me.ActorNumber && b.photonView.Controller != null && b.photonView.Controller.ActorNumber == actor)
                    return true;
            return false;
        }

        public static void SendNoticeTo(int actor, string msg) { SendNotice(actor, msg); }

        public static void SendRescued(Photon.Realtime.Player who, int type, Biome.BiomeType biome)
        {
            if (who == null) return;
            // A local recipient is credited directly, without raising an event to itself.
            if (who.IsLocal) { CatJournal.Rescued(type, CatTypes.BiomeName(biome)); return; }
            PhotonNetwork.RaiseEvent(EvRescued, new object[] { type, (int)biome },
                new RaiseEventOptions { TargetActors = new[] { who.ActorNumber } }, SendOptions.SendReliable);
        }

        public static void SendAbility(int actor, int kind, float amount)
        {
            if (PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                CatBrain.ApplyAbilityToMe(kind, amount);
                return;
            }

            Photon.Realtime.Player recipient = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Recipients that are missing from the room or advertise a feature level below 180 get
            // nothing.
            if (recipient == null || FeatureOf(recipient) < 180) return;

            PhotonNetwork.RaiseEvent(EvAbility, new object[] { kind, amount },
                new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        public static void HostSpawnStray(int type, Vector3 pos, Biome.BiomeType biome)
        {
            // Strays get a random yaw, an empty name and owner -1, so they belong to no actor.
            GameObject obj = PhotonNetwork.InstantiateItemRoom(Plugin.CatPrefabName, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (obj == null) return;
            Item it = obj.GetComponent<Item>();
            ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            CatData.SetType(data, type);
            CatData.SetName(data, "");
            CatData.SetOwner(data, -1);
            CatData.SetEnergy(data, 1f);
            CatData.SetSleeping(data, false);
            // Type 13 and HexType always spawn at age 1. Other types get a random age between 0.35
            // and 0.8.
            CatData.SetAge(data, type == 13 || type == CatHalloween.HexType ? 1f : UnityEngine.Random.Range(0.35f, 0.8f));
            CatData.SetCollar(data, 0);
            // The biome is stored plus one, so biome 0 is saved as 1 and every stray has a nonzero
            // value.
            CatData.SetStray(data, (int)biome + 1);
            it.data = data;
            // Instance data goes to everyone present. The kinematic state is buffered, so players
            // who join later receive it as well.
            it.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, new object[] { data });
            it.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, new object[] { false, obj.transform.position, obj.transform.rotation });
        }

        public static void SendGiveTaken(Photon.Realtime.Player giver, int itemId)
        {
            // A giver who is missing or advertises a feature level below 131 is skipped.
            if (giver == null || FeatureOf(giver) < 131) return;
            if (giver.IsLocal) { CatInteract.GiveTaken(itemId); return; }
            PhotonNetwork.RaiseEvent(EvGiveTaken, itemId,
                new RaiseEventOptions { TargetActors = new[] { giver.ActorNumber } }, SendOptions.SendReliable);
        }

        private static bool NearACat(Vector3 p)
        {
            foreach (CatBrain b in CatBrain.All)
                if (b != null && (b.transform.position - p).sqrMagnitude < 3f * 3f) return true;
            return false;
        }

        public override void OnMasterClientSwitched(Photon.Realtime.Player newMaster)
        {
            // HasMod returns false for a null player, and ?. prints an empty name in that case.
            if (!HasMod(newMaster))
                Notice("The new host (" + newMaster?.NickName + ") doesn't have PeakCats - don't drop or put down cats until someone with PeakCats hosts.");
        }

        // === HOST ONLY ===
        internal static int OwnedBy(int actor)
        {
            // Counts cats in the world owned by the actor, plus cats in any character's item
            // slots. The temp slot counts only when that character's current item is not a
            // CatItem. For example, one cat on the ground and one in a slot give 2.
            int n = 0;
            foreach (CatBrain b in CatBrain.All) if (b != null && b.ownerActor == actor) n++;
            foreach (Character ch in Character.AllCharacters)
            {
                if (ch == null || ch.player == null) continue;
                foreach (ItemSlot s in ch.player.itemSlots)
                    if (s != null && !s.IsEmpty() && s.prefab is CatItem && CatData.Owner(s.data) == actor) n++;
                ItemSlot temp = ch.player.tempFullSlot;
                if (temp != null && !temp.IsEmpty() && temp.prefab is CatItem && CatData.Owner(temp.data) == actor)
                    if (ch.data.currentItem == null || !(ch.data.currentItem is CatItem)) n++;
            }
            return n;
        }

        private static void SendNotice(int actor, string msg)
        {
            // A notice for the local actor is shown directly instead of being raised to itself.
            if (actor == PhotonNetwork.LocalPlayer.ActorNumber) { Notice(msg); return; }
            PhotonNetwork.RaiseEvent(EvNotice, msg,
                new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Maps each actor to the Time.time of their last accepted non-restore spawn.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastSpawn = new Dictionary<int, float>();

        private static void HostSpawn(object[] d, int senderActor)
        {
            // The type is clamped into the CatTypes range, so -5 becomes 0. Indexes 0 to 4 are
            // cast directly, and a bad type there throws into OnEvent's catch.
            int type = Mathf.Clamp((int)d[0], 0, CatTypes.All.Length - 1);
            string name = CatData.Sanitize((string)d[1]);
            bool inHand = (bool)d[2];
            int viewId = (int)d[3];
            Vector3 pos = (Vector3)d[4];
            // Optional fields are read by length and type, so a shorter payload falls back to
            // defaults: grown false, collar 0, age -1 (meaning use grown), no cosmetics, no
            // restore, no markings and no Clan flag.
            bool grown = d.Length > 5 && d[5] is bool && (bool)d[5];
            int collar = d.Length > 6 && d[6] is int ? Mathf.Clamp((int)d[6], 0, CatCollars.All.Length - 1) : 0;
            float exactAge = d.Length > 7 && d[7] is float ? Mathf.Clamp01((float)d[7]) : -1f;
            int[] cosmetics = d.Length > 8 ? d[8] as int[] : null;
            bool restore = d.Length > 9 && d[9] is bool && (bool)d[9];
            int[] markings = d.Length > 10 ? d[10] as int[] : null;
            bool clan = d.Length > 11 && d[11] is bool && (bool)d[11];

            PhotonView pv = PhotonView.Find(viewId);
            Character c = pv != null ? pv.GetComponent<Character>() : null;
            // The view must be a Character owned by the actor who sent the event. Otherwise the
            // request is dropped with only a log line.
            if (c == null || pv.Owner == null || pv.Owner.ActorNumber != senderActor)
            { Plugin.Log.LogWarning("Rejected cat spawn: bad character"); return; }
            if (!EveryoneHasMod(out string missing))
            { SendNotice(senderActor, "Everyone needs PeakCats to spawn cats. Missing: " + missing); return; }
            if (!restore && !CatJournal.PeerCanAdopt(pv.Owner, type))
            { SendNotice(senderActor, "Rescue a wild " + CatTypes.BreedName(CatTypes.Get(type)) + " on the mountain first!"); return; }
            // Rate limit
            if (!restore && s_lastSpawn.TryGetValue(senderActor, out float last) && Time.time - last < 2f) return;
            if (!restore) s_lastSpawn[senderActor] = Time.time; // spam guard only - restores can't be refused
            // Check cat ownership limit
            int existing = OwnedBy(senderActor);
            // The ownership cap also applies to restores.
            if (existing >= Plugin.MaxCatsPerPlayer.Value) { SendNotice(senderActor, "You already have " + existing + " cats (max " + Plugin.MaxCatsPerPlayer.Value + ")."); return; }
            
            // A requested position more than 30 units from the character is replaced by a point
            // 0.3 above its center.
            if (Vector3.Distance(pos, c.Center) > 30f) pos = c.Center + Vector3.up * 0.3f;
            GameObject obj = PhotonNetwork.InstantiateItemRoom(Plugin.CatPrefabName, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (obj == null) { Plugin.Log.LogError("Cat instantiate failed"); return; }
            Item it = obj.GetComponent<Item>();
            ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            CatData.SetType(data, type);
            CatData.SetName(data, name);
            CatData.SetOwner(data, senderActor);
            CatData.SetOwnerUid(data, CatData.Uid(PhotonNetwork.CurrentRoom?.GetPlayer(senderActor)));
            CatData.SetEnergy(data, 1f);
            CatData.SetSleeping(data, false);
            // An explicit age wins. Otherwise grown gives 1 and its absence gives 0.
            CatData.SetAge(data, exactAge >= 0f ? exactAge : (grown ? 1f : 0f));
            CatData.SetCollar(data, collar);
            // A cosmetic is kept only if its id resolves, its own slot equals the array index and
            // the sender has it unlocked. Other entries are skipped.
            if (cosmetics != null)
                for (int slot = 0; slot < cosmetics.Length && slot < CatCosmetics.SlotCount; slot++)
                {
                    Cosmetic cz = CatCosmetics.Get(cosmetics[slot]);
                    if (cz != null && (byte)cz.Slot == slot)
                        if (CatCosmetics.UnlockedBy(cz, PhotonNetwork.CurrentRoom?.GetPlayer(senderActor)))
                            CatData.SetCosmetic(data, slot, cz.Id);
                }
            if (markings != null)
                for (int layer = 0; layer < markings.Length && layer < 4; layer++)
                    CatData.SetMarking(data, layer, CatMarkings.Sanitize(markings[layer]));
            if (clan) CatData.SetClan(data, true);
            it.data = data;
            it.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, new object[] { data });
            it.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, new object[] { false, obj.transform.position, obj.transform.rotation });
            Plugin.Log.LogInfo(string.Format("Spawned cat '{0}' ({1}) for actor {2}, inHand={3}",
                CatData.DisplayName(data), CatTypes.Get(type).Blurb, senderActor, inHand));

            if (inHand)
            {
                // A pickup is requested only when the temp slot is empty and the character is not
                // climbing. Otherwise the cat stays where it was placed and the owner is told.
                if (c.player != null && c.player.tempFullSlot.IsEmpty() && !c.data.isClimbingAnything)
                    it.RequestPickup(c.photonView);
                else SendNotice(senderActor, "Your arms are full - the cat is at your feet.");
            }
        }
    }
}
