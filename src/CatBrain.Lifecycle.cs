/*
 * Runs one cat item's lifecycle, network sync and per-tick decision loop. Start wires physics and
 * item events and applies the item's instance data, and OnInstanceDataSet reapplies identity,
 * vitals and cosmetics each time that data object is replaced, while SaveState writes sleep,
 * energy, age and vitals back into it. The owning client (photonView.IsMine) decides behaviour in
 * Update and Think on a staggered tick of roughly 0.25 s and pushes mode, energy, age and timing
 * to the other clients through RPC_CatState. Cosmetic and marking edits are accepted only on the
 * owning client, and carried-item gifts only on the master client. Each of these checks the
 * sender, changes item.data, then rebroadcasts the whole data with SetItemInstanceDataRPC.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCats
{
    partial class CatBrain : ItemComponent
    {
        /// <summary>
        /// True until the time set by OnOwnerEmote runs out, so no flag ever has to be cleared.
        /// </summary>
        public bool Emoting => Time.time < emoteUntil;

        // --- lifecycle -------------------------------------------------------------

        void Start()
        {
            rig = item.rig;
            // Sets the centre of mass 0.1 above the pivot and caps the spin rate so tumbling stays
            // bounded.
            rig.centerOfMass = new Vector3(0f, 0.1f, 0f);
            rig.maxAngularVelocity = 12f;
            lastSafePos = transform.position;

            // Runs the state handler once for whatever state the item already has when it spawns.
            OnItemStateChanged(item.itemState);

            // With real cat data the full apply runs; with none, and only if no type was set yet,
            // the cat falls back to type 0 with an empty name and owner -1, which later code
            // treats as no owner actor.
            if (item.data != null && CatData.IsCat(item.data))
                OnInstanceDataSet();
            else if (typeId < 0)
                ApplyIdentity(0, "", -1);

            // Every handler added here is removed again in OnDestroy.
            item.OnPrimaryFinishedCast += OnPetCastFinished;
            item.OnPrimaryCancelled += OnPetCancelled;
            item.OnSecondaryFinishedCast += OnTakeBackFinished;

            thinkTimer = UnityEngine.Random.value * 0.25f; // stagger cats across frames

            nextVoice = Time.time + UnityEngine.Random.Range(4f, 12f);

            // Landing after a recent throw? Jump up yelping.
            if (photonView.IsMine && item.lastThrownTime > 0f && Time.time - item.lastThrownTime < 1f
                && item.lastThrownAmount > 0.1f)
            {
                // WakeUp only voices Surprised on a cat that is awake, so this Yelp is heard only
                // when the arriving data left the cat asleep.
                WakeUp(CatSound.Yelp);
            }

            Plugin.D($"Cat {photonView.ViewID} start state={item.itemState} mine={photonView.IsMine}");
        }

        void OnDestroy()
        {
            // These two run before the item null check, so they still run when the item reference
            // is already gone.
            OnDestroySoul();
            FinalClanCapture();   // a clan cat being put down counts before the object is gone
            // Unsubscribing needs the item, so a missing item ends the teardown here.
            if (item == null) return;
            item.OnPrimaryFinishedCast -= OnPetCastFinished;
            item.OnPrimaryCancelled -= OnPetCancelled;
            item.OnSecondaryFinishedCast -= OnTakeBackFinished;
            item.OnStateChange -= OnItemStateChanged;
        }

        /// <summary>Stock gets this every time the visible ItemInstanceData object is replaced:
        /// identity, state and cosmetics are all applied from the arriving data.</summary>
        public override void OnInstanceDataSet()
        {
            ItemInstanceData d = item.data;
            if (!CatData.IsCat(d)) return;

            // A null name is stored as an empty string.
            ApplyIdentity(CatData.Type(d), CatData.Name(d) ?? "", CatData.Owner(d));
            warriorName = CatData.WarriorName(d);
            role = CatData.Role(d);

            int col = CatData.Collar(d);
            // The collar is re-dressed on the Visual/CatRig bone only when the index changes; if
            // the bone is missing, the new index is still recorded.
            if (col != collar)
            {
                collar = col;
                var bone = transform.Find("Visual/CatRig");
                if (bone != null) CatCollars.Apply(bone, col);
            }

            // Don't let a retransmit clobber progress we've already made locally this session:
            // energy/age only ever change locally, so trust ours; the one-time load from a save
            // value happens on the first pass.
            if (!photonView.IsMine || !dataLoaded)
            {
                // This branch runs on remote copies always and on the owner only on the first
                // pass, so arriving energy, age, vitals and sleep state replace local values
                // there.
                energy = CatData.Energy(d);
                SetAgeLocal(CatData.Age(d));
                if (vitals != null) vitals.LoadFrom(d);
                bool slept = CatData.Sleeping(d);
                if (slept != sleeping)
                {
                    sleeping = slept;
                    // sleptAt is set only when the cat goes from awake to asleep, so repeated
                    // packets do not restart the nap clock that Think's 25 s and 20 s wake checks
                    // read.
                    if (slept) sleptAt = Time.time;
                }
                // Sleep mode is forced only on the ground; a held cat keeps its sleeping flag
                // without a mode change.
                if (sleeping && item.itemState == ItemState.Ground) mode = CatMode.Sleep;
            }
            else
            {
                // On the owner's later passes the local values win, and writing them into the
                // newly arrived object stops it from carrying stale energy or age.
                SaveState(); // keep our own save file in step with what just arrived
            }
            dataLoaded = true;

            // The data object was just replaced, so a held cat's inventory slot may still point at
            // the old one.
            KeepSlotDataInSync();

            var carry = GetComponent<CatCarry>();
            if (carry != null) carry.Refresh();

            // Refresh the highlight outline on the next frame, once the cosmetics below are rebuilt.
            highlightDirtyFrame = Time.frameCount;

            // The cosmetics and markings are read again each time data arrives.
            int[] wear = CatData.Cosmetics(d);
            int[] marks = CatData.Markings(d);

            // A full redress happens on first use (appliedCos null, also set by ApplyIdentity on a
            // type change), when the worn list differs or when the collar differs; it records the
            // markings too, so the else branch only handles marking-only edits.
            if (appliedCos == null ||
                !wear.SequenceEqual(appliedCos) ||
                col != appliedCollar)
            {
                appliedCos = wear;
                appliedMarks = marks;
                appliedCollar = col;
                CatCosmetics.Apply(this, wear, marks);
            }
            else if (appliedMarks == null || !marks.SequenceEqual(appliedMarks))
            {
                // Marking-only changes skip the full rebuild, and the markings are not drawn at
                // all while the cat is a soul.
                appliedMarks = marks;
                if (!soul) CatMarkings.Apply(transform.Find("Visual/CatRig"), marks);
            }

            // Perch and soul state are applied on every pass, after the visuals are settled.
            ApplyPerch(CatData.Perch(d));
            ApplySoul(CatData.Soul(d), CatData.DeathPos(d));
            Plugin.D($"Cat {photonView.ViewID} data: type={typeId} name='{catName}' sleeping={sleeping} owner={ownerActor}");
        }

        void ApplyIdentity(int type, string name, int owner)
        {
            // Only a type change counts as a new identity; a new name or owner alone does not
            // redress or notify the animator.
            bool changed = type != typeId;
            if (changed) appliedCos = null; // new identity → dress again
            typeId = type;
            catName = name;
            ownerActor = owner;
            if (changed && anim != null) anim.OnIdentity();
        }
        public void SaveNow() => SaveState();

        /// <summary>While the local player holds this cat, keeps the selected slot's data pointing
        /// at the cat's live data.</summary>
        public void KeepSlotDataInSync()
        {
            // This only acts while the cat is held by the local player's character.
            var holder = item.itemState == ItemState.Held ? holderCharacter : null;
            if (holder == null || !holder.IsLocal || item.data == null) return;
            var items = holder.refs?.items;
            if (items == null || holder.player == null) return;
            // With no selected slot there is nothing to keep in step.
            Optionable<byte> sel = items.currentSelectedSlot;
            if (sel.IsNone) return;
            ItemSlot slot = holder.player.GetItemSlot(sel.Value);
            // The slot is written only when its prefab is a cat item, so another item's slot is
            // never given this data.
            if (slot == null || slot.IsEmpty() || !(slot.prefab is CatItem)) return;
            if (slot.data != item.data) slot.data = item.data;
        }

        void SaveState()
        {
            // This writes into the existing item.data in place and sends nothing; cosmetics and
            // markings are not touched here.
            ItemInstanceData d = item.data;
            if (d == null || !CatData.IsCat(d)) return;
            CatData.SetSleeping(d, sleeping);
            CatData.SetEnergy(d, energy);
            CatData.SetAge(d, age);
            if (vitals != null) vitals.SaveTo(d);
        }

        // --- shared state (owner → everyone) ----------------------------------------

        void SendState(Photon.Realtime.Player to = null)
        {
            // Outside a room no state is sent.
            if (!PhotonNetwork.InRoom) return;
            // The order must match RPC_CatState's parameters. Mode time is sent as seconds
            // remaining, because each client has its own Time.time: at modeUntil 105 and time 100
            // the value 5 is sent, and a receiver at time 37 stores 42.
            object[] args = { (byte)mode, seed, lookViewId, sleeping, energy,
                              modeUntil - Time.time, climbing, age };
            // A given player gets a direct copy, as for late joiners; otherwise the owner, which
            // already holds the state, sends to Others.
            if (to != null)
                photonView.RPC(nameof(RPC_CatState), to, args);
            else
                photonView.RPC(nameof(RPC_CatState), RpcTarget.Others, args);
        }

        [PunRPC]
        void RPC_CatState(byte m, byte s, int look, bool sl, float en, float remaining, bool climb, float ag)
        {
            SetAgeLocal(ag);
            // lastModeChange moves only when the mode really differs, so repeated packets keep the
            // original change time.
            if (m != (byte)mode) lastModeChange = Time.time;
            mode = (CatMode)m;
            seed = s;
            lookViewId = look;
            energy = en;
            climbing = climb;
            modeUntil = Time.time + remaining;
            if (sl != sleeping)
            {
                sleeping = sl;
                if (sl) sleptAt = Time.time;
            }
            // Receivers also save, so their copy of item.data follows the owner's state.
            SaveState();
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            base.OnPlayerEnteredRoom(newPlayer);
            if (!photonView.IsMine) return;
            // The owner saves first so its data is current, then sends state, vitals and any
            // running petting directly to the newcomer, because the pet RPC is sent to All and is
            // not buffered.
            SaveState();
            SendState(newPlayer);
            if (vitals != null) vitals.SendTo(newPlayer);
            if (petting) photonView.RPC(nameof(RPC_Pet), newPlayer, true);
        }

        Vector3 Spread(Vector3 fwd)
        {
            // The ViewID is masked non-negative, taken mod 5 to get 0 to 4, and mapped to -72,
            // -36, 0, 36 or 72 degrees about up; for example, ViewID 1003 gives 3, which is 36
            // degrees.
            return Quaternion.AngleAxis((photonView.ViewID & 0x7fffffff) % 5 * 36f - 72f, Vector3.up) * fwd;
        }

        // --- growing up ------------------------------------------------------------

        // Local-only: age restored or synced. The body is only resized when the visible
        // size actually changes, not on every packet.
        void SetAgeLocal(float a)
        {
            // Age is kept in 0 to 1.
            a = Mathf.Clamp01(a);
            // A negative sizedAge means the body was never sized, so the first call always goes
            // on.
            if (a == age && sizedAge >= 0f) return;
            age = a;
            // Changes under 0.004 are not resized, except the step that reaches full size. From a
            // sizedAge of 0.500, 0.503 is skipped and 0.505 resizes.
            if (Mathf.Abs(age - sizedAge) < 0.004f && !(age >= 1f && sizedAge < 1f)) return;
            sizedAge = age;

            // The state handler is run again so size-dependent settings follow, then the hands are
            // placed for the new Size; the grip is captured again only when no petting is in
            // progress.
            OnItemStateChanged(item.itemState);
            CatPrefabBuilder.PlaceHands(transform, Size);
            var pet = GetComponent<CatPetting>();
            if (pet != null && !petting) pet.CaptureGrip();
        }

        void GrowByMeal()
        {
            if (!IsKitten) return;
            // Fixed at the configured pace per meal.
            Grow(0f, Mathf.Max(60f, Plugin.GrowMinutes.Value * 60f) * 0.12f);
        }

        void Grow(float dt, float bonusSeconds = 0f)
        {
            if (!IsKitten) return;
            // The grow time is at least one minute. With GrowMinutes at 30 it is 1800 s, so one
            // 0.25 s tick adds about 0.00014 age, and petting doubles that.
            float growSeconds = Mathf.Max(60f, Plugin.GrowMinutes.Value * 60f);
            float was = age;
            SetAgeLocal(age + (dt * (petting ? 2f : 1f) + bonusSeconds) / growSeconds);
            // Crossing 0.999 snaps age to 1, saves, syncs and announces the event on every client.
            if (age >= 0.999f && was < 0.999f)
            {
                SetAgeLocal(1f);
                SaveState();
                SendState();
                photonView.RPC(nameof(RPC_GrownUp), RpcTarget.All);
            }
            else if (Mathf.FloorToInt(was * 20f) != Mathf.FloorToInt(age * 20f))
            {
                SaveState();
                SendState();
            }
        }

        [PunRPC]
        void RPC_GrownUp()
        {
            // Effects play on every client, but only the owner voices the chirp, since Voice
            // itself reaches everyone.
            GetComponent<CatFx>()?.Burst();
            if (anim != null) anim.OnVoice(CatSound.Trill);
            CatNet.Notice(DisplayName + " is all grown up!");
            if (photonView.IsMine) Voice(CatSound.Chirp);
        }

        // --- applying decided state (everyone) -------------------------------------

        public void SetMode(CatMode m, float duration)
        {
            if (m != mode)
                lastModeChange = Time.time;
            mode = m;
            modeUntil = Time.time + duration;
            // A fresh random seed is drawn even when the mode stays the same.
            seed = (byte)UnityEngine.Random.Range(0, 256);
            // The follow target survives only Follow and Climb, and the food target survives only
            // Eat and Follow.
            if (m != CatMode.Follow && m != CatMode.Climb) followTarget = null;
            if (m != CatMode.Eat && m != CatMode.Follow) foodTarget = null;
            // Every mode change is sent, so SetMode is also the usual way state reaches other
            // clients.
            SendState();
            Plugin.D($"Cat {photonView.ViewID} '{DisplayName}' -> {m} for {duration:F1}s (energy {energy:F2}, sleeping {sleeping})");
        }

        /// <summary>Anyone: play a voice; in a room it is broadcast with a synced variant.</summary>
        public void Voice(CatSound s)
        {
            // Offline the voice plays locally; in a room the variant is drawn once here and sent,
            // so every client plays the same one.
            if (!PhotonNetwork.InRoom)
            {
                RPC_Voice((byte)s, (byte)UnityEngine.Random.Range(0, 256));
                return;
            }
            photonView.RPC(nameof(RPC_Voice), RpcTarget.All, (byte)s, (byte)UnityEngine.Random.Range(0, 256));
        }

        public void OnOwnerEmote(CatEmote kind, float seconds)
        {
            // Emotes are refused for souls, passed-out, sleeping or climbing cats, and unless the
            // cat is on the ground, held or perched.
            if (soul || passedOut || sleeping || climbing) return;
            if (item.itemState != ItemState.Ground && item.itemState != ItemState.Held && !Perched) return;
            emote = kind;
            emoteUntil = Time.time + seconds;
            if (anim != null) anim.PlayEmote(kind, seconds);
            // Emotes not listed map to null and make no sound.
            var sound = kind switch
            {
                CatEmote.Wave      => (CatSound?)CatSound.Purr,
                CatEmote.Dance     => CatSound.Trill,
                CatEmote.BegDance  => CatSound.Trill,
                CatEmote.Cheer     => CatSound.Chirp,
                CatEmote.Clap      => CatSound.Trill,
                CatEmote.Panic     => CatSound.Yelp,
                CatEmote.Sad       => CatSound.Mrrp,
                CatEmote.Salute    => CatSound.Purr,
                CatEmote.Backflip  => CatSound.Purr,
                _                  => null,
            };
            // The RPC body is called directly, so this voice plays only on the client running this
            // method.
            if (sound != null) RPC_Voice((byte)sound.Value, (byte)UnityEngine.Random.Range(0, 256));
        }

        [PunRPC]
        void RPC_Voice(byte s, byte variant)
        {
            if (audio != null) audio.PlayVoice((CatSound)s, variant);
            if (anim != null) anim.OnVoice((CatSound)s);
            GetComponent<CatFx>()?.OnVoice((CatSound)s);
        }

        public void FallAsleep()
        {
            // Only the owner sleeps the cat, and a cat already asleep is left alone.
            if (!photonView.IsMine || sleeping) return;
            sleeping = true;
            sleptAt = Time.time;
            heldStill = 0f;
            // On the ground the nap lasts 40 to 90 s; SetMode already sends state, so only the
            // other branch sends it here.
            if (item.itemState == ItemState.Ground) SetMode(CatMode.Sleep, UnityEngine.Random.Range(40f, 90f));
            else SendState();
            SaveState();
            Voice(CatSound.SleepyMrrp);
        }

        public void WakeUp(CatSound? sound = CatSound.Yawn)
        {
            // Only the owner can wake the cat.
            if (!photonView.IsMine) return;
            // Not asleep: only a surprise gets voiced.
            if (!sleeping)
            {
                if (sound == CatSound.Surprised) Voice(CatSound.Surprised);
                return;
            }
            sleeping = false;
            heldStill = 0f;
            if (fireNap)
            {
                fireNap = false;
                // Waking ends a fire nap with a 90 s cooldown, longer than the 60 s used when the
                // owner walks away from the fire.
                fireNapCooldown = Time.time + 90f;
            }
            if (item.itemState == ItemState.Ground) SetMode(CatMode.Wake, 2.6f);
            else SendState();
            SaveState();
            if (sound != null) Voice(sound.Value);
        }

        public void OnPassedOut()
        {
            // Climbing stops on every client, before the owner check.
            StopClimbing();
            if (!photonView.IsMine) return;
            // The 9999 s duration keeps Out in place until revival or Think changes the mode.
            SetMode(CatMode.Out, 9999f);
        }

        public void OnRevived()
        {
            if (!photonView.IsMine) return;
            SetMode(CatMode.Wake, 2.6f);
            Voice(CatSound.Chirp);
        }

        // --- RPCs ------------------------------------------------------------------

        [PunRPC]
        internal void RPC_Fed(int itemId, int feederView, PhotonMessageInfo info)
        {
            PhotonView feeder = PhotonView.Find(feederView);
            // The feeder view must exist and belong to the sender; a null Sender skips that match.
            if (feeder == null || (info.Sender != null && feeder.Owner != info.Sender)) return;
            if (anim != null) anim.OnVoice(CatSound.Trill);
            GetComponent<CatFx>()?.Burst();
            // Visuals play everywhere, but the feeding effects apply only on the owner and only
            // for a known item id.
            if (!photonView.IsMine || !ItemDatabase.TryGetItem((ushort)itemId, out Item food)) return;
            // Feeding a stray hands it to the feeder's owner.
            if (item.data != null && CatData.Stray(item.data) && feeder.Owner != null)
                RescueStray(feeder.Owner);
            FoodEffects effects = CatFood.For(food);
            vitals.ApplyFood(effects);
            GrowByMeal();
            if (PhotonView.Find(feederView) != null) lookViewId = feederView;
            // A Wired meal wakes a sleeping cat with a purr.
            if (sleeping && vitals.Wired) WakeUp(CatSound.Purr);
            // Eat mode is used only when the cat is awake on the ground; otherwise the new state
            // is still sent.
            if (item.itemState == ItemState.Ground && !passedOut && !sleeping) SetMode(CatMode.Eat, 2.5f);
            else SendState();
            Voice(CatSound.Trill);
            Plugin.D($"Cat '{DisplayName}' was fed {food.GetItemName(null)} (hunger now {vitals.Get(CharacterAfflictions.STATUSTYPE.Hunger):F2}, bar {vitals.DisplaySum:F2}, effects {effects.timed.Count})");
        }

        [PunRPC]
        void RPC_SetCosmetic(byte slot, byte id, PhotonMessageInfo info)
        {
            // The change is accepted only on the owning client, from the cat's owner actor, for a
            // slot below SlotCount.
            if (!photonView.IsMine || item.data == null || info.Sender == null || soul) return;
            if (info.Sender.ActorNumber != ownerActor || slot >= CatCosmetics.SlotCount) return;
            // Id 0 clears the slot without checks; any other id must exist, fit this slot and be
            // unlocked by the sender.
            if (id != 0)
            {
                Cosmetic cos = CatCosmetics.Get(id);
                if (cos == null || (byte)cos.Slot != slot || !CatCosmetics.UnlockedBy(cos, info.Sender)) return;
            }
            CatData.SetCosmetic(item.data, slot, id);
            SaveState();
            // The whole data is rebroadcast, so every client gets the new look through its data
            // update.
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
        }

        [PunRPC]
        void RPC_SetMarking(byte layer, int value, PhotonMessageInfo info)
        {
            if (!photonView.IsMine || item.data == null || info.Sender == null || soul) return;
            // Only layers 0 to 3 exist.
            if (info.Sender.ActorNumber != ownerActor || layer >= 4) return;
            // The value is sanitized before comparing, so a request that changes nothing causes no
            // broadcast.
            if (CatData.Marking(item.data, layer) == CatMarkings.Sanitize(value)) return;
            CatData.SetMarking(item.data, layer, CatMarkings.Sanitize(value));
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
        }

        /// <summary>Host: a player hands the cat an item to carry. If it already carries one,
        /// the gift is dropped beside the cat instead.</summary>
        [PunRPC]
        internal void RPC_GiveCarry(int itemId, ItemInstanceData data, int giverView, PhotonMessageInfo info)
        {
            // Only the master client handles gifts, and only for item ids the database knows.
            if (!PhotonNetwork.IsMasterClient || !ItemDatabase.TryGetItem((ushort)itemId, out Item given)) return;
            if (item.data != null && CatData.Stray(item.data)) return;
            PhotonView giverPv = PhotonView.Find(giverView);
            Character giver = giverPv != null ? giverPv.GetComponent<Character>() : null;
            // The giver must be a character owned by the sender that really holds the item, in a
            // slot or the temporary slot.
            if (giver == null || giverPv.Owner != info.Sender || giver.player == null || !HasItem(giver.player, (ushort)itemId))
                return;
            if (item.data == null || CatData.TryGetCarried(item.data, out _, out _))
            {
                // A full cat (or one with no data) drops the gift 0.4 above itself as a room item,
                // made non-kinematic with a buffered RPC so late joiners see it loose, then given
                // the gift's data.
                GameObject dropped = PhotonNetwork.InstantiateItemRoom(given.gameObject.name,
                    transform.position + Vector3.up * 0.4f, Quaternion.identity, true);
                if (dropped == null) return;
                PhotonView droppedPv = dropped.GetComponent<PhotonView>();
                droppedPv.RPC("SetKinematicRPC", RpcTarget.AllBuffered, false, dropped.transform.position, dropped.transform.rotation);
                droppedPv.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
                // The giver is told the gift was taken the same way on both paths.
                CatNet.SendGiveTaken(info.Sender, itemId);
                return;
            }
            CatData.SetCarried(item.data, given, data);
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
            CatNet.SendGiveTaken(info.Sender, itemId);
            Plugin.D($"Host: '{DisplayName}' now carries {given.GetItemName(null)}");
        }

        static bool HasItem(Player p, ushort id)
        {
            foreach (ItemSlot slot in p.itemSlots)
                if (slot != null && !slot.IsEmpty() && slot.prefab.itemID == id) return true;
            // The temporary full slot is checked after the regular slots.
            return p.tempFullSlot != null && !p.tempFullSlot.IsEmpty() && p.tempFullSlot.prefab.itemID == id;
        }

        /// <summary>Host: if the owner left and came back under a new actor number, point the cat at them again.</summary>
        void RebindOwnerIfRejoined()
        {
            if (!PhotonNetwork.IsMasterClient || item.data == null || PhotonNetwork.CurrentRoom == null) return;
            // Nothing happens while the recorded owner actor is still in the room.
            if (ownerActor >= 0 && PhotonNetwork.CurrentRoom.GetPlayer(ownerActor, false) != null) return;
            int uid = CatData.OwnerUid(item.data);
            // A zero uid gives no way to match a player.
            if (uid == 0) return;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                // The first player whose uid matches becomes the owner, and the change is saved
                // and sent to all.
                if (CatData.Uid(p) != uid) continue;
                CatData.SetOwner(item.data, p.ActorNumber);
                SaveState();
                photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
                Plugin.Log.LogInfo($"'{DisplayName}' found its owner again ({p.NickName} rejoined).");
                return;
            }
        }

        void OnTakeBackFinished()
        {
            if (holderCharacter == null || !holderCharacter.IsLocal) return;
            // With nothing carried, the take-back action asks for a perch instead.
            if (!CatData.TryGetCarried(item.data, out _, out _))
            {
                RequestPerch();
                return;
            }
            photonView.RPC(nameof(RPC_TakeCarry), RpcTarget.MasterClient, holderCharacter.photonView.ViewID);
        }

        [PunRPC]
        void RPC_TakeCarry(int charView, PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            PhotonView takerPv = PhotonView.Find(charView);
            Character taker = takerPv != null ? takerPv.GetComponent<Character>() : null;
            if (taker == null || takerPv.Owner != info.Sender
                || !CatData.TryGetCarried(item.data, out Item carried, out ItemInstanceData carriedData))
                return;
            // The cat must still be held by that same taker when the host handles the request.
            if (item.itemState != ItemState.Held || holderCharacter != taker) return;
            // If the item does not fit, the cat keeps carrying it and the taker is told why.
            if (!taker.player.AddItem(carried.itemID, carriedData, out _))
            {
                CatNet.SendNoticeTo(info.Sender.ActorNumber, "No room in your pockets for that.");
                return;
            }
            CatData.ClearCarried(item.data);
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
            CatNet.SendNoticeTo(info.Sender.ActorNumber, $"Took the {carried.GetItemName(null)} off {DisplayName}'s back.");
        }

        void OnPetCastFinished()
        {
            // Petting starts only from the local holder and only once; the RPC also reaches this
            // client, which sets the flag.
            if (holderCharacter == null || !holderCharacter.IsLocal || petting) return;
            photonView.RPC(nameof(RPC_Pet), RpcTarget.All, true);
        }

        void OnPetCancelled()
        {
            if (!petting) return;
            photonView.RPC(nameof(RPC_Pet), RpcTarget.All, false);
        }

        [PunRPC]
        void RPC_Pet(bool on)
        {
            petting = on;
            Plugin.D($"Cat {photonView.ViewID} petting={on}");
            GetComponent<CatPetting>()?.OnPetChanged(on);
            // Petting lifts the owner's heldStill to at least 12 and never lowers it.
            if (on && photonView.IsMine) heldStill = Mathf.Max(heldStill, 12f);
        }

        // --- choosing what to do (owner only) --------------------------------------

        void Update()
        {
            // The frame stamped in OnInstanceDataSet is handled on the first later frame; -1 means
            // nothing pending.
            if (highlightDirtyFrame >= 0 && Time.frameCount > highlightDirtyFrame)
            {
                highlightDirtyFrame = -1;
                CatPrefabBuilder.RefreshHighlight(item);
            }
            // These run on every client before the owner check.
            UpdateWindPose();
            SyncWarriorName();
            CheckNameCeremony();
            StarClanShimmer();
            StraySpotting();
            if (!photonView.IsMine || rig == null) return;

            thinkTimer -= Time.deltaTime;
            if (thinkTimer > 0f) return;
            // Ticks come every 0.25 to 0.30 s, and that chosen interval, not the real elapsed
            // time, is the dt used downstream.
            float dt = 0.25f + UnityEngine.Random.value * 0.05f;
            thinkTimer = dt;

            // Ownership is checked again every 5 s.
            if (Time.time > nextRebindCheck)
            {
                nextRebindCheck = Time.time + 5f;
                RebindOwnerIfRejoined();
            }
            if (item.itemState == ItemState.Ground) LoyalTransitions();
            // A true SafetyNet result ends this tick.
            if (item.itemState == ItemState.Ground && SafetyNet(dt)) return;

            // Nobody within reach: the cat stays put until someone comes back.
            if (!NearAnyPlayer(100f) && item.itemState == ItemState.Ground && !soul && perchActor < 0)
            {
                if (climbing)
                {
                    StopClimbing();
                    rig.linearVelocity = Vector3.zero;
                }
                return;
            }

            // Vitals tick except for souls, strays and cats in a backpack; growth runs only on the
            // ground or in hand.
            if (vitals != null && !soul && !IsStray && item.itemState != ItemState.InBackpack) vitals.Tick(dt);
            if (!soul && (item.itemState == ItemState.Ground || item.itemState == ItemState.Held)) Grow(dt);

            saveTimer -= dt;
            if (saveTimer <= 0f)
            {
                // State is saved into item.data every 2 s of think time.
                saveTimer = 2f;
                SaveState();
            }
            Think(dt);
        }

        bool NearAnyPlayer(float range)
        {
            // Comparing squared distances avoids a square root: 100 m becomes 10000.
            float sq = range * range;
            foreach (Character c in Character.AllCharacters)
                if (c != null && (c.Center - transform.position).sqrMagnitude < sq) return true;
            return false;
        }

        void Think(float dt)
        {
            CatType t = Type;
            // Laziness 0 gives 420 s of drain and 50 s of rest, and laziness 1 gives 170 s and 110
            // s. Age 0 scales drain by 0.7, so laziness 0.5 at age 0 drains over 206.5 s and rests
            // over 80 s.
            float drainSeconds = Mathf.Lerp(420f, 170f, t.Laziness) * Mathf.Lerp(0.7f, 1f, age);
            float restSeconds = Mathf.Lerp(50f, 110f, t.Laziness);
            // These run here whatever the item state.
            LoyalTransitions();
            TrackDawn();
            // A soul does nothing but hold Soul mode.
            if (soul)
            {
                if (mode != CatMode.Soul) SetMode(CatMode.Soul, 9999f);
                return;
            }
            AbilityTick();
            // Priority runs held, then perched, then any other non-ground state, which returns,
            // then hazards, then stray behaviour.
            if (item.itemState == ItemState.Held)
            {
                ThinkHeld(dt, drainSeconds, restSeconds);
                return;
            }
            if (Perched)
            {
                ThinkPerched(dt, drainSeconds, restSeconds);
                return;
            }
            if (item.itemState != ItemState.Ground) return;
            if (ThinkHazards(dt)) return;
            if (IsStray)
            {
                ThinkStray(dt);
                return;
            }

            // Resting refills energy and being awake drains it unless Wired. With a 206.5 s drain,
            // dt 0.25, NightDrain 1 and no drowsiness, each tick costs about 0.0012, clamped to
            // 0..1.
            if (sleeping || passedOut)
                energy = Mathf.Min(1f, energy + dt / restSeconds);
            else if (!vitals.Wired)
                energy = Mathf.Max(0f, energy - dt / drainSeconds * NightDrain - dt * vitals.itemDrowsy / 40f);

            // A passed-out cat stays still in Out mode but may still eat within 1.3 m.
            if (passedOut)
            {
                moveSpeed = 0f;
                if (mode != CatMode.Out) SetMode(CatMode.Out, 9999f);
                TryEatNearby(1.3f);
                return;
            }
            if (climbing)
            {
                ThinkClimb(dt);
                CatchUpCheck(dt);
                return;
            }
            // More than 0.3 s airborne switches to Air; on landing the cat goes to Sleep for 20 to
            // 60 s or Idle for 0.8 to 1.6 s.
            if (!grounded && airTime > 0.3f)
            {
                if (mode != CatMode.Air) SetMode(CatMode.Air, 30f);
                return;
            }
            if (mode == CatMode.Air)
            {
                if (sleeping) SetMode(CatMode.Sleep, UnityEngine.Random.Range(20f, 60f));
                else SetMode(CatMode.Idle, UnityEngine.Random.Range(0.8f, 1.6f));
                return;
            }
            if (sleeping)
            {
                moveSpeed = 0f;
                if (mode != CatMode.Sleep) SetMode(CatMode.Sleep, 60f);
                // Each check has a dt/12 chance (dt/10 in the morning), so once its conditions
                // hold a wake-up follows in about 12 s (10 s) on average.
                if (!IsNight && energy >= 1f && Time.time - sleptAt > 25f && UnityEngine.Random.value < dt / 12f)
                    WakeUp(CatSound.Meow);
                else if (IsMorning && Time.time - sleptAt > 20f && UnityEngine.Random.value < dt / 10f)
                    WakeUp(CatSound.Meow);
                MaybeVoice(dt, true);
                return;
            }
            // An emoting cat stands still and turns to face its owner when the owner is over 0.2 m
            // away on the level.
            if (Emoting && grounded && !goingTo)
            {
                moveSpeed = 0f;
                moveDir = Vector3.zero;
                Character owner = OwnerCharacter();
                if (owner != null)
                {
                    Vector3 toOwner = owner.Center - transform.position;
                    toOwner.y = 0f;
                    if (toOwner.sqrMagnitude > 0.04f) faceDir = toOwner.normalized;
                }
                if (mode != CatMode.Idle && mode != CatMode.Sit) SetMode(CatMode.Idle, 1f);
                return;
            }
            // Scouting and toys take priority; movement is updated only while a toy is being
            // chased.
            if (ThinkScout(dt))
            {
                if (toyChasing) UpdateMovement(dt);
                return;
            }
            if (ThinkToys(dt))
            {
                if (toyChasing) UpdateMovement(dt);
                return;
            }
            if (ThinkLoyal(dt)) return;
            if (mode == CatMode.Eat)
            {
                UpdateEating();
                return;
            }
            // The owner wandered off from the fire: give up the nap there.
            if ((mode == CatMode.ToFire || fireNap) && !sleeping)
            {
                Character owner = OwnerCharacter();
                // The nap spot is given up once the owner is over 14 m from the fire, with a 60 s
                // cooldown.
                if (!goingTo && owner != null && Vector3.Distance(owner.Center, firePos) > 14f)
                {
                    fireNap = false;
                    fireNapCooldown = Time.time + 60f;
                    SetMode(CatMode.Idle, 0.5f);
                }
            }
            // Following starts only when the cat is not already following or eating, not waiting
            // by water, not waking and not heading to or napping at a fire.
            if (ShouldChaseOwner(out Character chase) && mode != CatMode.Follow && foodTarget == null
                && Time.time > waterWaitUntil && mode != CatMode.Wake && mode != CatMode.ToFire && !fireNap)
                StartFollowingOwner(chase);
            // On the normal path the cat moves, catches up, picks a new mode when this one has run
            // out, and may voice or look at someone.
            UpdateMovement(dt);
            CatchUpCheck(dt);
            if (Time.time >= modeUntil) ChooseNext();
            MaybeVoice(dt, false);
            MaybeLookAtSomeone(dt);
        }
    }
}
