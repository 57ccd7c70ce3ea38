/*
 * Handles a cat's warrior name, its Clan save, riding on a scout's shoulders, getting it back to
 * safe ground, and its ghost state. Changes that must reach every client go through the item data.
 * One client edits the data, saves it and broadcasts it with SetItemInstanceDataRPC. The owner
 * picks the warrior name and asks the item's controller to write it. Perching is set in the slot
 * data before the item is dropped, and only the master client takes a cat down. UpdatePinned and
 * LateUpdate share perchActor, soul and perchPhysics: they switch physics off and hold the cat on
 * its rider each frame. SafetyNet, HostUnperch and ReviveFromSoul search for walkable ground
 * through GroundAt or TryRescueTo and then move the cat with TeleportTo.
 */
using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCats
{
    internal partial class CatBrain : ItemComponent
    {
        /// <summary>Asks whoever controls the item to write the warrior name
        /// into the item data, where it is saved and synced.</summary>
        void SyncWarriorName()
        {
            // Runs at most once every two seconds. Ghosts and cats without item data never sync a
            // name.
            if (Time.time < nextNameSync || item.data == null || soul) return;
            nextNameSync = Time.time + 2f;
            // Only the owner's client goes past this point, so exactly one client decides the
            // name.
            if (PhotonNetwork.LocalPlayer == null || ownerActor != PhotonNetwork.LocalPlayer.ActorNumber) return;
            bool clanny = CatData.Clan(item.data);
            // Zero means no warrior name; otherwise the value is the suffix index plus one. Clan
            // cats marked star get StarSuffix, other Clan cats get ChooseSuffixPlain, and non-Clan
            // cats get ChooseSuffix. For example, suffix index 3 is stored as 4.
            int wanted = CatWarrior.On(CatWarrior.Names) ? (clanny
                ? (CatClan.Get(typeId).star ? StarSuffix : ChooseSuffixPlain(typeId, catName)) + 1
                : ChooseSuffix(typeId, catName) + 1) : 0;
            // The periodic Clan save runs at most every eight seconds and passes false, while
            // FinalClanCapture passes true.
            if (clanny && CatWarrior.Mode.Value && Time.time > nextClanSave)
            {
                nextClanSave = Time.time + 8f;
                CatClan.Capture(typeId, age, collar, CatData.Cosmetics(item.data), CatData.Markings(item.data), false);
            }
            // rank follows the Clan save
            if (clanny && CatWarrior.Mode.Value)
            {
                int clanRole = CatClan.Get(typeId).role;
                // A negative clanRoleAt means the Clan role hasn't been read yet. The first pass
                // requests the saved role when it is positive and differs from the current one.
                // After six seconds the direction flips and the cat's current role is written back
                // to the save. Nothing is written in between, so the role just requested is not
                // overwritten at once by the old one.
                if (clanRoleAt < 0f)
                {
                    clanRoleAt = Time.time;
                    if (clanRole > 0 && role != clanRole) RequestRole(clanRole);
                }
                else if (Time.time - clanRoleAt > 6f)
                {
                    if (role != clanRole) CatClan.SetRole(typeId, role);
                }
            }
            // Once the data holds the wanted value, no RPC is sent, which stops a resend every two
            // seconds.
            if (wanted == CatData.WarriorName(item.data)) return;
            // The controller writes the item data; the master client stands in when there is no
            // controller.
            Photon.Realtime.Player p = photonView.Controller ?? PhotonNetwork.MasterClient;   // name lives in data (same as leaf color)
            if (!PhotonNetwork.InRoom || p == null) return;
            // A remote controller whose CatNet feature level is below 140 is never asked.
            if (!p.IsLocal && CatNet.FeatureOf(p) < 140) return;
            // The receiver rejects any value above StarSuffix + 1, so the byte cast keeps every
            // valid value.
            photonView.RPC("RPC_SetWarriorName", p, (byte)wanted);
        }

        /// <summary>The owner reports which name it settled on; the controller
        /// writes it to the item data so it's saved and synced like collar
        /// and leaf color.</summary>
        [PunRPC]
        void RPC_SetWarriorName(byte v, PhotonMessageInfo info)
        {
            // Applied only by the client that owns this photon view, and never for ghosts or
            // missing data.
            if (!photonView.IsMine || item.data == null || info.Sender == null || soul) return;
            // Only the cat's owner may name it, and the value must be between 0 and StarSuffix +
            // 1.
            if (info.Sender.ActorNumber != ownerActor || v > StarSuffix + 1) return;
            if (CatData.WarriorName(item.data) == v) return;
            // The value is written, saved locally, then the whole item data is sent to everyone so
            // every client shows the same name.
            CatData.SetWarriorName(item.data, v);
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
        }

        /// <summary>
        /// Every half second, compares the shown name with the one from the last check and
        /// celebrates a rename the cat earned.
        /// </summary>
        void CheckNameCeremony()
        {
            if (Time.time < nextCeremonyCheck) return;
            nextCeremonyCheck = Time.time + 0.5f;
            string shown = DisplayName;
            // The same string instance means no change. A new instance with equal text gets past
            // here but is stopped by the shown == before test after the bookkeeping.
            if (ReferenceEquals(shown, lastShownName)) return;
            // A change counts only if there was a previous name, the old and new warrior names are
            // both non-zero, dnFor still equals the catName recorded last time, and the cat isn't
            // a ghost. The first check after spawning only records.
            bool earned = lastShownName != null && lastShownWarrior != 0
                          && warriorName != 0 && string.Equals(dnFor, lastNameFor) && !soul;
            string before = lastShownName;
            // The bookkeeping is updated before the early return, so a change that is skipped is
            // not celebrated at the next check.
            lastShownName = shown; lastShownWarrior = warriorName; lastNameFor = catName;
            if (!earned || shown == before) return;
            GetComponent<CatFx>()?.Burst();
            // The voice method is called directly here, with a random byte from 0 to 255, rather
            // than sent as an RPC.
            RPC_Voice((byte)CatSound.NameCard, (byte)UnityEngine.Random.Range(0, 256));
            Character lc = Character.localCharacter;
            // Only a local player within 40 units gets the text notice.
            if (lc != null && Vector3.Distance(lc.Center, transform.position) < 40f)
            {
                // The leader wording is used at name stage 2 when the new suffix is the star
                // suffix and the old name didn't end in "paw"; otherwise the notice reads "X is
                // now Y!".
                string notice = NameStage == 2 && warriorName - 1 == StarSuffix && !before.EndsWith("paw")
                    ? before + " has earned a leader's name: " + shown + "!"
                    : before + " is now " + shown + "!";
                CatNet.Notice(notice);
            }
        }

        /// <summary>Final Clan save for the owner's Clan cat; errors are
        /// swallowed.</summary>
        void FinalClanCapture()
        {
            try
            {
                // Unlike the two-second sync, this also guards against a null item or Mode, and
                // only the owner's living cat is captured.
                if (item == null || item.data == null || !CatData.Clan(item.data) ||
                    CatWarrior.Mode == null || !CatWarrior.Mode.Value) return;
                if (PhotonNetwork.LocalPlayer == null || ownerActor != PhotonNetwork.LocalPlayer.ActorNumber || soul) return;
                CatClan.Capture(typeId, age, collar, CatData.Cosmetics(item.data), CatData.Markings(item.data), true);
            }
            catch (Exception) { }
        }

        /// <summary>Ghost cats get a soft moving trail of sparkles.</summary>
        void StarClanShimmer()
        {
            // Emits a sparkle every 0.22 seconds while the cat is a ghost and the StarClan option
            // is on.
            if (!soul || Time.time < nextStar || !CatWarrior.On(CatWarrior.StarClan)) return;
            nextStar = Time.time + 0.22f;
            CatFx fx = GetComponent<CatFx>();
            // The sparkle sits 0.2 × Size above the cat, with random jitter inside a sphere of
            // radius 0.22 × Size, and a small upward velocity.
            if (fx != null)
                fx.Emit(CatFx.Kind.Sparkle,
                    transform.position + Vector3.up * 0.2f * Size + UnityEngine.Random.insideUnitSphere * 0.22f * Size,
                    0.035f, 1.1f, Vector3.up * 0.08f);
        }

        // --- perch -------------------------------------------------------
        public bool Perched => perchActor >= 0 && item != null && item.itemState == ItemState.Ground;
        /// <summary>
        /// For example, age 2.6 and carriedWeight 1 give 2 + 3 + 1 = 6. Mathf.RoundToInt rounds an
        /// exact .5 to the even integer.
        /// </summary>
        public int PerchWeight => 2 + Mathf.RoundToInt(age) + carriedWeight;
        /// <summary>
        /// Null when not perched (perchActor below zero) or when no human character has that actor
        /// number.
        /// </summary>
        public Character Rider => CharacterByActor(perchActor);

        /// <summary>
        /// Scans every character linearly, skips bots, and returns the first whose owner has the
        /// actor number.
        /// </summary>
        static Character CharacterByActor(int actor)
        {
            if (actor < 0) return null;
            foreach (Character c in Character.AllCharacters)
                if (c != null && !c.isBot && c.photonView != null && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == actor)
                    return c;
            return null;
        }

        /// <summary>The cat riding a character's shoulders (by actor), or null.</summary>
        public static CatBrain RidingOn(Character c)
        {
            // Matches on the character's owner actor and returns the first perched cat in All that
            // carries it.
            if (c == null || c.photonView == null || c.photonView.Owner == null) return null;
            int actor = c.photonView.Owner.ActorNumber;
            foreach (CatBrain b in All)
                if (b.Perched && b.perchActor == actor) return b;
            return null;
        }

        /// <summary>
        /// Pinning is re-checked even when the actor is unchanged, because the item state may have
        /// changed. The weight refresh and the notice happen only on a real change.
        /// </summary>
        void ApplyPerch(int actor)
        {
            int old = perchActor;
            perchActor = actor;
            UpdatePinned();
            if (old == actor) return;
            // Both the previous and the new rider recompute their load; a negative actor matches
            // no character and is skipped.
            RefreshWeight(old);
            RefreshWeight(actor);
            // Only the player who just became the rider sees how to take the cat down.
            if (actor >= 0 && actor == PhotonNetwork.LocalPlayer?.ActorNumber)
                CatNet.Notice($"{DisplayName} hops onto your shoulders!  [{Plugin.PerchKey.Value}] or hold [Tab] / D-pad down to take them down.");
        }

        /// <summary>
        /// The cat is pinned while it lies on the ground as an item and is either perched or a
        /// ghost. perchPhysics records the state already applied, so physics changes only on a
        /// transition. With no rig, nothing changes.
        /// </summary>
        void UpdatePinned()
        {
            bool pinned = item != null && item.itemState == ItemState.Ground && (perchActor >= 0 || soul);
            if (pinned == perchPhysics || rig == null) return;
            perchPhysics = pinned;
            CatPhysicsSyncer sync = GetComponent<CatPhysicsSyncer>();
            if (pinned)
            {
                // Pinning stops climbing, freezes the body and turns off the collider and the
                // network physics sync, so only LateUpdate moves the cat.
                StopClimbing();
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
                rig.isKinematic = true;
                if (box != null) box.enabled = false;   // shoulders always win over walls
                if (sync != null) sync.shouldSync = false;
                // A zero perchFwd makes LateUpdate snap to the rider's facing on the first pinned
                // frame instead of turning toward it slowly.
                perchFwd = Vector3.zero;
            }
            else
            {
                rig.isKinematic = false;
                if (box != null) box.enabled = true;
                // When physics comes back, the syncer resumes and calls ResetRecievedData before
                // new data is used.
                if (sync != null) { sync.shouldSync = true; sync.ResetRecievedData(); }
            }
        }

        static void RefreshWeight(int actor)
        {
            Character c = CharacterByActor(actor);
            // Only a character owned by this client gets its weight recomputed here.
            if (c != null && c.IsLocal && c.refs != null && c.refs.afflictions != null)
                c.refs.afflictions.UpdateWeight();
        }

        /// <summary>
        /// Runs after every Update, so the pose set here is the one that gets rendered.
        /// </summary>
        void LateUpdate()
        {
            if (rig == null) return;
            bool pinned = item.itemState == ItemState.Ground && (perchActor >= 0 || soul);
            // If anything made the rig non-kinematic while pinned, clearing perchPhysics forces
            // UpdatePinned to apply pinning again.
            if (pinned && !rig.isKinematic) perchPhysics = false;
            UpdatePinned();
            if (!pinned) return;
            // Ghosts are posed by SoulLateUpdate instead of by a rider.
            if (soul) { SoulLateUpdate(); return; }
            Character c = Rider;
            if (c == null || c.data.dead) return;
            Vector3 facing = c.data.lookDirection_Flat;                 // wall faces point INTO the wall
            if (c.data.isClimbing) facing = -c.data.climbNormal;
            else if (c.data.isRopeClimbing) facing = -c.data.ropeClimbWorldNormal;
            facing.y = 0f;
            // Once y is removed, a facing shorter than 0.1 is too unreliable to use, so the cat's
            // own right is used instead.
            if (facing.sqrMagnitude < 0.01f) facing = transform.right;
            facing.Normalize();
            // Frame-rate independent smoothing: at 60 fps, 1 − e^(−8 × 0.0167) ≈ 0.125 of the gap
            // is closed each frame.
            perchFwd = perchFwd == Vector3.zero ? facing : Vector3.Slerp(perchFwd, facing, 1f - Mathf.Exp(-Time.deltaTime * 8f)).normalized;
            // Cross(up, forward) gives the rider's right, so subtracting side moves the cat toward
            // the left shoulder.
            Vector3 side = Vector3.Cross(Vector3.up, perchFwd);
            // ride on the scout's torso, or near its center when there's no ragdoll
            Vector3 shoulders;
            Bodypart spine;
            // Uses the ragdoll torso part when it exists; the offsets are small because the torso
            // already sits near the shoulders.
            if (c.refs != null && c.refs.ragdoll != null && c.refs.ragdoll.partDict != null
                && c.refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out spine) && spine != null)
                shoulders = spine.transform.position + Vector3.up * 0.1f - side * 0.04f;
            else
                shoulders = c.Center + Vector3.up * 0.32f - side * 0.24f;
            Vector3 pos = shoulders - perchFwd * 0.04f * Size;
            // turned 22° off the rider's facing
            Quaternion rot = Quaternion.LookRotation(Quaternion.AngleAxis(-22f, Vector3.up) * perchFwd, Vector3.up);
            transform.SetPositionAndRotation(pos, rot);
            // Transform and rigidbody get the same pose so the kinematic body and the rendering
            // agree.
            rig.position = pos;
            rig.rotation = rot;
        }

        // --- mood --------------------------------------------------------

        void ThinkPerched(float dt, float drain, float regen)
        {
            // If the rider is gone, dead or passed out, the cat is set down on the ground (not
            // into arms).
            Character c = Rider;
            if (c == null || c.data.dead || c.data.fullyPassedOut || c.data.passedOut)
            {
                string why = c == null ? "their scout left" : (c.data.dead ? "their scout died" : "their scout passed out");
                Plugin.D($"Cat '{DisplayName}' hops off ({why})");
                HostUnperch(c, false);
                return;
            }
            // While the rider stands on ground, their center becomes the fallback spot that
            // HostUnperch uses last.
            if (c.data.isGrounded && !c.data.isClimbingAnything) { lastSafePos = c.Center; lastSafeTime = Time.time; }
            if (sleeping)
            {
                // The long duration keeps the mode until something else changes it.
                if (mode != CatMode.Sleep) SetMode(CatMode.Sleep, 9999f);
                energy = Mathf.Min(1f, energy + dt / regen);
                // A chance of dt/30 per frame means one wake about every 30 seconds once the cat
                // is rested, it isn't night, and it has slept 40 s. In the morning, waking is
                // likelier (dt/12) after 20 s.
                if (!IsNight && energy >= 1f && Time.time - sleptAt > 40f && UnityEngine.Random.value < dt / 30f) WakeUp(CatSound.Meow);
                else if (IsMorning && Time.time - sleptAt > 20f && UnityEngine.Random.value < dt / 12f) WakeUp(CatSound.Meow);
            }
            else
            {
                if (mode != CatMode.Loaf) SetMode(CatMode.Loaf, 9999f);
                // Drains at half the normal rate, scaled by NightDrain. For example, drain 100 and
                // dt 0.02 cost 0.0001 per frame when NightDrain is 1.
                energy = Mathf.Max(0f, energy - dt / (drain * 2f) * NightDrain);
                heldStill += dt;
                // The cat dozes after 60 s awake on the shoulders, or sooner if energy falls below
                // 0.1.
                if (heldStill > 60f || energy < 0.1f) FallAsleep();
            }
            MaybeVoice(dt, sleeping);
            MaybeLookAtSomeone(dt);
        }

        // --- perching ------------------------------------------------------

        /// <summary>Held in your selected slot: the cat climbs onto your
        /// shoulders.</summary>
        public void RequestPerch()
        {
            Character c = Character.localCharacter;
            // Works only while the local character holds this very cat.
            if (c == null || item.itemState != ItemState.Held || holderCharacter != c) return;
            // One cat per pair of shoulders.
            if (RidingOn(c) != null) { CatNet.Notice("You already have a cat on your shoulders."); return; }
            Optionable<byte> slot = c.refs.items.currentSelectedSlot;
            if (slot.IsNone) return;
            ItemSlot s = c.player.GetItemSlot(slot.Value);
            if (s == null || s.IsEmpty() || s.data == null) return;
            SaveState();
            if (petting) photonView.RPC("RPC_Pet", RpcTarget.All, false);
            // The perch actor goes into the slot data before DropItemRpc, which sends that data,
            // so the dropped item arrives already perched.
            CatData.SetPerch(s.data, PhotonNetwork.LocalPlayer.ActorNumber);
            // Drops the cat just behind the head, and the hands are emptied afterwards.
            Vector3 popPos = c.Head - c.data.lookDirection_Flat * 0.3f;
            c.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, slot.Value, popPos, Vector3.zero, transform.rotation, s.data, false);
            c.refs.items.EquipSlot(Optionable<byte>.None);
            Plugin.D($"'{DisplayName}' -> shoulders of {c.characterName}");
        }

        /// <summary>Perch key while riding: ask the host to put us down. If our
        /// hand is free and we're not climbing, the host hands the cat back into
        /// our arms; otherwise the cat lands on the ground at our feet.</summary>
        public void RequestUnperch()
        {
            Character c = Character.localCharacter;
            if (c == null || !Perched) return;
            // The requester suggests intoArms; HostUnperch checks the same conditions again on the
            // host.
            bool intoArms = c.player.tempFullSlot.IsEmpty() && !c.data.isClimbingAnything;
            photonView.RPC("RPC_Unperch", RpcTarget.MasterClient, intoArms);
        }

        [PunRPC]
        void RPC_Unperch(bool intoArms, PhotonMessageInfo info)
        {
            // Only the master client takes a cat down, and only at the request of the rider or the
            // owner.
            if (!PhotonNetwork.IsMasterClient || !Perched || info.Sender == null) return;
            if (info.Sender.ActorNumber != perchActor && info.Sender.ActorNumber != ownerActor) return;
            HostUnperch(Rider, intoArms);
        }

        void HostUnperch(Character rider, bool intoArms)
        {
            // The perch is cleared in the data, saved and broadcast before the cat is placed, so
            // every client unpins it.
            CatData.SetPerch(item.data, -1);
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
            // Conditions are checked again because the rider may have changed since asking. If
            // they hold, the cat goes back into the rider's hands.
            if (intoArms && rider != null && rider.player != null && rider.player.tempFullSlot.IsEmpty() && !rider.data.isClimbingAnything && !rider.data.dead)
            {
                item.RequestPickup(rider.photonView);
                return;
            }
            // A dead rider's last living position is used as the origin; with no rider, the cat's
            // own spot is used.
            Vector3 look = rider != null ? rider.data.lookDirection_Flat : transform.forward;
            Vector3 origin = rider == null ? transform.position : (rider.data.dead ? rider.LastLivingPosition : rider.Center);
            Vector3 side = Vector3.Cross(Vector3.up, look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward);
            // Tries right, left, behind and in front of the rider, then the origin itself. The
            // first walkable ground wins.
            Vector3[] tries = { side * 0.9f, -side * 0.9f, -look * 1.0f, look * 1.0f, Vector3.zero };
            foreach (Vector3 off in tries)
            {
                if (GroundAt(origin + off, out Vector3 g)) { TeleportTo(g, look); return; }
            }
            // If nothing was found, the last safe spot is used without a ground check.
            TeleportTo(lastSafePos, look);
        }

        /// <summary>Catches a cat that fell out of the world or stayed in the
        /// air too long and puts it back on the ground — beside whoever it was
        /// last loose with, or at its last safe spot. Also fetches a cat left
        /// far behind its scout.</summary>
        bool SafetyNet(float dt)
        {
            // Returns true when it handled the cat this tick (a rescue or a frozen retry), and
            // false otherwise.
            if (Perched || soul || rig == null) return false;
            Vector3 pos = transform.position;
            // A sleeping rigidbody in mid-air would hang there, so it is woken to keep falling.
            if (!grounded && !climbing && !rig.isKinematic && rig.IsSleeping()) rig.WakeUp();
            Character owner = OwnerCharacter();
            // The target is the living owner, or the owner's carrier when the owner is fully
            // passed out and carried. A dead owner gives none, and a cat without an owner uses the
            // nearest living player. Strays never get a target.
            Character loose = owner == null ? NearestAlivePlayer() : (owner.data.dead ? null :
                (owner.data.fullyPassedOut && owner.data.carrier != null ? owner.data.carrier : owner));
            if (IsStray) loose = null;
            // A frozen cat retries every call. Strays go back to the last safe spot; other cats go
            // to their target or the nearest player.
            if (frozenForRescue)
            {
                // keep trying until the world cooperates
                _ = IsStray
                    ? (GroundAt(lastSafePos, out var gp) && TeleportAndTrue(gp))
                    : TryRescueTo(loose ?? NearestAlivePlayer(), "is safe with you again!");
                return true;
            }
            // A fall means airborne for over 6 s, 60 units below the last safe spot, or below
            // −1000, unless the cat is being pulled (pulledUntil).
            if (!climbing && !grounded && Time.time > pulledUntil &&
                (airTime > 6f || pos.y < lastSafePos.y - 60f || pos.y < -1000f))
            {
                Plugin.Log.LogInfo($"Cat '{DisplayName}' fell out of the world at {pos} - rescuing.");
                // Tries a player first, then the last safe spot. If neither works, the cat freezes
                // in place as kinematic and retries on later calls.
                if (!IsStray && TryRescueTo(loose ?? NearestAlivePlayer(), "landed on their feet next to you!")) return true;
                if (GroundAt(lastSafePos, out Vector3 g)) { TeleportTo(g, transform.forward); return true; }
                frozenForRescue = true;
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
                rig.isKinematic = true;
                return true;
            }
            // a loose cat left far behind its scout for long enough gets
            // teleported over; staying cats are exempt
            if (Plugin.CatchUp.Value && loose != null && item.itemState == ItemState.Ground)
            {
                float toScout = Vector3.Distance(loose.Center, pos);
                // The timer adds up only while the cat is beyond LeftBehindDistance and not told
                // to stay; any other tick resets it.
                leftBehindFor = toScout > LeftBehindDistance && !Staying
                    ? leftBehindFor + dt : 0f;
                // For 25 s after a revival the cat catches up after 2 s; otherwise it waits 12 s.
                if (leftBehindFor > (Time.time < reunitedUntil ? 2f : 12f))
                {
                    bool wasSleeping = sleeping;
                    // TeleportTo sets the sit mode only for a cat that is awake, so sleep is
                    // cleared first and restored if the rescue fails.
                    sleeping = false;                       // wake at the scout
                    if (TryRescueTo(loose, wasSleeping ? "woke up and ran after you!" : "ran to catch up with you!"))
                    {
                        leftBehindFor = 0f;
                        // State is saved and sent only when the sleep state actually changed.
                        if (wasSleeping) { SaveState(); SendState(); }
                        return true;
                    }
                    sleeping = wasSleeping;
                }
            }
            else
            {
                leftBehindFor = 0f;
            }
            return false;
        }

        /// <summary>Puts the cat on solid ground beside the target.
        /// Returns false when they're down, climbing or airborne, or no spot
        /// is free.</summary>
        bool TryRescueTo(Character c, string message)
        {
            // Rescues only to a target standing on the ground, alive, conscious and not climbing.
            if (c == null || c.data.dead || c.data.fullyPassedOut || !c.data.isGrounded || c.data.isClimbingAnything) return false;
            Vector3 facing = c.data.lookDirection_Flat.sqrMagnitude > 0.01f ? c.data.lookDirection_Flat.normalized : Vector3.forward;
            facing = Spread(facing);                                                               // spread crowds of cats
            // Finds the target's floor with a ray from 0.2 above their center, reaching 3 units
            // down.
            if (!SolidRay(c.Center + Vector3.up * 0.2f, Vector3.down, 3f, out RaycastHit info))
                return false;                                                                      // not safe right now — retry later
            float floorY = info.point.y;
            Vector3 spot = default;
            bool picked = false;
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            // Candidate spots: behind 1.3, right 1.2, left 1.2, in front 1.2, then behind 0.6.
            // Each needs a slope with normal.y of at least 0.55 (about 57° or less), a height
            // within 0.7 of the floor, and a clear line from the target at 0.4 above the floor.
            Vector3[] tries = { -facing * 1.3f, side * 1.2f, -side * 1.2f, facing * 1.2f, -facing * 0.6f };
            foreach (Vector3 off in tries)
            {
                Vector3 around = new Vector3(c.Center.x + off.x, floorY + 1f, c.Center.z + off.z);
                if (!SolidRay(around, Vector3.down, 2.2f, out RaycastHit fh) || fh.normal.y < 0.55f) continue;  // too steep
                if (Mathf.Abs(fh.point.y - floorY) > 0.7f) continue;                                // no big step up or down
                Vector3 from = new Vector3(c.Center.x, floorY + 0.4f, c.Center.z);
                Vector3 to = fh.point + Vector3.up * 0.4f;
                if (SolidRay(from, (to - from).normalized, (to - from).magnitude, out _)) continue; // a wall between us
                spot = fh.point + Vector3.up * 0.05f; picked = true; break;
            }
            if (!picked)
            {
                // If every candidate failed, the spot is 0.4 behind the target's floor point. It
                // is refused if any character overlaps a 0.13 sphere there.
                spot = info.point + Vector3.up * 0.05f - facing * 0.4f;
                if (Physics.CheckSphere(spot + Vector3.up * 0.15f, 0.13f,
                        LayerMask.GetMask("Character"), QueryTriggerInteraction.Ignore))
                    return false;
            }
            TeleportTo(spot, facing);
            // Every client is told that the cat caught up, and the owner gets the message when
            // there is one.
            photonView.RPC("RPC_CaughtUp", RpcTarget.All);
            if (ownerActor >= 0 && message != null) CatNet.SendNoticeTo(ownerActor, $"{DisplayName} {message}");
            Plugin.D($"Cat '{DisplayName}' rescued to {c.characterName}");
            return true;
        }

        /// <summary>Walkable ground point below a spot; false when there is
        /// none or it is too steep.</summary>
        bool GroundAt(Vector3 around, out Vector3 point)
        {
            point = default;
            // Casts from 1.2 above the point for 4 units, so it finds ground from 1.2 above to 2.8
            // below. Slopes with normal.y under 0.55 are refused, and the result is lifted 0.05.
            if (!SolidRay(around + Vector3.up * 1.2f, Vector3.down, 4f, out RaycastHit info) || info.normal.y < 0.55f) return false;
            point = info.point + Vector3.up * 0.05f;
            return true;
        }

        /// <summary>
        /// Lets a teleport sit inside the boolean expression in SafetyNet's frozen branch.
        /// </summary>
        bool TeleportAndTrue(Vector3 g) { TeleportTo(g, transform.forward); return true; }

        /// <summary>NonAlloc ray against solid geometry: skips our own
        /// rigidbody, items and characters, and returns the closest hit.</summary>
        bool SolidRay(Vector3 origin, Vector3 dir, float dist, out RaycastHit hit)
        {
            // s_hits is a shared static buffer, so hits beyond its size are dropped.
            // RaycastNonAlloc returns hits in no set order, so the closest is found by hand.
            int n = Physics.RaycastNonAlloc(origin, dir, s_hits, dist, s_solidMask, QueryTriggerInteraction.Ignore);
            hit = default;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                Rigidbody rb = s_hits[i].rigidbody;
                if (rb == rig) continue;
                if (rb != null && rb.GetComponent<Item>() != null) continue;       // items
                if (rb != null && rb.GetComponentInParent<Character>() != null) continue;  // anyone standing in the way, scout included
                if (s_hits[i].distance < best) { best = s_hits[i].distance; hit = s_hits[i]; found = true; }
            }
            return found;
        }

        void TeleportTo(Vector3 pos, Vector3 fwd)
        {
            StopClimbing();
            ClearCommand();
            // Teleporting ends a frozen rescue and gives control back to physics.
            if (frozenForRescue) { frozenForRescue = false; rig.isKinematic = false; }
            rig.linearVelocity = Vector3.zero;
            rig.angularVelocity = Vector3.zero;
            rig.position = pos;
            // Both the rigidbody and the transform are set, so the move happens at once.
            transform.position = pos;              // without this the cat eases back over seconds
            fwd.y = 0f;
            rig.rotation = Quaternion.LookRotation(fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward, Vector3.up);
            airTime = 0f;
            grounded = true;
            lastSafePos = pos;
            lastSafeTime = Time.time;
            // followBest is reset to its maximum, so the next distance measured counts as an
            // improvement.
            followBest = float.MaxValue;
            followBestTime = Time.time;
            // Forces network sync for 10 frames so other clients see the jump instead of smoothing
            // toward it.
            item.ForceSyncForFrames(10);
            // The cat sits for 1.5–3 s after landing unless it is passed out or asleep.
            if (!passedOut && !sleeping) SetMode(CatMode.Sit, UnityEngine.Random.Range(1.5f, 3f));
        }

        Character NearestAlivePlayer()
        {
            Character best = null;
            float bestD = float.MaxValue;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data.dead || c.isBot) continue;
                // Squared distance is enough for the comparison. Dead players and bots are
                // skipped, and the result is null when nobody qualifies.
                float d = (c.Center - transform.position).sqrMagnitude;
                if (d < bestD) { best = c; bestD = d; }
            }
            return best;
        }

        // --- soul (a dead scout's cat becomes a ghost) --

        /// <summary>The owner died: the cat becomes a ghost where it stands.</summary>
        void BecomeSoul()
        {
            // Does nothing if the cat is already a ghost or has no data. The sleep, petting, nap
            // and rescue states are cleared first.
            if (soul || item.data == null) return;
            Plugin.D($"Cat '{DisplayName}' becomes a ghost (owner died)");
            StopClimbing();
            fireNap = false;
            sleeping = false;
            petting = false;
            frozenForRescue = false;
            // The ghost flag and the spot where it died are written to the item data, saved and
            // sent to all clients.
            CatData.SetSoul(item.data, true, transform.position);
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
            SetMode(CatMode.Soul, 9999f);
            Voice(CatSound.LeftBehind);
        }

        /// <summary>The owner came back: the ghost is gone and the cat is
        /// revived fresh next to its owner, or where it died.</summary>
        void ReviveFromSoul(Character owner)
        {
            // Does nothing unless the cat is a ghost. The ghost flag is cleared, vitals are fresh
            // and energy is full.
            if (!soul || item.data == null) return;
            Plugin.D($"Cat '{DisplayName}' comes back to life");
            CatData.SetSoul(item.data, false);
            vitals.ReviveFresh();
            energy = 1f;
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);   // everyone sees the coat
            bool placed = false;
            if (owner != null)
            {
                Vector3 facing = Spread(owner.data.lookDirection_Flat.sqrMagnitude > 0.01f ? owner.data.lookDirection_Flat.normalized : Vector3.forward);
                Vector3 side = Vector3.Cross(Vector3.up, facing);
                // Tries behind, right, then in front of the owner. The spot may be moved by
                // Spread, as in TryRescueTo.
                foreach (Vector3 off in new[] { -facing * 1.2f, side * 1.1f, facing * 1.2f })
                {
                    if (GroundAt(owner.Center + off, out Vector3 g)) { TeleportTo(g, facing); placed = true; break; }
                }
            }
            // If no spot was found here either, the cat stays where it is.
            if (!placed && GroundAt(deathPos, out Vector3 gg)) TeleportTo(gg, transform.forward);   // no scout yet: back where it died
            // During these 25 s, SafetyNet fetches a left-behind cat after 2 s instead of 12.
            reunitedUntil = Time.time + 25f;            // short catch-up grace after the reunion
            SetMode(CatMode.Wake, 2.6f);
            Voice(CatSound.Trill);
            photonView.RPC("RPC_CaughtUp", RpcTarget.All);
            if (ownerActor >= 0) CatNet.SendNoticeTo(ownerActor, $"{DisplayName} came back to life with you!");
        }

        /// <summary>Shared by old and new hosts: ghost look, glow, and bones.</summary>
        void ApplySoul(bool on, Vector3 died)
        {
            // With no state change, only the ghost materials are applied again while the cat is a
            // ghost.
            if (on == soul)
            {
                // keep the ghost look applied
                if (on) GhostMaterials(true);
                return;
            }
            soul = on;
            if (on)
            {
                // A death spot within 0.1 of the world origin is treated as missing, and the
                // current position is used instead.
                deathPos = died.sqrMagnitude > 0.01f ? died : transform.position;
                soulStart = Time.time;
                soulFrom = deathPos + Vector3.up * 0.35f;
                soulHasSeat = false;
                // The skeleton and the materials are tried separately so one failure doesn't block
                // the other or the glow.
                try { BuildSkeleton(); } catch (Exception e) { Plugin.Log.LogWarning($"Cat skeleton failed: {e.Message}"); }
                try { GhostMaterials(true); } catch (Exception e) { Plugin.Log.LogWarning($"Ghost look failed: {e.Message}"); }
                Plugin.Log.LogInfo($"'{DisplayName}' is a ghost now (bones at {deathPos}).");
                // only the owner sees the note
                if (CatWarrior.On(CatWarrior.StarClan) && PhotonNetwork.LocalPlayer != null &&
                    ownerActor == PhotonNetwork.LocalPlayer.ActorNumber)
                    CatNet.Notice($"{DisplayName} walks with StarClan now... it'll wait for you at the statue.");
                // The glow light is created once and kept until the ghost state ends.
                if (soulLight == null)
                {
                    GameObject lo = new GameObject("SoulGlow");
                    lo.transform.SetParent(transform, false);
                    lo.transform.localPosition = Vector3.up * 0.2f;
                    soulLight = lo.AddComponent<Light>();
                    soulLight.type = LightType.Point;
                    soulLight.range = 3f;
                    soulLight.intensity = 0.8f;
                    soulLight.color = new Color(0.7f, 0.9f, 1f);
                }
            }
            else
            {
                if (skeleton != null) Destroy(skeleton);
                skeleton = null;
                GhostMaterials(false);
                // rebuild the cat's look right away
                if (appliedCos != null)
                {
                    // Cosmetics are applied again straight away; without saved markings, four
                    // zeros are used.
                    try { CatCosmetics.Apply(this, appliedCos, appliedMarks ?? new int[4]); highlightDirtyFrame = Time.frameCount; }
                    catch (Exception e) { Plugin.Log.LogWarning($"Cat look rebuild failed: {e.Message}"); }
                }
                if (soulLight != null) Destroy(soulLight.gameObject);
                GetComponent<CatFx>()?.Burst();
            }
            // Ghost state is part of the pin rule, so pinning is checked again after every change.
            UpdatePinned();
        }
    }
}
