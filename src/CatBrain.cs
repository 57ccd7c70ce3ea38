/*
 * Implements the job, command, social and hazard behaviour of a cat item, and declares the state
 * fields that the rest of the class reads. Job and command changes start on any client as RPCs
 * sent to the view's controller. The handler checks that the sender is the cat's owner actor,
 * applies the change, then saves or syncs it. AbilityTick does the per-job work. The scout job
 * only records a luggage target, which ThinkScout then walks to. Socialising picks a nearby
 * locally controlled cat and stores it in socialWith with Follow mode. SocialTarget steers toward
 * that cat until the meeting distance, then StartSocial sets both cats' modes through JoinSocial.
 * ThinkHazards resets envSpeedMul each call and multiplies lava, water and wind effects into it.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCats
{
    /// <summary>
    /// A backpack "item" that is really a little creature.
    ///   * Owner runs the brain (follow / wander / mode picking) and syncs state.
    ///   * Everyone else plays back the synced state.
    /// </summary>
    internal partial class CatBrain : ItemComponent
    {
        public const int StarSuffix = 16;
        /// <summary>
        /// The role index is clamped to 0..4 before the table lookup, so -1 reads entry 0 and 7
        /// reads entry 4. The clan table is used whenever CatWarrior reports ClanSpeak as on.
        /// </summary>
        public static string RoleName(int r) =>
            CatWarrior.On(CatWarrior.ClanSpeak)
                ? RoleClanNames[Mathf.Clamp(r, 0, 4)]
                : RoleNames[Mathf.Clamp(r, 0, 4)];
        /// <summary>
        /// AbilityTick treats 0 as no job and handles 1 to 4 in its switch.
        /// </summary>
        public int role;

        // --- owner asks for a different job ---
        public void RequestRole(int r)
        {
            // The RPC must reach the client that controls this view, because RPC_SetRole ignores
            // it anywhere IsMine is false. With no controller it falls back to the master client.
            Photon.Realtime.Player to = photonView.Controller ?? PhotonNetwork.MasterClient;
            if (!PhotonNetwork.InRoom || to == null) return;
            // Only a remote target's feature level is checked; below 180 the local player gets a
            // notice and nothing is sent.
            if (!to.IsLocal && CatNet.FeatureOf(to) < 180)
            {
                CatNet.Notice(to.NickName + " needs PeakCats 1.8.0 or newer for cat jobs.");
                return;
            }
            photonView.RPC("RPC_SetRole", to, (byte)r);
        }

        [PunRPC]
        private void RPC_SetRole(byte r, PhotonMessageInfo info)
        {
            // Only the controlling client applies the change. Soul cats, cats without item data,
            // and values above 4 are ignored.
            if (!photonView.IsMine || item.data == null || info.Sender == null || soul || r > 4) return;
            // Jobs can only be changed by the cat's owner actor; requests from anyone else are
            // dropped silently.
            if (info.Sender.ActorNumber != ownerActor) return;
            // The role is written into the item instance data, saved, and then the whole data
            // block is broadcast to every client so they all see the new job.
            CatData.SetRole(item.data, r);
            SaveState();
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
        }

        // --- job work ---
        private float nextMedic, nextScout, nextCozy, scoutUntil;
        private Vector3 scoutTarget;
        private bool scoutAnnounced;
        /// <summary>
        /// Built lazily on first use and shared by every cat as a static list.
        /// </summary>
        private static List<Item> s_safeFood;
        private void AbilityTick()
        {
            // No job, soul, passed out or stray cats do no job work, and neither do cats whose
            // owner is missing or dead.
            if (role == 0 || soul || passedOut || IsStray) return;
            Character owner = OwnerCharacter();
            if (owner == null || owner.data.dead) return;
            // Every job's range check uses this distance from the owner's centre.
            float dist = Vector3.Distance(owner.Center, transform.position);
            float now = Time.time;

            switch (role)
            {
                case 1: // hunter
                    // A negative nextHunt means no hunt is scheduled yet, so the first hunt comes
                    // 60 to 100 seconds after the first tick.
                    if (nextHunt < 0) nextHunt = now + UnityEngine.Random.Range(60f, 100f);
                    if (now < nextHunt || sleeping || dist > 14f) return;
                    if (item.itemState != ItemState.Ground || !grounded || climbing || Perched) return;
                    // The next hunt is scheduled before food is picked, so an empty food list
                    // still waits 120 to 180 seconds before trying again.
                    nextHunt = now + UnityEngine.Random.Range(120f, 180f);
                    Item food = RandomSafeFood();
                    if (food == null) return;
                    // The catch appears 0.35 in front of the cat and 0.35 above it.
                    Vector3 hopAt = transform.position + transform.forward * 0.35f + Vector3.up * 0.35f;
                    GameObject got = PhotonNetwork.InstantiateItemRoom(food.gameObject.name, hopAt, Quaternion.identity);
                    PhotonView gotView = got != null ? got.GetComponent<PhotonView>() : null;
                    if (gotView != null)
                        gotView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, false, hopAt, Quaternion.identity);
                    Voice(CatSound.Chirp);
                    CatNet.SendNoticeTo(ownerActor, DisplayName + " caught you a " + food.GetItemName() + "!");
                    break;
                case 2: // medic
                    // Medic work runs at most every 6 seconds within 4 metres. ApplyAbilityToMe
                    // maps kind 1 to injury and kind 2 to poison, so it removes 0.025 injury and
                    // 0.02 poison.
                    if (now < nextMedic || sleeping || dist > 4f) return;
                    nextMedic = now + 6f;
                    CatNet.SendAbility(ownerActor, 1, 0.025f);
                    CatNet.SendAbility(ownerActor, 2, 0.02f);
                    GetComponent<CatFx>()?.Emit(CatFx.Kind.Heart, transform.position + Vector3.up * 0.35f * Size, 0.05f, 1.2f, Vector3.up * 0.2f);
                    break;
                case 3: // scout
                    // Scouting is tried at most every 45 seconds, and only while the cat is free
                    // on the ground within 20 metres of the owner.
                    if (now > nextScout && !sleeping && !Staying && !Perched && item.itemState == ItemState.Ground && dist < 20f)
                    {
                        nextScout = now + 45f;
                        Luggage chest = null;
                        // The search starts at 35 metres from the owner, so only nearer luggage
                        // can win.
                        float bestDist = 35f;
                        foreach (Luggage l in Luggage.ALL_LUGGAGE)
                        {
                            // Cursed luggage, respawn chests, opened luggage, inactive luggage and
                            // luggage already in the shared scouted set are skipped.
                            if (l == null || !l.gameObject.activeInHierarchy || s_scoutedLuggage.Contains(l.GetInstanceID()) || l is LuggageCursed || l is RespawnChest || l.IsOpen) continue;
                            float d = Vector3.Distance(l.transform.position, owner.Center);
                            // Luggage more than 12 metres above or below the owner is ignored,
                            // whatever its distance.
                            if (d < bestDist && Mathf.Abs(l.transform.position.y - owner.Center.y) < 12f) { bestDist = d; chest = l; }
                        }
                        // Luggage within 5 metres of the owner is neither targeted nor marked
                        // scouted, so a later scan can pick it again.
                        if (chest != null && bestDist > 5f)
                        {
                            s_scoutedLuggage.Add(chest.GetInstanceID());
                            scoutTarget = chest.transform.position;
                            // The cat gets 14 seconds to reach the luggage before ThinkScout stops
                            // steering it.
                            scoutUntil = now + 14f;
                            scoutAnnounced = false;
                        }
                    }
                    break;
                case 4: // cozy
                    // Cozy work has no sleeping check, so a napping cat within 3.5 metres still
                    // sends kind 3, which removes 0.035 cold every 5 seconds.
                    if (now < nextCozy || dist > 3.5f) return;
                    nextCozy = now + 5f;
                    CatNet.SendAbility(ownerActor, 3, 0.035f);
                    break;
            }
        }

        /// <summary>
        /// Returns true while it is steering the cat toward or sitting at the scout target. Returns
        /// false when there is no job, the time window is over, or the cat is asleep, staying or
        /// off the ground.
        /// </summary>
        private bool ThinkScout(float dt)
        {
            if (role != 3 || Time.time > scoutUntil || sleeping || Staying || item.itemState != ItemState.Ground) return false;
            Vector3 to = scoutTarget - transform.position; to.y = 0f;
            // Only horizontal distance counts. Beyond 1.1 metres the cat runs to the spot through
            // the toy-chase movement.
            if (to.magnitude > 1.1f) { ChaseToy(scoutTarget, 1f, false); return true; }
            moveSpeed = 0f;
            if (mode != CatMode.Sit) SetMode(CatMode.Sit, 3f);
            if (!scoutAnnounced)
            {
                scoutAnnounced = true;
                Voice(CatSound.Meow);
                CatNet.SendNoticeTo(ownerActor, DisplayName + " found some luggage!");
                // On arrival the window is cut to 4 seconds from now, so after one meow and notice
                // the cat sits for 4 seconds and then goes back to normal behaviour.
                scoutUntil = Time.time + 4f;
            }
            return true;
        }

        private static Item RandomSafeFood()
        {
            if (s_safeFood == null)
            {
                // The list is cached before the database lookup, so a missing database leaves an
                // empty list and later calls return null without retrying.
                s_safeFood = new List<Item>();
                ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
                if (db == null) return null;
                foreach (Item it in db.itemLookup.Values)
                {
                    if (it == null || it is CatItem || it is CatToyItem || !CatFood.IsEdible(it)) continue;
                    FoodEffects fx = CatFood.For(it);
                    // Food qualifies only if its instant effect at index 1 is -0.05 or lower. For
                    // example, -0.1 passes and -0.02 is skipped.
                    if (fx.instant[1] > -0.05f) continue;
                    bool harmful = false;
                    // Any other instant index above zero rejects the food.
                    for (int i = 0; i < fx.instant.Length; i++) if (i != 1 && fx.instant[i] > 0f) { harmful = true; break; }
                    // Foods with timed effects, chaos, clear-all or cure-all are also rejected.
                    if (harmful || fx.timed.Count > 0 || fx.chaos || fx.clearAll || fx.cureAll) continue;
                    if (!PlainFood(it)) continue;
                    s_safeFood.Add(it);
                }
                Plugin.Log.LogInfo("Hunter cats can catch " + s_safeFood.Count + " kinds of food.");
            }
            // The integer Random.Range excludes its upper bound, so every index from 0 to Count-1
            // can be picked.
            return s_safeFood.Count > 0 ? s_safeFood[UnityEngine.Random.Range(0, s_safeFood.Count)] : null;
        }

        private static bool PlainFood(Item it)
        {
            // Each firing action must be one of the listed plain eating actions, or a status
            // change that doesn't increase anything. Any other firing action rejects the item.
            foreach (ItemAction f in it.GetComponents<ItemAction>())
            {
                if (f == null || !CatFood.Fires(f)) continue;
                if (f is Action_Consume || f is Action_ConsumeAndSpawn || f is Action_ReduceUses
                    || f is Action_RestoreHunger || f is Action_GiveExtraStamina
                    || f is Action_PlayAnimation || f is Action_PlayItemAnimation
                    || f is Action_IncrementSteamStat || f is Action_TryHotDogAchievement) continue;
                if (f is Action_ModifyStatus ms && ms.changeAmount <= 0f) continue;
                return false;
            }
            return true;
        }

        public static void ApplyAbilityToMe(int kind, float amount)
        {
            Character me = Character.localCharacter;
            // Runs on the receiving client. Amounts of zero or less, or above 0.2, are ignored,
            // which caps what one request can remove. Unknown kinds fall through the switch and do
            // nothing.
            if (me == null || me.data.dead || amount <= 0f || amount > 0.2f) return;
            CharacterAfflictions af = me.refs.afflictions;
            switch (kind)
            {
                case 1: af.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, amount); break;
                case 2: af.SubtractStatus(CharacterAfflictions.STATUSTYPE.Poison, amount); break;
                case 3: af.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, amount); break;
            }
        }

        // --- volcano: lava is hot and rises ---
        private float lastLavaHit, hazardScan, lavaFleeCooldown;
        public bool inWater, windGrip;
        private Vector3 windCounter;

        /// <summary>
        /// Returns true only when the cat touched lava this call. Speed factors stack: rising lava
        /// 1.35 times water 0.7 gives 0.945, and water 0.7 times wind 0.65 gives 0.455.
        /// </summary>
        private bool ThinkHazards(float dt)
        {
            Vector3 feet = transform.position + Vector3.up * 0.15f;
            envSpeedMul = 1f;
            nearLava = false;
            foreach (Lava lava in CatHazards.Lavas)
            {
                if (lava == null || !lava.isActiveAndEnabled || lava.OutsideBounds(feet)) continue;
                // Height of the feet above the lava object's transform.
                float rise = feet.y - lava.transform.position.y;
                // Within 0.35 counts as touching, and the scan stops right there.
                if (rise < 0.35f) { LavaBurn(); return true; }
                if (rise < 5f)
                {
                    nearLava = true;
                    if (sleeping) WakeUp(CatSound.Surprised);
                    fireNap = false;
                    // Flee only within 1.5 metres, at most every 6 seconds, and only when grounded
                    // and not already in a moving, climbing or vigil mode.
                    if (rise < 1.5f && Time.time > lavaFleeCooldown && !passedOut
                        && mode != CatMode.Trot && mode != CatMode.Air && mode != CatMode.Follow
                        && mode != CatMode.Climb && mode != CatMode.Vigil && grounded)
                    {
                        Vector3 away = transform.position - lava.bounds.center; away.y = 0f;
                        // Directly over the bounds centre the horizontal vector is near zero, so
                        // it retries from the lava transform, then falls back to backing away.
                        if (away.sqrMagnitude < 0.01f) away = transform.position - lava.transform.position;
                        away.y = 0f;
                        moveDir = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
                        SetMode(CatMode.Trot, 2f);
                        lavaFleeCooldown = Time.time + 6f;
                    }
                }
            }
            // Lava rising within 25 metres below also wakes the cat and speeds it up, even with no
            // lava volume around its feet.
            if (CatHazards.LavaRisingBelow(transform.position, 25f))
            { nearLava = true; envSpeedMul = 1.35f; if (sleeping) WakeUp(CatSound.Surprised); fireNap = false; }

            bool wet = CatHazards.InWater(feet);
            // Reacts only on the frame the water state changes, not every frame while wet.
            if (wet != inWater)
            {
                inWater = wet;
                if (wet)
                { Voice(CatSound.Surprised); if (sleeping) WakeUp(); fireNap = false; }
                else if (grounded && !passedOut)
                { SetMode(CatMode.Groom, 3.5f); vitals.Add(CharacterAfflictions.STATUSTYPE.Cold, 0.04f); Voice(CatSound.Meow); }
            }
            if (inWater)
            {
                envSpeedMul *= 0.7f;
                if (!passedOut && mode != CatMode.Trot && mode != CatMode.Follow && mode != CatMode.Vigil
                    && mode != CatMode.Climb && grounded)
                {
                    // The cat wades toward its last safe position, but only if that is more than
                    // 0.5 metres away (0.25 squared).
                    Vector3 away = lastSafePos - transform.position; away.y = 0f;
                    if (away.sqrMagnitude > 0.25f) { moveDir = away.normalized; SetMode(CatMode.Trot, 2f); }
                }
            }

            Vector3 wind;
            windGrip = CatHazards.Wind(feet, out wind);
            // The counter force is worked out even when there is no grip, and is zero when Wind
            // reports zero.
            windCounter = -wind * 0.9f;
            if (windGrip) envSpeedMul *= 0.65f;
            return false;
        }

        private void LavaBurn()
        {
            // Burns happen at most once per second.
            if (Time.time - lastLavaHit < 1f) return;
            lastLavaHit = Time.time;
            vitals.Add(CharacterAfflictions.STATUSTYPE.Hot, 0.25f);
            vitals.Add(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
            Voice(CatSound.Surprised);
            StopClimbing();
            if (sleeping) { sleeping = false; SaveState(); }
            Character me = OwnerCharacter();
            // The cat jumps toward its living owner, or else toward its last safe position.
            Vector3 away = (me != null && !me.data.dead ? me.Center : lastSafePos) - transform.position;
            away.y = 0f;
            // Horizontal speed equals the distance, capped at 6, plus 11 upward. An owner 10
            // metres away gives 6 sideways; 3 metres away gives 3.
            rig.linearVelocity = (away.sqrMagnitude > 0.01f ? away.normalized * Mathf.Min(6f, away.magnitude) : Vector3.zero) + Vector3.up * 11f;
            // Forces network sync for 10 frames so other clients see the leap.
            item.ForceSyncForFrames(10);
            SetMode(CatMode.Air, 3f);
            Plugin.D("Cat '" + DisplayName + "' touched lava - leaps out");
        }

        // non-owner: wind ears back
        private void UpdateWindPose()
        {
            // Only non-owners run this, at most every 0.5 seconds, to set the wind pose on their
            // copy.
            if (photonView.IsMine || Time.time < hazardScan) return;
            hazardScan = Time.time + 0.5f;
            windGrip = item.itemState == ItemState.Ground && CatHazards.Wind(transform.position + Vector3.up * 0.15f, out _);
        }

        public byte seed;

        // --- state (owner writes, synced to all) ---
        public CatMode mode = CatMode.Idle;
        public bool sleeping, petting, climbing;
        public int carriedWeight;
        public int collar;

        // --- commands from the owner ---
        public CatCommand command = CatCommand.None;
        private Vector3 stayAt;
        private bool goingTo;
        /// <summary>
        /// GoTo counts as staying, so the cat keeps its anchor behaviour after it arrives.
        /// </summary>
        public bool Staying => command == CatCommand.Stay || command == CatCommand.Sit || command == CatCommand.GoTo;
        public void RequestCommand(CatCommand c, Vector3 point)
        {
            Photon.Realtime.Player to = photonView.Controller ?? PhotonNetwork.MasterClient;
            if (!PhotonNetwork.InRoom || to == null) return;
            // Commands need feature level 160 on a remote controller, which is lower than the 180
            // that jobs need.
            if (!to.IsLocal && CatNet.FeatureOf(to) < 160)
            { CatNet.Notice(to.NickName + " needs PeakCats 1.6.0 or newer for cat commands."); return; }
            photonView.RPC("RPC_Command", to, (byte)c, point);
        }

        [PunRPC]
        private void RPC_Command(byte c, Vector3 point, PhotonMessageInfo info)
        {
            if (!photonView.IsMine || info.Sender == null || info.Sender.ActorNumber != ownerActor || soul) return;
            // Values above 6 are dropped before the cast to CatCommand.
            if (c > 6) return;
            CatCommand cmd = (CatCommand)c;
            // Commands are ignored while the cat is carried or perched.
            if (item.itemState != ItemState.Ground || Perched) return;
            // only come / follow can interrupt a climb; everything else keeps the cat climbing
            if (climbing && cmd != CatCommand.Come && cmd != CatCommand.Follow) return;
            Character owner = OwnerCharacter();
            goingTo = false;
            socialWith = null;
            switch (cmd)
            {
                case CatCommand.Come:
                case CatCommand.Follow:
                    command = CatCommand.None;
                    if (sleeping) WakeUp(CatSound.Meow);
                    if (owner != null && !owner.data.dead)
                    {
                        // Come from more than 25 metres first tries a rescue. If TryRescueTo
                        // fails, the cat falls through to normal following.
                        if (cmd == CatCommand.Come
                            && Vector3.Distance(owner.Center, transform.position) > 25f
                            && TryRescueTo(owner, null))
                        { Voice(CatSound.Chirp); break; }
                        StartFollowingOwner(owner);
                        Voice(CatSound.Chirp);
                    }
                    break;
                case CatCommand.Stay:
                case CatCommand.Sit:
                    command = cmd;
                    // Stay and Sit anchor the cat where it stands now.
                    stayAt = transform.position;
                    StopClimbing();
                    // Sit holds for 9999 seconds; Stay loafs for 4 to 8 seconds instead.
                    if (!sleeping) SetMode(cmd == CatCommand.Sit ? CatMode.Sit : CatMode.Loaf,
                                           cmd == CatCommand.Sit ? 9999f : UnityEngine.Random.Range(4f, 8f));
                    // Turns the cat to face the owner, horizontally only.
                    if (owner != null) { Vector3 fd = owner.Center - transform.position; fd.y = 0f; if (fd.sqrMagnitude > 0.01f) faceDir = fd.normalized; }
                    break;
                case CatCommand.Nap:
                    command = CatCommand.None;
                    if (!sleeping) FallAsleep();
                    break;
                case CatCommand.GoTo:
                    // A NaN point or one more than 80 metres away returns before SendState, so
                    // nothing is synced.
                    if (float.IsNaN(point.x) || Vector3.Distance(point, transform.position) > 80f) return;
                    if (sleeping) WakeUp(CatSound.Purr);
                    command = CatCommand.GoTo;
                    stayAt = point;
                    goingTo = true;
                    StopClimbing();
                    // GoTo reuses the fire walk-to fields. firePos lies one unit past the point
                    // along the approach, so a cat at the origin sent to (10,0,0) aims at
                    // (11,0,0).
                    fireSpot = point;
                    firePos = point + (point - transform.position).normalized;
                    fireNap = false;
                    SetMode(CatMode.ToFire, 40f);
                    Voice(CatSound.Chirp);
                    break;
            }
            // Every accepted command is synced, even one that changed nothing, such as Come with a
            // dead owner.
            SendState();
        }

        private void ClearCommand() { command = CatCommand.None; goingTo = false; }

        // go-to ended: right on the spot, or after giving up trying
        private void ArrivedAtGoTo()
        {
            // The anchor becomes where the cat actually stopped, not the requested point. The
            // command stays GoTo, so Staying remains true.
            goingTo = false;
            stayAt = transform.position;
            SetMode(CatMode.Sit, UnityEngine.Random.Range(4f, 8f));
        }

        // a cat that's been told to sit/stay/go just does chill cat stuff there
        private bool ChooseWhileStaying()
        {
            // Returns false when no command holds the cat, leaving the caller free to pick normal
            // behaviour.
            if (!Staying) return false;
            // The first choice after a go-to walk ends anchors the cat where it is.
            if (goingTo) { goingTo = false; stayAt = transform.position; }   // reached the spot
            if (command == CatCommand.Sit) { SetMode(CatMode.Sit, 9999f); return true; }
            // stay: drifted away from the spot - walk back
            Vector3 back = stayAt - transform.position; back.y = 0f;
            // More than 1.6 metres of horizontal drift sends the cat back, with up to 15 seconds
            // to get there.
            if (back.magnitude > 1.6f)
            {
                fireSpot = stayAt;                 // reuse the walk-to state
                firePos = stayAt + back.normalized;
                goingTo = true;
                SetMode(CatMode.ToFire, 15f);
                return true;
            }
            // Odds of 35% loaf, 25% groom and 40% sit.
            float r = UnityEngine.Random.value;
            if (r < 0.35f) SetMode(CatMode.Loaf, UnityEngine.Random.Range(6f, 14f));
            else if (r < 0.6f) SetMode(CatMode.Groom, UnityEngine.Random.Range(3f, 6f));
            else SetMode(CatMode.Sit, UnityEngine.Random.Range(4f, 9f));
            return true;
        }

        // --- cat to cat ---
        private CatBrain socialWith;
        private Social socialKind;
        private float nextSocial, nextCuddle;
        private bool TrySocialize()
        {
            if (Time.time < nextSocial || !Plugin.CatsSocialize.Value) return false;
            // The timer is reset before the partner search, so a failed search also waits 18 to 40
            // seconds.
            nextSocial = Time.time + UnityEngine.Random.Range(18f, 40f);
            CatBrain other = NearbyCat(5f, true);
            if (other == null) return false;
            float r = UnityEngine.Random.value;
            // Odds of 35% sniff, 25% groom, 22% play and 18% chase.
            Social kind = r < 0.35f ? Social.Sniff : r < 0.6f ? Social.Groom : r < 0.82f ? Social.Play : Social.Chase;
            if (Staying && kind == Social.Chase) kind = Social.Sniff;   // rude while on duty
            // A staying cat does not move. It asks the other cat to react in place and returns
            // false so the caller picks another mode.
            if (Staying) { other.JoinSocial(this, kind); return false; }
            socialWith = other;
            socialKind = kind;
            SetMode(CatMode.Follow, 10f);           // run over there; StartSocial fires on arrival
            if (kind == Social.Chase) other.RunFrom(this);
            if (UnityEngine.Random.value < 0.5f) Voice(kind == Social.Play || kind == Social.Chase ? CatSound.Chirp : CatSound.Trill);
            return true;
        }

        // even napping cats can squeeze in together for a fur-warmed sleep
        private bool TryCuddleUp()
        {
            // Tried at most every 30 seconds. The false argument makes NearbyCat look only for
            // sleeping cats within 7 metres.
            if (!Plugin.CatsSocialize.Value || Time.time < nextCuddle) return false;
            nextCuddle = Time.time + 30f;
            CatBrain other = NearbyCat(7f, false);
            if (other == null) return false;
            // Already within 0.8 metres counts as cuddled, so no walk is started.
            if (Vector3.Distance(other.transform.position, transform.position) < 0.8f) return false;
            socialWith = other;
            socialKind = Social.Cuddle;
            SetMode(CatMode.Follow, 10f);
            return true;
        }

        /// <summary>
        /// Returns the nearest qualifying cat strictly inside range, or null. Only cats controlled
        /// on this client are candidates, because JoinSocial and RunFrom change the partner's state
        /// directly. The awake flag picks awake cats when true and sleeping cats when false.
        /// </summary>
        private CatBrain NearbyCat(float range, bool awake)
        {
            CatBrain best = null;
            float bd = range;
            foreach (CatBrain o in All)
            {
                if (o == null || o == this || !o.photonView.IsMine || o.soul || o.passedOut
                    || o.item.itemState != ItemState.Ground || o.Perched || o.climbing
                    || awake == o.sleeping) continue;
                // Awake partners that are eating, walking to a spot, or already heading to another
                // cat are skipped.
                if (awake && (o.mode == CatMode.Eat || o.mode == CatMode.ToFire || o.socialWith != null)) continue;
                float d = Vector3.Distance(o.transform.position, transform.position);
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        // walk over to the other cat
        private bool SocialTarget(out Vector3 target)
        {
            target = Vector3.zero;
            if (socialWith == null) return false;
            // If the partner became a soul, was picked up, or fell asleep (except for cuddles),
            // the walk is dropped and the cat idles for 1 second. It still returns true, meaning
            // the movement was handled.
            if (socialWith.soul || socialWith.item.itemState != ItemState.Ground
                || (socialKind != Social.Cuddle && socialWith.sleeping))
            { socialWith = null; SetMode(CatMode.Idle, 1f); return true; }
            target = socialWith.transform.position;
            Vector3 dd = target - transform.position; dd.y = 0f;
            // Meeting distances are 0.5 for cuddle, 0.45 for chase and 0.62 otherwise.
            float meet = socialKind == Social.Cuddle ? 0.5f : socialKind == Social.Chase ? 0.45f : 0.62f;
            if (dd.magnitude < meet) StartSocial();
            return true;
        }

        /// <summary>
        /// The walk speed grows with distance d. At d=2, chase gives 3.0 and other kinds are capped
        /// at 1.6; at d=0.3 they give 1.5 and 0.6.
        /// </summary>
        private float SocialSpeed(float d) =>
            socialKind == Social.Chase ? Mathf.Clamp(d * 1.5f, 1.5f, 3.6f)
                                       : Mathf.Clamp(d * 1.2f, 0.6f, 1.6f);

        private void StartSocial()
        {
            CatBrain other = socialWith;
            Social kind = socialKind;
            // socialWith is cleared before acting so SocialTarget cannot start the same meeting
            // twice.
            socialWith = null;
            if (other == null) return;
            Vector3 look = other.transform.position - transform.position; look.y = 0f;
            if (look.sqrMagnitude > 0.001f) faceDir = look.normalized;
            switch (kind)
            {
                case Social.Cuddle:
                    SetMode(CatMode.Loaf, 1.5f);
                    break;
                case Social.Sniff:
                    SetMode(CatMode.Sit, UnityEngine.Random.Range(2.5f, 4f));
                    other.JoinSocial(this, Social.Sniff);
                    break;
                case Social.Groom:
                    SetMode(CatMode.Groom, UnityEngine.Random.Range(3f, 5f));
                    // JoinSocial turns Sniff into Sit, so the groomed cat sits while this one
                    // grooms.
                    other.JoinSocial(this, Social.Sniff);
                    break;
                case Social.Play:
                case Social.Chase:
                    SetMode(CatMode.Bat, UnityEngine.Random.Range(2.5f, 4f));
                    // Play and chase both end with both cats batting.
                    other.JoinSocial(this, Social.Play);
                    break;
            }
        }

        // another cat came over - join in
        private void JoinSocial(CatBrain from, Social kind)
        {
            // The partner ignores the invitation if it is not controlled here, is asleep or
            // eating, or is already walking to another cat.
            if (!photonView.IsMine || sleeping || mode == CatMode.Eat || socialWith != null) return;
            Vector3 look = from.transform.position - transform.position; look.y = 0f;
            if (look.sqrMagnitude > 0.001f) faceDir = look.normalized;
            // Resetting the partner's timer stops it from starting its own meeting right away.
            nextSocial = Time.time + UnityEngine.Random.Range(18f, 40f);
            SetMode(kind == Social.Play ? CatMode.Bat : kind == Social.Groom ? CatMode.Groom : CatMode.Sit,
                    UnityEngine.Random.Range(2.5f, 4f));
            // Called from another cat's logic, so the partner syncs its own new state.
            SendState();
        }

        // somebody's chasing - take off in a zigzag
        private void RunFrom(CatBrain chaser)
        {
            if (!photonView.IsMine || sleeping || Staying) return;
            Vector3 away = transform.position - chaser.transform.position; away.y = 0f;
            // A chaser at the same spot gives a random direction, flattened on the next line.
            if (away.sqrMagnitude < 0.01f) away = UnityEngine.Random.insideUnitSphere;
            away.y = 0f;
            // The escape direction is turned by a random angle of up to 30 degrees either way.
            moveDir = Quaternion.Euler(0f, UnityEngine.Random.Range(-30f, 30f), 0f) * away.normalized;
            nextSocial = Time.time + UnityEngine.Random.Range(18f, 40f);
            SetMode(CatMode.Trot, UnityEngine.Random.Range(2f, 3.2f));
            SendState();
        }

        /// <summary>
        /// Lerp clamps age to 0..1, so a cat with age 0.5 and type scale 1 has size 1.15.
        /// </summary>
        public float Size => Mathf.Lerp(1f, 1.3f, age) * Type.Scale;
        /// <summary>
        /// Cats count as kittens until age reaches 0.999.
        /// </summary>
        public bool IsKitten => age < 0.999f;
        public bool passedOut => vitals != null && vitals.passedOut;
        /// <summary>
        /// A negative typeId falls back to type 0.
        /// </summary>
        public CatType Type => CatTypes.Get(typeId < 0 ? 0 : typeId);

        public Vector3 HeadPosition
        {
            get
            {
                // The animator's head bone is used when it is ready; otherwise the head is taken
                // as 0.3 along the cat's up vector.
                if (anim != null && anim.Ready && anim.HeadBone != null) return anim.HeadBone.position;
                return transform.position + transform.up * 0.3f;
            }
        }

        public Character LookCharacter
        {
            get
            {
                // A negative view id means nothing is being looked at.
                if (lookViewId < 0) return null;
                PhotonView v = PhotonView.Find(lookViewId);
                return v != null ? v.GetComponent<Character>() : null;
            }
        }

        // --- cached refs ---
        private Rigidbody rig;
        private BoxCollider box;
        public CatAnimator anim;
        public CatAudio audio;
        public CatVitals vitals;

        public float lastModeChange;
        private int[] appliedCos;
        private int[] appliedMarks;
        private bool dataLoaded;

        private float modeUntil;
        private float thinkTimer, nextVoice;

        // stuck detection
        private float heldStill, stuckTime;
        public Vector3 moveDir;            // owner intent

        private float sleptAt;
        private Character followTarget;
        private float lastLeftBehindMeow;
        private Item foodTarget;
        private float nextFoodScan;
        private float saveTimer;

        // ------------------------------------------------------------------ identity
        public int warriorName;

        private string dnCache = "", dnFor = "";
        private float nextNameSync, nextClanSave;

        private string lastShownName = "";
        private int lastShownWarrior = -1;
        private float nextCeremonyCheck;
        private string lastNameFor;
        private float nextStar;
        private bool perchPhysics;
        private Vector3 perchFwd;
        public override void Awake()
        {
            base.Awake();
            anim = GetComponent<CatAnimator>();
            audio = GetComponent<CatAudio>();
            vitals = GetComponent<CatVitals>();
            box = GetComponent<BoxCollider>();
            // The static masks are computed once and shared by every cat. Zero means not computed
            // yet.
            if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Terrain", "Map", "Default");
            // -2 is used as the unset marker because NameToLayer returns -1 for a missing layer,
            // so -1 is a valid result to cache.
            if (s_characterLayer == -2) s_characterLayer = LayerMask.NameToLayer("Character");
            // The solid mask covers every layer except the character, raycast-ignore, UI,
            // transparent-effect and water layers.
            if (s_solidMask == 0) s_solidMask = -1 & ~LayerMask.GetMask("Character", "Ignore Raycast", "UI", "TransparentFX", "Water");
            item.OnStateChange += OnItemStateChanged;
        }

        /// <summary>
        /// All holds only enabled cats, and NearbyCat searches this registry.
        /// </summary>
        public override void OnEnable() { base.OnEnable(); All.Add(this); }
        public override void OnDisable() { base.OnDisable(); All.Remove(this); }

        public float moveSpeed;            // owner: intended speed;  remote: measured
        public Vector3 faceDir;
        public float airTime;
        public float climbSpeed;
        // --- climbing ---
        private Vector3 wallNormal;
        private float climbStart;
        private Vector3 lastSafePos;
        private float lastSafeTime;
        /// <summary>
        /// Shared by every cat and filled once in Awake.
        /// </summary>
        private static int s_groundMask;
        private static int s_solidMask;

        private float lastLedgeHeight;
        private Vector3 lastHopPos;
        private float lastHopTime;
        private int hopFails;

        private float followBestTime;
        private ClimbTrail viaTrail;
        private float waterWaitUntil;

        private float climbProgressTime;
        private float climbCooldown;
        private float lostWall;
        private float pulledUntil;

        private float nearCheckTime;
        private bool ownerWasDown;
        private Vector3 vigilPos;
        private float reunitedUntil;
        private float morningUntil;
        private bool wasNight;

        private float leftBehindFor;
        private bool frozenForRescue;
        public bool fireNap;                  // walked to the fire to take a nap there
        private Vector3 fireSpot, firePos;
        private float nextFireCheck;
        private float fireNapCooldown;
        public bool nearLava;                 // volcano: lava below or already lapping - stay awake on watch

        private static float s_fireScan;

        private float nextRebindCheck;
        public float emoteUntil;
        public CatEmote emote;

        // --- soul ---
        public bool soul;
        private Vector3 deathPos;
        private Vector3 soulFrom;
        private Vector3 soulSeat;
        private float soulStart;
        private bool soulHasSeat;
        private GameObject skeleton;
        private Light soulLight;
        private const float SoulSpeed = 3f;

        /// <summary>
        /// These static fields are shared by every cat, not stored per instance.
        /// </summary>
        private static RespawnChest s_statue; private static float s_statueCheck;
        private static Material s_ghostMat, s_boneMat, s_socketMat;

        private bool toyChasing;
        private Vector3 toyTarget;
        private CatToy toyYarn;            // thrown yarn being batted
        private float yarnSince, lastSwat;
        private float nextYarnSwat, nextPounce, yarnBoredUntil;

        private ClimbTrail trail;
        private int trailIdx;
        private float trailStuck, trailEndWait;
        private Vector3 strayHome;
        private bool strayHomeSet;
        private float strayFleeUntil;
        private float nextStraySpot;
    }
}
