using UnityEngine;
using static CharacterAfflictions;

namespace PeakCats;

internal partial class CatBrain : ItemComponent
{
    void ThinkHeld(float dt, float drain, float regen)
    {
        StopClimbing();
        // 9999 s makes the held mode effectively untimed.
        if (mode != CatMode.Held) SetMode(CatMode.Held, 9999f);
        var holder = holderCharacter;
        bool still = holder != null && holder.data.avarageVelocity.magnitude < 0.6f;
        // Stillness drains twice as fast as it builds: 10 s of walking erases 20 s of standing
        // still. Above 30 s it puts the cat to sleep.
        heldStill = still ? heldStill + dt : Mathf.Max(0f, heldStill - dt * 2f);
        if (sleeping)
        {
            energy = Mathf.Min(1f, energy + dt / regen);          // napping in your backpack
            // A per-frame chance of dt/25 works out to about one wake per 25 s on average once the
            // other conditions hold.
            if (!IsNight && energy >= 1f && Time.time - sleptAt > 30f && !petting && Random.value < dt / 25f)
                WakeUp(CatSound.Chirp);
            else if (IsMorning && Time.time - sleptAt > 20f && !petting && Random.value < dt / 12f)
                WakeUp(CatSound.Chirp);                           // the sun's up
            if (Plugin.SleepyCatCalms.Value && holder != null && holder.IsLocal && !holder.data.dead)
                holder.AddStamina(dt * 0.004f);                   // calm camping mode
        }
        else
        {
            // Awake; pacing around in there costs energy quickly
            energy = Mathf.Max(0f, energy - dt / (drain * 2f) * NightDrain);
            if (heldStill > 30f || energy < 0.1f)
            {
                FallAsleep();
            }
        }

        MaybeVoice(dt, sleeping);
        MaybeLookAtSomeone(dt);
    }

    void MaybeVoice(float dt, bool asleep)
    {
        if (Time.time < nextVoice) return;
        if (asleep)
        {
            // The odd little sleep noise, slow and sparse.
            if (Random.value < 0.6f) Voice(CatSound.SleepyMrrp);
            nextVoice = Time.time + Random.Range(18f, 40f);
            return;
        }
        if (mode == CatMode.Groom || mode == CatMode.Loaf)
        {
            nextVoice = Time.time + Random.Range(8f, 20f);
            return;
        }
        float r = Random.value;
        bool foodUrge = vitals != null && vitals.Get(STATUSTYPE.Hunger) > 0.25f;
        // Hungry: Hungry 40%, Meow 10%, Chirp 30%, Trill 20%. Otherwise Meow 50%, Chirp 30%, Trill
        // 20%.
        Voice(foodUrge && r < 0.4f ? CatSound.Hungry : r < 0.5f ? CatSound.Meow : r < 0.8f ? CatSound.Chirp : CatSound.Trill);
        nextVoice = Time.time + Random.Range(14f, 38f) * (petting ? 2f : 1f);
    }

    void MaybeLookAtSomeone(float dt)
    {
        if (Random.value > dt / 3f) return;
        Character near = null;
        var best = 7f;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c == holderCharacter || c.data.dead) continue;
            var d = Vector3.Distance(c.Head, transform.position);
            // The 30% skip means the nearest character isn't always chosen; a farther one can win,
            // or none.
            if (d < best && Random.value < 0.7f)
            {
                near = c;
                best = d;
            }
        }
        int id = near != null ? near.photonView.ViewID : -1;
        if (near != null && item.itemState == ItemState.Ground && moveSpeed < 0.01f && best < 5f)
        {
            // Glance at them for real: turn to face them while standing still.
            var to = near.Center - transform.position;
            to.y = 0f;
            faceDir = to.normalized;
        }
        // State goes out only when the target changes; -1 means no one.
        if (id != lookViewId)
        {
            lookViewId = id;
            SendState();            // rare
        }
    }

    /// <summary>Nearest lit fire within range (they're found by scanning).</summary>
    public static Campfire NearestLitFire(Vector3 p, float range)
    {
        // The list is refreshed at most every 5 s, so a new fire is missed until the next scan;
        // destroyed ones are caught by the null check.
        if (Time.time > s_fireScan)
        {
            s_fires = Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
            s_fireScan = Time.time + 5f;
        }
        Campfire best = null;
        // Squared distances avoid a square root; a range of 20 gives 400.
        var bestSq = range * range;
        foreach (var f in s_fires)
        {
            if (f == null || !f.Lit) continue;
            var sq = (f.transform.position - p).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = f; }
        }
        return best;
    }

    bool TryCampfireNap()
    {
        if (Time.time < nextFireCheck || Time.time < fireNapCooldown || !Plugin.CampfireNaps.Value) return false;
        nextFireCheck = Time.time + 4f;
        var fire = NearestLitFire(transform.position, 20f);
        if (fire == null) return false;
        var owner = OwnerCharacter();
        var firePos = fire.transform.position;
        // Ownerless cats skip this check; owned cats nap only at a fire within 10 m of the owner.
        if (owner != null && Vector3.Distance(owner.Center, firePos) > 10f) return false;

        // Naps are for when they're actually tired or chilled; one awake every so
        // often too, for the company of the fire.
        bool tired = energy < 0.85f || (vitals != null && vitals.Get(STATUSTYPE.Cold) > 0.01f)
                     || (DayNightManager.instance != null && DayNightManager.instance.isDay < 0.5f);
        // A rested cat still naps with a 45% chance on each check, and checks come every 4 s.
        if (!tired && Random.value >= 0.45f) return false;

        var away = transform.position - firePos;
        away.y = 0f;
        // Standing on the fire's centre gives no direction, so a random one is used; its y is
        // flattened on the next line.
        if (away.sqrMagnitude < 0.01f) away = Random.insideUnitSphere;
        away.y = 0f;
        away = Quaternion.Euler(0f, Random.Range(-40f, 40f), 0f) * away.normalized;
        // Spot is 1.3 m out, within 40° either way of the cat's bearing. The ray reaches from 1.5
        // m above to 2 m below fire height, and ground with normal.y under 0.6 is refused.
        var ground = firePos + away * 1.3f + Vector3.up * 1.5f;
        if (!RaycastIgnoreSelf(ground, Vector3.down, 3.5f, out var hit) || hit.normal.y < 0.6f) return false;

        this.firePos = firePos;
        fireSpot = hit.point;
        Plugin.D($"Cat '{DisplayName}' heads to the campfire for a nap");
        SetMode(CatMode.ToFire, 25f);
        return true;
    }

    void ChooseNext()
    {
        // Lost our turn or route: that food is off the list for a while.
        if (foodTarget != null)
        {
            // A food target still set here was never eaten, so it is skipped for 30 s.
            foodIgnoredUntil[foodTarget] = Time.time + 30f;
            foodTarget = null;
        }
        socialWith = null;
        var type = Type;
        // Age 0 adds 0.3 to playfulness, age 1 adds nothing; the result stays in 0..1.
        float lazy = type.Laziness, play = Mathf.Clamp01(type.Playfulness + (1 - age) * 0.3f);

        // Tired: loaf, then sleep (never right next to lava).
        if (!nearLava && (energy < (IsNight ? 0.6f : 0.22f)))
        {
            // Tiredness loafs first; only a second tired decision while already loafing falls
            // asleep.
            if (mode == CatMode.Loaf) FallAsleep();
            else if (!Staying && TryCuddleUp()) { }   // comes over to us instead
            else SetMode(CatMode.Loaf, Random.Range(4f, 9f));
            return;
        }

        if (mode == CatMode.Wake) { SetMode(CatMode.Sit, Random.Range(2f, 4f)); return; }
        if (windGrip)
        {
            bool hooked = ShouldChaseOwner(out _);   // we came for you, not the gust
            if (!hooked) { SetMode(CatMode.Loaf, Random.Range(3f, 6f)); return; }
        }

        // Out for a nap at the fire: when it arrives, that's all it does until awoken.
        if (fireNap && mode == CatMode.Loaf) { FallAsleep(); return; }
        if (mode == CatMode.ToFire && !goingTo)   // fire lost its way
        {
            fireNap = false;
            SetMode(CatMode.Idle, 1f);
            return;
        }

        if (ChooseWhileStaying()) return;

        if (TryCampfireNap()) return;

        // Hungry: scan for food every so often and pick the nearest one.
        if (vitals != null && vitals.Get(STATUSTYPE.Hunger) > 0.12f
                           && Time.time > nextFoodScan)
        {
            nextFoodScan = Time.time + 4f;
            foodTarget = FindFood(10f);
            if (foodTarget != null) { SetMode(CatMode.Follow, 12f); return; }
        }

        // The point of the tamagotchi thing: get to your owner. Beats normal
        // mood-cycling — it's the need they keep reporting.
        if (ShouldChaseOwner(out var owner)) { StartFollowingOwner(owner); return; }

        // Sometimes there's another cat about: go cuddle it.
        if (TrySocialize()) return;

        // Otherwise a weighted mood list picks what to do next.
        bool orderedToFollow = Plugin.FollowOwner.Value && OwnerCharacter() != null;
        // With play and lazy both 0 the weights sum to 10.0, so Sit is 20%, LookAt 30% and Playing
        // 2%.
        var opts = new (CatMode mode, float weight, float minTime, float maxTime)[]
        {
            (CatMode.Sit,    2.0f, 2f, 5f),
            (CatMode.LookAt, 3.0f, 3f, 7f),
            (CatMode.Loaf,   0.4f + play * 1.2f, 1.5f, 3.5f),
            (CatMode.Groom,  1.8f + lazy, 4f, 9f),
            (CatMode.Walk,   1.3f, 4f, 8f),
            (CatMode.Peer,   0.5f, 2f, 3f),
            (CatMode.Follow, 0.5f + lazy * 1.5f, 6f, 14f),
            (CatMode.Playing, 0.2f + play * 1.2f, 1.6f, 2.6f),
            (CatMode.Trot,   0.3f + play * 0.8f, 5f, 10f)
        };
        var total = 0f;
        foreach (var o in opts) total += o.weight;
        var r = Random.value * total;
        if (orderedToFollow)
        {
            // The owner is around: leave walking, trotting and following out of the
            // lottery so the cat stays near them.
            for (int i = 0; i < opts.Length; i++)
                if (opts[i].mode == CatMode.Walk || opts[i].mode == CatMode.Trot
                    || opts[i].mode == CatMode.Follow)
                    opts[i].weight = 0f;
            total = 0f;
            foreach (var o in opts) total += o.weight;
            // r must be drawn again, since the first draw was scaled to the total before the
            // zeroing.
            r = Random.value * total;
        }
        // r falls in [0, total]; the first entry that brings r to 0 or below wins. A zero-weight
        // entry leaves r unchanged at a value already above 0, so it can never be picked.
        foreach (var o in opts)
        {
            r -= o.weight;
            if (r > 0f) continue;
            if (o.mode == CatMode.Follow)
            {
                followTarget = NearestPlayer(12f);
                // No player within 12 m: a plain walk instead.
                if (followTarget == null) { PickWanderDir(); SetMode(CatMode.Walk, Random.Range(o.minTime, o.maxTime)); return; }
            }
            if (o.mode == CatMode.Walk || o.mode == CatMode.Trot) PickWanderDir();
            SetMode(o.mode, Random.Range(o.minTime, o.maxTime));
            return;
        }
    }

    /// <summary>True if the cat should drop what it's doing and go to its owner. Only
    /// for cats that have had an owner claim them — otherwise every woken cat would
    /// desert the campfire the moment a player came near.</summary>
    bool ShouldChaseOwner(out Character owner)
    {
        owner = null;
        if (!Plugin.FollowOwner.Value || sleeping || passedOut || Staying) return false;
        owner = OwnerCharacter();
        if (owner == null || owner.data.dead) return false;
        var to = owner.Center - transform.position;
        // Chases only when over 2.6 m away horizontally or 1.8 m vertically, and gives up beyond
        // 150 m.
        return (new Vector2(to.x, to.z).magnitude > 2.6f || Mathf.Abs(to.y) > 1.8f) && to.magnitude < 150f;
    }

    /// <summary>Sets off to cuddle with the owner; announces itself if they're far off.</summary>
    void StartFollowingOwner(Character owner)
    {
        followTarget = owner;
        // Meows only past 22 m, and at most once every 12 s.
        if (Vector3.Distance(owner.Center, transform.position) > 22f && Time.time - lastLeftBehindMeow > 12f)
        {
            lastLeftBehindMeow = Time.time;
            Voice(CatSound.LeftBehind);
        }
        // 9999 s means the timer never ends it; UpdateMovement's own exits do.
        SetMode(CatMode.Follow, 9999f);
    }

    /// <summary>The owner if they're here (only cats that have one follow).</summary>
    Character OwnerCharacter()
    {
        // A negative ownerActor means no owner has claimed the cat.
        if (ownerActor < 0) return null;
        foreach (var c in Character.AllCharacters)
            if (c != null && c.photonView != null && c.photonView.Owner != null && c.photonView.Owner.ActorNumber == ownerActor) return c;
        return null;
    }

    Character NearestPlayer(float range)
    {
        Character best = null;
        var bestDist = range;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.data.dead) continue;
            var d = Vector3.Distance(c.Center, transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    // ---------- Food ----------

    static bool IsFood(Item it)
    {
        // Another cat is never food.
        if (it == null || it is CatItem || it.itemState != ItemState.Ground) return false;
        // Only items whose instant hunger effect is negative, that is ones that ease hunger,
        // count.
        return CatFood.IsEdible(it) && !CatFood.Refuses(it) && CatFood.For(it).instant[(int)STATUSTYPE.Hunger] < 0f;
    }

    Item FindFood(float range)
    {
        Item best = null;
        var bestDist = range;
        foreach (var it in Item.ALL_ITEMS)
        {
            if (!IsFood(it)) continue;
            if (foodIgnoredUntil.TryGetValue(it, out var until) && Time.time < until) continue;
            if (Mathf.Abs(it.transform.position.y - transform.position.y) > 1.5f) continue;  // same floor
            var d = Vector3.Distance(it.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = it; }
        }
        return best;
    }

    void TryEatNearby(float range)
    {
        // Shares nextFoodScan with the hungry scan in ChooseNext; Eat pushes it 8 s out.
        if (Time.time < nextFoodScan) return;
        nextFoodScan = Time.time + 1f;
        var food = FindFood(range);
        if (food != null) Eat(food);
    }

    void UpdateEating()
    {
        moveSpeed = 0f;
        // Eating waits out the mode timer, then re-checks the food, which may have been taken
        // meanwhile. The 0.9 m reach is looser than the 0.55 m that started the meal.
        if (Time.time < modeUntil) return;
        if (foodTarget != null && IsFood(foodTarget) && Vector3.Distance(foodTarget.transform.position, transform.position) < 0.9f)
            Eat(foodTarget);
        foodTarget = null;
        SetMode(CatMode.Sit, 3f);
    }

    void Eat(Item food)
    {
        vitals.ApplyFood(CatFood.For(food));
        GrowByMeal();
        Plugin.D($"Cat '{DisplayName}' ate {food.GetItemName()} (hunger now {vitals.Get(STATUSTYPE.Hunger):F2})");
        // When TakeBite returns false the item is destroyed over the network.
        if (!CatFood.TakeBite(food))
            CatNet.RequestDestroyItem(food);
        nextFoodScan = Time.time + 8f;
        Voice(CatSound.Trill);
    }

    // ---------- Movement ----------

    void PickWanderDir()
    {
        // Try a few headings, preferring ones that aren't behind it.
        for (int i = 0; i < 8; i++)
        {
            var d = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            // The first four tries refuse headings well behind the cat (dot below -0.2); the last
            // four take any. All eight blocked leaves moveDir zero, which makes UpdateMovement
            // sit.
            if (i < 4 && Vector3.Dot(d, transform.forward) < -0.2f) continue;
            if (PathClear(d, 0.8f, out _)) { moveDir = d; return; }
        }
        moveDir = Vector3.zero;
    }

    bool PathClear(Vector3 dir, float dist, out Block block)
    {
        block = Block.None;
        var origin = transform.position + Vector3.up * 0.15f;
        // Normal.y under 0.55 counts as a wall, steeper than about 57°.
        if (RaycastIgnoreSelf(origin, dir, dist, out var wall) && wall.normal.y < 0.55f)
        {
            // A low ledge it can stand on is its business, not a wall.
            var aboveLedge = transform.position + dir * (wall.distance + 0.15f) + Vector3.up * 2f;
            if (RaycastIgnoreSelf(aboveLedge, Vector3.down, 1.95f, out var top)
                && top.normal.y > 0.6f
                && !RaycastIgnoreSelf(origin + Vector3.up * 1.9f, dir, dist + 0.15f, out _))
            {
                block = Block.Ledge;
                lastLedgeHeight = top.point.y - transform.position.y;
            }
            else block = Block.Wall;
            return false;
        }
        var ahead = origin + dir * dist;
        // Starts 0.55 m above the feet and reaches 1.05 m below them; a deeper drop is a Cliff.
        if (!RaycastIgnoreSelf(ahead + Vector3.up * 0.4f, Vector3.down, 1.6f, out var ground))
        {
            block = Block.Cliff;
            return false;
        }
        if (ground.normal.y < 0.45f) { block = Block.Steep; return false; }
        // Only dry cats treat water as blocking, so one already in water can walk out.
        if (!inWater && CatHazards.InWater(ground.point + Vector3.up * 0.1f))
        { block = Block.Water; return false; }
        return true;
    }

    bool SphereCastIgnoreSelf(Vector3 origin, float radius, Vector3 dir, float dist, out RaycastHit hit)
    {
        // NonAlloc fills the shared static s_hits buffer in no particular order, so the nearest
        // hit is searched by hand; hits beyond the buffer's length are dropped, and each call
        // overwrites the last one's results.
        var n = Physics.SphereCastNonAlloc(origin, radius, dir, s_hits, dist, s_groundMask, QueryTriggerInteraction.Ignore);
        hit = default;
        var best = float.MaxValue;
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            if (s_hits[i].rigidbody == rig) continue;
            // Any rigidbody carrying an Item is ignored, other cats included, so a cat on a ledge
            // doesn't turn the ledge into a wall.
            if (s_hits[i].rigidbody != null && s_hits[i].rigidbody.GetComponent<Item>() != null) continue;
            // A cast that starts inside a collider reports distance 0 and point zero; that hit has
            // no usable surface normal, so it is skipped.
            if (s_hits[i].distance == 0f && s_hits[i].point == Vector3.zero) continue;   // overlapping — useless for a surface normal
            if (s_hits[i].distance < best) { best = s_hits[i].distance; hit = s_hits[i]; any = true; }
        }
        return any;
    }

    /// <summary>The nearest non-flat thing around: a ledge it can pull itself onto, or a
    /// wall it can run up.</summary>
    bool FindClimbSurface(out RaycastHit best)
    {
        best = default;
        bool any = false;
        var bestDist = float.MaxValue;
        Vector3 toOwner = followTarget != null ? (followTarget.Center - transform.position).normalized : moveDir;
        var dirs = new[] { moveDir, (moveDir + Vector3.up * 0.6f).normalized, toOwner, transform.forward };
        foreach (var origin in new[] { transform.position + Vector3.up * 0.15f, transform.position + Vector3.up * 0.35f })
        foreach (var d in dirs)
        {
            // moveDir can be zero; a zero direction can't be cast.
            if (d.sqrMagnitude < 0.01f) continue;
            bool hit = SphereCastIgnoreSelf(origin, 0.1f, d, 1.3f, out var h);
            if (hit && h.normal.y < 0.65f && h.distance < bestDist)
            { best = h; bestDist = h.distance; any = true; }
        }
        return any;
    }

    /// <summary>Raycast ignoring the cat's own body and any item (other cats included)
    /// — otherwise a ledge with a cat on it reads as a wall and they never climb up
    /// to each other.</summary>
    bool RaycastIgnoreSelf(Vector3 origin, Vector3 dir, float dist, out RaycastHit hit)
    {
        var n = Physics.RaycastNonAlloc(origin, dir, s_hits, dist, s_groundMask, QueryTriggerInteraction.Ignore);
        hit = default;
        float best = float.MaxValue;
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            if (s_hits[i].rigidbody == rig) continue;
            if (s_hits[i].rigidbody != null && s_hits[i].rigidbody.GetComponent<Item>() != null) continue;
            if (s_hits[i].distance < best) { best = s_hits[i].distance; hit = s_hits[i]; any = true; }
        }
        return any;
    }

    void UpdateMovement(float dt)
    {
        moveSpeed = 0f;
        viaTrail = null;
        Vector3 destination = Vector3.zero;
        bool hasDest = false;
        bool followish;
        switch (mode)
        {
            case CatMode.Walk: moveSpeed = 0.55f; break;                 // strolling
            case CatMode.Trot: moveSpeed = 1.5f; break;                  // trotting a little further
            case CatMode.ToFire:
                // A zero fireSpot is taken as unset.
                if (fireSpot == Vector3.zero) { goingTo = false; SetMode(CatMode.Idle, 1f); return; }
                destination = fireSpot; hasDest = true;
                var toSpot = fireSpot - transform.position; toSpot.y = 0;
                if (toSpot.magnitude < 0.45f)
                {
                    if (goingTo) { ArrivedAtGoTo(); return; }     // they were sent there; stay
                    // The fire came to them: get comfortable and pass out in the warmth
                    var into = firePos - transform.position; into.y = 0;
                    faceDir = into.normalized;
                    fireNap = true;
                    SetMode(CatMode.Loaf, Random.Range(3f, 6f));
                    return;
                }
                break;
            case CatMode.Vigil:
                var toVigil = vigilPos - transform.position; toVigil.y = 0f;
                if (toVigil.magnitude < 1.1f && Mathf.Abs(vigilPos.y - transform.position.y) < 2.5f)
                {
                    faceDir = toVigil.sqrMagnitude > 0.01f ? toVigil.normalized : faceDir;
                    return;   // watching: don't prance on the spot
                }
                destination = vigilPos; hasDest = true;
                break;
            case CatMode.Follow:
                if (toyChasing)
                {
                    destination = toyTarget;
                    hasDest = true;
                }
                else if (socialWith != null)
                {
                    // SocialTarget can change the mode, hence the second check.
                    if (!SocialTarget(out Vector3 sp) || mode != CatMode.Follow) return;
                    destination = sp;
                    hasDest = true;
                }
                else if (foodTarget != null)
                {
                    if (!IsFood(foodTarget)) { foodTarget = null; SetMode(CatMode.Idle, 1f); return; }
                    destination = foodTarget.transform.position;
                    hasDest = true;
                    if (Vector3.Distance(destination, transform.position) < 0.55f)
                    {
                        SetMode(CatMode.Eat, 3.2f);
                        return;
                    }
                }
                else
                {
                if (followTarget == null || followTarget.data.dead) { SetMode(CatMode.Idle, 2f); return; }
                viaTrail = UsableTrail(followTarget);
                if (viaTrail != null)
                {
                    // Following their route up the climb they're on
                    destination = viaTrail.Start;
                    hasDest = true;
                    lookViewId = followTarget.photonView.ViewID;
                    var tt = viaTrail.Start - transform.position;
                    // Boards the trail within 2.2 m, or when nearly underneath it (1.2 m
                    // horizontally) and less than 3.5 m below its start.
                    if (tt.magnitude < 2.2f || (new Vector2(tt.x, tt.z).magnitude < 1.2f && tt.y < 3.5f))
                    {
                        if (StartTrail(viaTrail)) return;
                    }
                }
                else
                {
                    destination = followTarget.Center;
                    hasDest = true;
                    var toF = destination - transform.position; toF.y = 0;
                    if (toF.magnitude < 1.7f && Mathf.Abs(destination.y - transform.position.y) < 1.5f)
                    {
                        lookViewId = followTarget.photonView.ViewID;
                        faceDir = toF.normalized;
                        SetMode(CatMode.Sit, Random.Range(3f, 7f)); // sit at their feet
                        return;
                    }
                    lookViewId = followTarget.photonView.ViewID;
                }
                }
                break;
            default:
                return;
        }

        // Speed comes from the distance to the destination, with its own range for
        // each kind of trip.
        if (hasDest)
        {
            var toT = destination - transform.position; toT.y = 0f;
            float dist = toT.magnitude;
            moveDir = dist > 0.01f ? toT / dist : transform.forward;
            // Following the owner at 5 m: (5 - 1.2) * 1.1 = 4.18; at 12 m the cap rises to 6.5; at
            // 2 m it clamps up to 0.7.
            moveSpeed = mode == CatMode.ToFire ? (goingTo ? Mathf.Clamp(dist * 1.2f, 0.8f, 4f) : Mathf.Clamp(dist * 1.2f, 0.5f, 1.3f))
                : toyChasing ? Mathf.Clamp(dist * 1.8f, 1.6f, 4.6f)
                : socialWith != null ? SocialSpeed(dist)
                : foodTarget != null ? Mathf.Clamp((dist - 0.4f) * 0.9f, 0.6f, 1.8f)
                : Mathf.Clamp((dist - 1.2f) * 1.1f, 0.7f, dist > 10f ? 6.5f : 4.2f);
        }
        // PickWanderDir can leave moveDir zero.
        if (moveDir == Vector3.zero) { SetMode(CatMode.Sit, 3f); return; }

        followish = (mode == CatMode.Follow || mode == CatMode.Vigil) && hasDest;
        bool climbOk = followish && viaTrail == null && mode == CatMode.Follow && socialWith == null && !toyChasing;
        float targetY = hasDest ? destination.y - transform.position.y : 0f;
        // The probe grows with speed: at 4.2 it reaches 0.35 + 1.26 = 1.61 m.
        if (!PathClear(moveDir, 0.35f + moveSpeed * 0.3f, out var block))
        {
            switch (block)
            {
                case Block.Ledge:
                    // A low ledge with the target well above: climb; otherwise hop onto it.
                    if (climbOk && targetY > 1.5f && lastLedgeHeight < 0.6f)
                    { if (StartClimbing()) break; }
                    Hop(Mathf.Clamp(lastLedgeHeight, 0.4f, 1.8f), true);
                    break;
                case Block.Wall: case Block.Steep:
                    // && binds tighter than ||: either a following climb toward a higher target,
                    // or an 8% * playfulness per-frame climb while wandering.
                    if (climbOk && targetY > 0.6f
                        || (!followish && mode != CatMode.ToFire && Random.value < 0.08f * Type.Playfulness))
                    {
                        if (StartClimbing()) break;
                        Sidestep();
                    }
                    else if (followish) Sidestep();     // keep going, go around
                    else PickWanderDir();
                    break;
                case Block.Cliff:
                    // A gap or drop: leap it, or hop down when the target is below
                    // and the fall is short.
                    if (followish && TryLeapGap()) break;
                    // Hops down only when the drop is under 4.5 m.
                    if (followish && socialWith == null && !toyChasing && targetY < -0.5f
                        && DropHeight(moveDir) < 4.5f)
                        Hop(0.4f, true);   // step off the ledge with a hop
                    else if (followish) Sidestep();
                    else PickWanderDir();
                    break;
                case Block.Water:
                    // Water: when the one it follows is far off (or it's keeping vigil)
                    // it wades in; otherwise it waits at the shore a moment and meows.
                    if (followish && (mode == CatMode.Vigil || followTarget == null
                                      || Vector3.Distance(followTarget.Center, transform.position) > 14f))
                    { /* keeps going in */ }
                    else if (followish)
                    {
                        faceDir = moveDir;
                        if (Time.time > nextVoice) { Voice(CatSound.Meow); nextVoice = Time.time + Random.Range(6f, 12f); }
                        float wait = Random.Range(2f, 3.5f);
                        waterWaitUntil = Time.time + wait;
                        SetMode(CatMode.Sit, wait);
                        return;
                    }
                    else PickWanderDir();
                    break;
                default:
                    if (followish) Sidestep();
                    else PickWanderDir();
                    break;
            }
        }
        else if (climbOk && followTarget != null && followTarget.data.isClimbing && targetY > 0.3f)
        {
            // You're coming up a wall — meet you at the top
            var toO = destination - transform.position; toO.y = 0f;
            if (toO.magnitude < 12f) StartClimbing();
        }

        // Stuck: wants to move but isn't, and not because it chose to stand still
        var v = rig.linearVelocity; v.y = 0;
        // Counts only while facing within about 41° of moveDir, so turning on the spot doesn't
        // count as stuck.
        bool tryingToGo = Vector3.Dot(new Vector3(transform.forward.x, 0, transform.forward.z).normalized, moveDir) > 0.75f;
        if (moveSpeed > 0.3f && tryingToGo && v.magnitude < 0.08f)
            stuckTime += dt;
        else stuckTime = 0f;
        if (stuckTime > 1.2f)
        {
            stuckTime = 0f;
            if (climbOk && targetY > 0.4f && StartClimbing()) { /* up it is */ }
            else
            {
                // Up-and-forward hop out of the pinch.
                Hop(0.7f, false);
                // Follow keeps its heading, since the destination sets it again next frame.
                if (mode != CatMode.Follow) PickWanderDir();
            }
        }
    }

    void PickWanderDirOrSidestep()
    {
        if (mode == CatMode.Follow) { Sidestep(); return; }
        PickWanderDir();
    }

    void Sidestep()
    {
        var side = Vector3.Cross(Vector3.up, moveDir) * (Random.value < 0.5f ? 1f : -1f);
        // One side is tried at random, then the other; both blocked leaves moveDir unchanged.
        if (PathClear(side, 0.6f, out _)) moveDir = (moveDir + side).normalized;
        else if (PathClear(-side, 0.6f, out _)) moveDir = (moveDir - side).normalized;
    }

    /// <summary>How far the ground drops just ahead along dir (99 if it can't find any).</summary>
    float DropHeight(Vector3 dir)
    {
        var p = transform.position + dir * 0.7f + Vector3.up * 0.3f;
        if (!RaycastIgnoreSelf(p, Vector3.down, 20f, out var h)) return 99f;
        // The ray starts 0.3 m up, so that is taken off; 99 means no ground within 20 m.
        return h.distance - 0.3f;
    }
}
