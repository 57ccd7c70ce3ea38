using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCats
{
    /// <summary>
    /// A cat's physical condition, ticked on the owner's client and mirrored to everyone:
    /// injury, hunger, cold, heat, poison, drowsiness and carried weight, plus stamina and
    /// timed food effects. Cold and heat cancel on contact. Every status that shows takes
    /// room off the stamina bar, and a cat whose bars fill up passes out.
    /// </summary>
    internal class CatVitals : MonoBehaviourPun
    {
        /// <summary>Indexed by STATUSTYPE.</summary>
        public readonly float[] status     = new float[16];
        /// <summary>
        /// 0 to 1, capped at MaxStamina by Tick.
        /// </summary>
        public float            stamina    = 1f;
        public bool             passedOut;

        private readonly List<TimedEffect> effects   = new List<TimedEffect>();
        /// <summary>
        /// Indexed like status, which assumes no STATUSTYPE value reaches 16. Holds the time each
        /// status last rose, for the recovery cooldowns.
        /// </summary>
        private readonly float[]           lastAdded = new float[16];
        private CatBrain brain;
        private Item     item;
        private float    syncTimer;
        /// <summary>
        /// The last bytes broadcast to everyone, used to skip repeats.
        /// </summary>
        private byte[]   lastSent;
        private float    hotSunTick;

        public float extraStamina;
        public float itemDrowsy;
        public bool  InfiniteStamina;
        public bool  Wired;
        public float LowGrav;
        private bool noHunger;
        private bool sunscreen;
        private bool invincible;
        private bool noPoisonHeal;
        /// <summary>
        /// False until the first Tick on the owning client.
        /// </summary>
        private bool ownedTick;

        /// <summary>Movement and climbing speed multipliers from the active effects.</summary>
        public float MoveMul = 1f;
        public float ClimbMul = 1f;
        /// <summary>Multiplier on the stamina climbing costs, lowered by climbing chalk.</summary>
        public float ClimbStaminaMul = 1f;

        /// <summary>The statuses that are shown and synced.</summary>
        public static readonly CharacterAfflictions.STATUSTYPE[] Shown =
        {
            CharacterAfflictions.STATUSTYPE.Injury,     CharacterAfflictions.STATUSTYPE.Hunger,
            CharacterAfflictions.STATUSTYPE.Cold,       CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Poison,     CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Weight,
        };

        /// <summary>Total of the shown statuses.</summary>
        public float Sum
        {
            get { float s = 0f; foreach (var t in Shown) s += status[(int)t]; return s; }
        }

        /// <summary>What the bars, the stamina and the passed out check actually use: Sum, with every status
        /// that is present counting at least one segment (<see cref="MinSegFrac"/>).</summary>
        public float DisplaySum
        {
            get
            {
                float s = 0f;
                foreach (var t in Shown)
                {
                    float v = status[(int)t];
                    // Statuses at or under 0.01 count as nothing. Above that each counts at least
                    // MinSegFrac, so a status of 0.02 fills a whole minimum segment.
                    if (v > 0.01f) s += Mathf.Max(v, MinSegFrac);
                }
                return s;
            }
        }

        /// <summary>The stamina still available: whatever the shown statuses take up comes off the maximum.</summary>
        public float MaxStamina => Mathf.Clamp01(1f - DisplaySum);

        public float Get(CharacterAfflictions.STATUSTYPE t) => status[(int)t];

        private void Awake()
        {
            brain = GetComponent<CatBrain>();
            item  = GetComponent<Item>();
        }

        /// <summary>Weight is applied even with needs turned off or while the cat is invincible.</summary>
        public void Add(CharacterAfflictions.STATUSTYPE t, float amount)
        {
            // Weight passes every gate except the next one. A zero or negative amount never
            // changes a status here; lowering goes through Sub.
            if (!Plugin.CatNeeds.Value && t != CharacterAfflictions.STATUSTYPE.Weight) return;
            if (amount <= 0f) return;
            if (invincible && t != CharacterAfflictions.STATUSTYPE.Weight) return;
            // Cold and hot cancel: whichever of them the cat is carrying takes the incoming amount off first,
            // and anything over is what then shows.
            if (t == CharacterAfflictions.STATUSTYPE.Hot || t == CharacterAfflictions.STATUSTYPE.Cold)
            {
                int opposite = t == CharacterAfflictions.STATUSTYPE.Hot ? (int)CharacterAfflictions.STATUSTYPE.Cold : (int)CharacterAfflictions.STATUSTYPE.Hot;
                // With Cold at 0.3, adding Hot 0.5 clears Cold and leaves Hot +0.2. Adding Hot 0.2
                // only lowers Cold to 0.1.
                float off    = Mathf.Min(status[opposite], amount);
                status[opposite] -= off;
                amount           -= off;
                if (amount <= 0f) return;
            }
            // Set only when something actually rose, so a fully cancelled amount does not restart
            // the recovery cooldown.
            lastAdded[(int)t] = Time.time;
            if (t == CharacterAfflictions.STATUSTYPE.Drowsy)
            {
                // Item drowsiness builds in itemDrowsy. Tick rewrites the status every tick as the
                // larger of this and fatigue.
                itemDrowsy        = Mathf.Clamp01(itemDrowsy + amount);
                status[(int)t]    = Mathf.Max(status[(int)t], itemDrowsy);
                return;
            }
            status[(int)t] = Mathf.Clamp(status[(int)t] + amount, 0f, 1f);
        }

        public void Sub(CharacterAfflictions.STATUSTYPE t, float amount)
        {
            // Shedding drowsiness also gives the brain that much energy, capped at 1.
            if (t == CharacterAfflictions.STATUSTYPE.Drowsy)
            {
                itemDrowsy = Mathf.Max(0f, itemDrowsy - amount);
                if (brain != null) brain.energy = Mathf.Min(1f, brain.energy + amount);
            }
            // Never below 0. Sub is not gated by needs or invincibility.
            status[(int)t] = Mathf.Max(0f, status[(int)t] - amount);
        }

        /// <summary>True if the cat has at least half of the asked amount left, which is then drained.</summary>
        public bool UseStamina(float amount)
        {
            if (InfiniteStamina) return true;
            // Half is enough: with 0.1 of stamina and extra together, a 0.2 cost still succeeds
            // and empties the bar.
            if (stamina + extraStamina < amount * 0.5f) return false;
            Drain(amount);
            return true;
        }

        /// <summary>Spends from the extra stamina first, then from the bar.</summary>
        private void Drain(float amount)
        {
            // With extra 0.1 and a cost of 0.3, extra goes to 0 and the bar loses 0.2, never
            // dropping below 0.
            float useExtra = Mathf.Min(extraStamina, amount);
            extraStamina -= useExtra;
            stamina       = Mathf.Max(0f, stamina - (amount - useExtra));
        }

        // ------------------------------------------------------------------ food

        /// <summary>The stamina bar plus the extra stamina on top of it.</summary>
        public float TotalStamina => stamina + extraStamina;

        /// <summary>Applies a food's recipe: cures, clears, instant status changes, healing, the random mix,
        /// extra stamina and the timed effects.</summary>
        public void ApplyFood(FoodEffects fx)
        {
            // Cures and clears come first, so the instant changes, healing and random mix that
            // follow act on a cleared cat.
            if (fx.cureAll)
            {
                for (int i = 0; i < status.Length; i++)
                    if (i != (int)CharacterAfflictions.STATUSTYPE.Weight) status[i] = 0f;
                // Every status-over-time effect goes, healing ones included.
                effects.RemoveAll(e => e.kind == CatEffect.StatusOverTime);
                itemDrowsy = 0f;
            }
            if (fx.clearAll || fx.chaos) ClearAll();
            // Positive entries pass Add's needs and invincibility gates; negative ones go through
            // Sub.
            for (int i = 0; i < fx.instant.Length && i < status.Length; i++)
            {
                float v = fx.instant[i];
                if (v > 0f) Add((CharacterAfflictions.STATUSTYPE)i, v);
                else if (v < 0f) Sub((CharacterAfflictions.STATUSTYPE)i, -v);
            }
            // Read without a length check, so fx.instant must reach the Poison index.
            if (fx.instant[(int)CharacterAfflictions.STATUSTYPE.Poison] < 0f) // an antidote also stops poison over time
                effects.RemoveAll(e => e.kind == CatEffect.StatusOverTime && (int)e.a == (int)CharacterAfflictions.STATUSTYPE.Poison);
            if (fx.healAll > 0f)
            {
                float heal = fx.healAll;
                // One heal budget is spent in this order. Heal 0.3 with Injury 0.2 and Poison 0.4
                // leaves Injury 0 and Poison 0.3.
                foreach (var t in new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison,
                                          CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Drowsy })
                {
                    float off = Mathf.Min(status[(int)t], heal);
                    if (off > 0f) { Sub(t, off); heal -= off; }
                    if (heal <= 0f) break;
                }
            }
            // Chaos sets extraStamina outright; the food's own extra stamina is added after it.
            if (fx.chaos) Chaos(fx);
            if (fx.extraStamina > 0f) extraStamina = Mathf.Clamp01(extraStamina + fx.extraStamina);
            foreach (var effect in fx.timed) StartEffect(Clone(effect));

            // Recalculated before syncing, so the flags sent match the new effects.
            RecalcEffects();
            Sync(null, true);
            brain?.SaveNow();
        }

        /// <summary>Clears ailments and effects, refills stamina and leaves the cat a little hungry.</summary>
        public void ReviveFresh()
        {
            ClearAll();
            effects.Clear();
            RecalcEffects();
            extraStamina = 0f;
            stamina      = 1f;
            // Set directly, so it applies even with needs turned off.
            status[(int)CharacterAfflictions.STATUSTYPE.Hunger] = 0.2f;
            passedOut = false;
            Sync(null, true);
            brain?.SaveNow();
        }

        private void ClearAll()
        {
            foreach (var t in Shown)
                if (t != CharacterAfflictions.STATUSTYPE.Weight) status[(int)t] = 0f;    // weight stays, it comes from what is carried
            itemDrowsy = 0f;
        }

        /// <summary>A random mix of cold, hot, poison, drowsy, injury and hunger: the total is drawn from a
        /// normal curve and each entry takes a random share of what is left. Hot and cold exclude each other.
        /// Extra stamina is drawn the same way.</summary>
        private void Chaos(FoodEffects fx)
        {
            var pool             = new List<CharacterAfflictions.STATUSTYPE>
                { CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Poison,
                  CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger };
            // Clamped to 0..1 after the draw.
            float total          = Mathf.Clamp(Util.GenerateNormalDistribution(fx.chaosAvg, fx.chaosSd), 0f, 1f);
            float left           = total;
            // Draws under 0.025 are skipped without shrinking the pool, so the 64-step cap bounds
            // the loop. The mix stops once 0.05 or less is left.
            for (int i = 0; left > 0.05f && pool.Count > 0 && i < 64; i++)
            {
                int idx          = Random.Range(0, pool.Count);
                var pick         = pool[idx];
                // The last entry in the pool takes all that is left. Others draw a share of the
                // total centred on 0.3 of it; a negative draw is skipped.
                float amt        = pool.Count == 1 ? left : total * Util.GenerateNormalDistribution(0.3f, 0.5f);
                amt              = Mathf.Min(amt, left);
                if (amt < 0.025f) continue;
                bool was         = invincible;            // invincibility does not shield from the mix
                invincible       = false;
                Add(pick, amt);
                // Add's needs gate still applies.
                invincible       = was;
                pool.RemoveAt(idx);
                if (pick == CharacterAfflictions.STATUSTYPE.Hot)   pool.Remove(CharacterAfflictions.STATUSTYPE.Cold);
                if (pick == CharacterAfflictions.STATUSTYPE.Cold)  pool.Remove(CharacterAfflictions.STATUSTYPE.Hot);
                left            -= amt;
            }
            // Replaces any extra stamina the cat had.
            extraStamina = Mathf.Clamp(Util.GenerateNormalDistribution(fx.chaosBonusAvg, fx.chaosBonusSd), 0f, 1f);
        }

        /// <summary>
        /// A fresh copy with remaining reset to its duration. onEnd is shared, not copied, and is
        /// cloned again when it starts.
        /// </summary>
        private static TimedEffect Clone(TimedEffect t) => t == null ? null : new TimedEffect
        {
            kind = t.kind, a = t.a, b = t.b, duration = t.duration, delay = t.delay,
            drowsyOnEnd = t.drowsyOnEnd, onEnd = t.onEnd, remaining = t.duration,
        };

        private void StartEffect(TimedEffect t)
        {
            if (t == null) return;
            // The energy effects stack on another already running: they extend together, to
            // whichever runs longer, stronger and sleepier, rather than one replacing the other
            // - except one still waiting in its delay, which the new one does not join.
            if (t.kind != CatEffect.StatusOverTime)
            {
                foreach (var e in effects)
                {
                    // Status-over-time effects never merge. Otherwise the first running effect of
                    // the same kind absorbs the new one.
                    if (e.kind != t.kind || e.delay > 0f) continue;
                    e.remaining   = Mathf.Max(e.remaining, t.duration);
                    e.a           = Mathf.Max(e.a, t.a);
                    e.b           = Mathf.Max(e.b, t.b);
                    // Crashes add up: two doses each ending with 0.2 drowsiness end with 0.4.
                    e.drowsyOnEnd += t.drowsyOnEnd;
                    if (t.onEnd != null) e.onEnd = e.onEnd == null ? t.onEnd : Extend(e.onEnd, t.onEnd);
                    return;
                }
            }
            effects.Add(t);
        }

        private static TimedEffect Extend(TimedEffect a, TimedEffect b)
        {
            // The existing after-effect is lengthened by the new one's duration. 10 s plus 5 s
            // gives one 15 s after-effect at the first one's strength.
            var extended = Clone(a);
            extended.duration += b.duration;
            return extended;
        }

        /// <summary>What the active effects do to speed and climbing, and whether stamina is unlimited now.</summary>
        private void RecalcEffects()
        {
            // Rebuilt from scratch each time. Delayed effects count for nothing until their delay
            // is over.
            InfiniteStamina = false;
            noHunger = sunscreen = invincible = noPoisonHeal = false;
            MoveMul = ClimbMul = ClimbStaminaMul = 1f;
            LowGrav = 0f;
            bool speed = false;
            foreach (var e in effects)
            {
                if (e.delay > 0f) continue;
                switch (e.kind)
                {
                    case CatEffect.InfiniteStamina:  InfiniteStamina = true; break;
                    // Speeds add: two with a of 0.5 give a MoveMul of 2, inside the 0.3 to 3
                    // clamp.
                    case CatEffect.Speed:            MoveMul += e.a; ClimbMul += e.b; speed = true; break;
                    case CatEffect.NoHunger:         noHunger = true; break;
                    case CatEffect.Sunscreen:        sunscreen = true; break;
                    case CatEffect.Invincible:       invincible = true; break;
                    case CatEffect.PreventPoisonHeal: noPoisonHeal = true; break;
                    case CatEffect.LowGravity:       LowGrav = Mathf.Max(LowGrav, e.a); break;
                    // The lowest multiplier, the strongest chalk, wins.
                    case CatEffect.ClimbingChalk:    ClimbStaminaMul = Mathf.Min(ClimbStaminaMul, e.a); break;
                }
            }
            MoveMul  = Mathf.Clamp(MoveMul, 0.3f, 3f);
            ClimbMul = Mathf.Clamp(ClimbMul, 0.3f, 3f);
            Wired    = InfiniteStamina || speed;
        }

        /// <summary>Counts the active timed effects down, applying each one's ticks and removing finished ones.</summary>
        private void TickEffects(float dt)
        {
            bool changed = false;
            // Backwards so RemoveAt skips nothing. An onEnd started here is appended past i and
            // first ticks next frame.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                var e = effects[i];
                // Time spent in delay does not count against remaining. The end of the delay makes
                // RecalcEffects include the effect.
                if (e.delay > 0f) { e.delay -= dt; if (e.delay <= 0f) changed = true; continue; }
                // The last tick uses only what remained, so an effect never does more than its
                // duration's worth.
                float used = Mathf.Min(dt, e.remaining);
                switch (e.kind)
                {
                    case CatEffect.StatusOverTime: {
                        // For this kind, a holds the status index and b the rate per second. A
                        // negative b lowers the status.
                        var type = (CharacterAfflictions.STATUSTYPE)(int)e.a;
                        float v = e.b * used;
                        if (v > 0f) Add(type, v); else Sub(type, -v);
                        break; }
                    // Speed burns off drowsiness at 1 per second, giving energy through Sub.
                    case CatEffect.Speed: Sub(CharacterAfflictions.STATUSTYPE.Drowsy, used); break;
                    // a is spread evenly over the duration: 0.6 over 20 s drains 0.03 per second.
                    case CatEffect.Exhaustion: if (e.duration > 0f) Drain(e.a / e.duration * used); break;
                }
                e.remaining -= used;
                if (e.remaining > 0f) continue;
                effects.RemoveAt(i);
                changed = true;
                if (e.drowsyOnEnd > 0f) Add(CharacterAfflictions.STATUSTYPE.Drowsy, e.drowsyOnEnd);
                if (e.onEnd != null) StartEffect(Clone(e.onEnd));
                Plugin.D($"Cat '{brain.DisplayName}' effect {e.kind} wore off");
            }
            if (changed) { RecalcEffects(); Sync(null, true); }
            // Unlimited stamina keeps the bar at whatever the statuses leave.
            if (InfiniteStamina) stamina = MaxStamina;
        }

        /// <summary>Injury for the impact speed of a landing: nothing below 11 m/s, 0.035 per m/s above that,
        /// at most 0.6.</summary>
        public void FallDamage(float impactSpeed)
        {
            // For example, 20 m/s gives 9 × 0.035 = 0.315. The 0.6 cap is reached at about 28.1
            // m/s, and the sound plays above about 12.4 m/s.
            if (impactSpeed < 11f) return;
            float dmg = Mathf.Clamp((impactSpeed - 11f) * 0.035f, 0f, 0.6f);
            Add(CharacterAfflictions.STATUSTYPE.Injury, dmg);
            Plugin.D($"Cat '{brain.DisplayName}' fall damage {dmg:F2} (impact {impactSpeed:F1} m/s)");
            if (dmg > 0.05f) brain.Voice(CatSound.Surprised);
        }

        // ------------------------------------------------------------------ ticking

        public void Tick(float dt)
        {
            // Only the owner runs needs; other clients get the results through RPC_Vitals.
            if (!photonView.IsMine) return;
            // Effects loaded before this client owned the cat are applied on its first owned tick.
            if (!ownedTick) { ownedTick = true; RecalcEffects(); }

            Vector3 pos    = transform.position;
            bool onGround  = item.itemState == ItemState.Ground;
            // Being asleep also stops hunger and lets injury heal below.
            bool asleep    = brain.sleeping || passedOut;

            // Timed effects.
            TickEffects(dt);

            // Hunger builds while the cat is up and about.
            if (!asleep && !noHunger) Add(CharacterAfflictions.STATUSTYPE.Hunger, dt * 0.0005f * Ascents.hungerRateMultiplier);

            // Cold: at night on the lower part of the mountain, when the ascent has night cold.
            DayNightManager dayc = DayNightManager.instance;
            // Scaled by darkness: at isDay 0.2 the rate is 0.8 × nightColdRate. Applies only
            // before progress point 3.
            if (Ascents.isNightCold && Singleton<MountainProgressHandler>.Instance != null && Singleton<MountainProgressHandler>.Instance.maxProgressPointReached < 3
                && dayc != null && dayc.isDay < 0.5f)
                Add(CharacterAfflictions.STATUSTYPE.Cold, dt * (1f - dayc.isDay) * Ascents.nightColdRate);

            // Fog: below the fog plane, or outside the fog sphere. The lookups are cached and refreshed every 10 s.
            if (Time.time > s_fogScan)
            {
                s_fog        = FindAnyObjectByType<Fog>();
                s_fogSphere  = FindAnyObjectByType<FogSphere>();
                s_fogScan    = Time.time + 10f;
            }
            if (s_fog != null && s_fog.isActiveAndEnabled && pos.y < s_fog.transform.position.y)
                Add(CharacterAfflictions.STATUSTYPE.Cold, dt * s_fog.amount);
            FogSphere sphere = s_fogSphere;
            // Outside the sphere's current radius the cat cools at 0.0105 per second.
            if (sphere != null && Mathf.Approximately(sphere.ENABLE, 1f) && Vector3.Distance(sphere.fogPoint, pos) > sphere.currentSize)
                Add(CharacterAfflictions.STATUSTYPE.Cold, dt * 0.0105f);

            // Wind chill zone.
            WindChillZone chill = WindChillZone.instance;
            // Ramps up over the zone's first 5 s, where hasBeenActiveFor × 0.2 reaches 1.
            if (chill != null && chill.windActive && chill.windZoneBounds.Contains(pos))
                Add(chill.statusType, chill.statusApplicationPerSecond * dt * Mathf.Clamp01(chill.hasBeenActiveFor * 0.2f));

            // Heat: the hot sun with a clear line to the cat, checked every half second unless sunscreen is on,
            // and lava, stronger the closer the cat is to it.
            hotSunTick += dt;
            // While sunscreen is on the timer keeps growing, so the first check after it wears off
            // comes at once.
            if (hotSunTick > 0.5f && !sunscreen)
            {
                hotSunTick = 0f;
                if (Time.time > s_hotSunScan)
                {
                    s_hotSuns    = new List<HotSun>(FindObjectsByType<HotSun>(FindObjectsSortMode.None));
                    s_hotSunScan = Time.time + 10f;
                }
                foreach (HotSun hs in s_hotSuns)
                {
                    if (hs == null || !hs.bounds.Contains(pos) || DayNightManager.instance == null || DayNightManager.instance.sun == null || DayNightManager.instance.sun.intensity < 5f) continue;
                    Transform sun = DayNightManager.instance.sun.transform;
                    // Casts from 1000 m back along the sun's direction to just above the cat.
                    // Hitting nothing, or only the cat's own hierarchy, means it is in sunlight.
                    var blocked = HelperFunctions.LineCheck(pos + Vector3.up * 0.2f + sun.forward * -1000f,
                                                           pos + Vector3.up * 0.2f, HelperFunctions.LayerType.Default, 0f, QueryTriggerInteraction.Ignore);
                    // 0.5 × amount per check at two checks a second comes to about hs.amount per
                    // second.
                    if (blocked.transform == null || blocked.transform.root == transform.root)
                        Add(CharacterAfflictions.STATUSTYPE.Hot, hs.amount * 0.5f);
                }
            }
            if (Time.time > s_lavaScan) { s_lavas = new List<Lava>(FindObjectsByType<Lava>(FindObjectsSortMode.None)); s_lavaScan = Time.time + 10f; }
            foreach (Lava lava in s_lavas)
            {
                if (lava == null || lava.OutsideBounds(pos)) continue;
                float d = pos.y - lava.transform.position.y;
                // d is the height over the lava, and heat falls off linearly to 0 at lava.height.
                // Halfway up it is dt × heat × 1.5; at or under the surface, dt × heat × 3.
                if (d < lava.height) Add(CharacterAfflictions.STATUSTYPE.Hot, dt * lava.heat * 1.5f * (1f - Mathf.Clamp01(d / lava.height)) * 2f);
            }

            // Warming up: a lit campfire within 5 m, sleeping on the ground next to a scout, being held
            // or perched. Otherwise cold wears off slowly in daylight.
            bool warm = NearLitCampfire(pos, 5f);
            // Only a cat sleeping on the ground warms from a scout within 1.4 m.
            if (!warm && onGround && brain.sleeping) warm = NearScout(pos, 1.4f);
            if (item.itemState == ItemState.Held || brain.Perched) warm = true;
            // Warmth clears a full cold bar in 50 s; daylight alone takes 500 s.
            if (warm) Sub(CharacterAfflictions.STATUSTYPE.Cold, dt * 0.02f);
            else if (DayNightManager.instance != null && DayNightManager.instance.isDay > 0.6f) Sub(CharacterAfflictions.STATUSTYPE.Cold, dt * 0.002f);

            // Slow recovery after exposure/poison/fatigue ends (same idea as CharacterAfflictions).
            CharacterAfflictions local = Character.localCharacter != null ? Character.localCharacter.refs.afflictions : null;
            // With a local character, the player's own rates and cooldowns are used. Without one,
            // the fallbacks have no cooldown.
            Recover(CharacterAfflictions.STATUSTYPE.Hot,    local != null ? local.hotReductionPerSecond    : 0.01f,  local != null ? local.hotReductionCooldown    : 0f, dt);
            if (!noPoisonHeal)
                Recover(CharacterAfflictions.STATUSTYPE.Poison, local != null ? local.poisonReductionPerSecond : 0.004f, local != null ? local.poisonReductionCooldown : 0f, dt);

            // itemDrowsy wears off only once the drowsy cooldown has passed since it last rose.
            if (itemDrowsy > 0f && Time.time - lastAdded[(int)CharacterAfflictions.STATUSTYPE.Drowsy] > (local != null ? local.drowsyReductionCooldown : 0f))
                itemDrowsy      = Mathf.Max(0f, itemDrowsy - dt * (local != null ? local.drowsyReductionPerSecond : 0.005f));

            // Sleeping heals injury
            if (asleep) Sub(CharacterAfflictions.STATUSTYPE.Injury, dt * 0.003f);

            // Fatigue is 0 at energy 0.3 or more and 0.25 at energy 0, so energy 0.15 gives 0.125.
            // There is none while Wired.
            float fatigue            = Plugin.CatNeeds.Value && !Wired ? Mathf.Clamp01((0.3f - brain.energy) / 0.3f) * 0.25f : 0f;
            // Rewritten every tick, overriding anything Add or Sub wrote to it.
            status[(int)CharacterAfflictions.STATUSTYPE.Drowsy] = Plugin.CatNeeds.Value ? Mathf.Max(fatigue, itemDrowsy) : 0f;
            // 0.025 per unit carried, full at 40.
            status[(int)CharacterAfflictions.STATUSTYPE.Weight] = Mathf.Clamp01(brain.carriedWeight * 0.025f);

            // Stamina refills unless the cat is climbing, up to what the shown statuses leave of the bar.
            if (!brain.climbing) stamina += dt * 0.25f;
            if (InfiniteStamina) stamina = 1f;
            // Refilling at 0.25 per second takes 4 s from empty.
            stamina = Mathf.Min(stamina, MaxStamina);

            // Passing out when the bars are full, coming to once they have dropped below 0.85.
            if (!passedOut && DisplaySum >= 0.99f && Plugin.CatNeeds.Value) SetPassedOut(true);
            else if (passedOut && DisplaySum < 0.85f)              SetPassedOut(false);

            syncTimer -= dt;
            // Every 0.5 s, skipped inside Sync when nothing changed.
            if (syncTimer <= 0f) { syncTimer = 0.5f; Sync(null, false); }
        }

        private void Recover(CharacterAfflictions.STATUSTYPE t, float perSec, float cooldown, float dt)
        {
            // Recovery waits until cooldown seconds have passed since the status last rose.
            if (status[(int)t] > 0f && Time.time - lastAdded[(int)t] > cooldown) Sub(t, perSec * dt);
        }

        /// <summary>Whether a lit campfire is within r; the campfires are looked up again every 5 s.</summary>
        private static bool NearLitCampfire(Vector3 p, float r)
        {
            if (Time.time > s_fireScan) { s_fires = FindObjectsByType<Campfire>(FindObjectsSortMode.None); s_fireScan = Time.time + 5f; }
            foreach (Campfire c in s_fires)
                if (c != null && c.Lit && (c.transform.position - p).sqrMagnitude < r * r) return true;
            return false;
        }

        private static bool NearScout(Vector3 p, float r)
        {
            // Any living character counts, the local one included.
            foreach (Character c in Character.AllCharacters)
                if (c != null && !c.data.dead && (c.Center - p).sqrMagnitude < r * r) return true;
            return false;
        }

        /// <summary>Tells the brain the cat passed out or came to, and syncs at once.</summary>
        private void SetPassedOut(bool v)
        {
            passedOut = v;
            Plugin.D($"Cat '{brain.DisplayName}' passedOut={v} (sum {Sum:F2}, as displayed {DisplaySum:F2})");
            if (v) brain.OnPassedOut(); else brain.OnRevived();
            Sync(null, true);
        }

        // ------------------------------------------------------------------ network

        private void Sync(Photon.Realtime.Player to, bool force)
        {
            if (!PhotonNetwork.InRoom) return;                                  // nothing to sync to when solo
            // Layout: one byte per Shown status in Shown order, then stamina, passed out, extra
            // stamina and a flag byte (1 infinite stamina, 2 wired). RPC_Vitals reads the same
            // layout.
            var b = new byte[Shown.Length + 4];
            // For example, 0.5 is sent as 128 and reads back as about 0.502.
            for (int i = 0; i < Shown.Length; i++) b[i] = (byte)Mathf.RoundToInt(status[(int)Shown[i]] * 255f);     // quantised to a byte each
            b[Shown.Length]     = (byte)Mathf.RoundToInt(Mathf.Clamp01(stamina) * 255f);
            b[Shown.Length + 1] = (byte)(passedOut ? 1 : 0);
            b[Shown.Length + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp01(extraStamina) * 255f);
            b[Shown.Length + 3] = (byte)((InfiniteStamina ? 1 : 0) | (Wired ? 2 : 0));
            // An unchanged cat is not re-sent on the half-second timer: a cat sits in one place a lot of
            // the time, and the same bytes again every half second for every cat, to everyone, is
            // pure noise.
            if (!force && to == null && lastSent != null && b.SequenceEqual(lastSent)) return;
            // Only broadcasts update lastSent; a send to one player leaves the repeat check alone.
            if (to == null) lastSent = b;
            if (to != null) photonView.RPC(nameof(RPC_Vitals), to, (object)b);
            else            photonView.RPC(nameof(RPC_Vitals), RpcTarget.Others, (object)b);
        }

        /// <summary>Sends the current vitals to one player.</summary>
        public void SendTo(Photon.Realtime.Player p) => Sync(p, true);

        [PunRPC]
        private void RPC_Vitals(byte[] b)
        {
            // Shorter arrays are dropped whole.
            if (b == null || b.Length < Shown.Length + 4) return;
            // Mirrors receive no effects, only these values and flags.
            for (int i = 0; i < Shown.Length; i++) status[(int)Shown[i]] = b[i] / 255f;
            stamina      = b[Shown.Length]     / 255f;
            extraStamina = b[Shown.Length + 2] / 255f;
            InfiniteStamina    = (b[Shown.Length + 3] & 1) != 0;
            Wired        = (b[Shown.Length + 3] & 2) != 0;
            bool passedOutNow    = b[Shown.Length + 1] != 0;
            // The brain is told only on a change.
            if (passedOutNow != passedOut)
            {
                passedOut = passedOutNow;
                if (passedOutNow) brain.OnPassedOut(); else brain.OnRevived();
            }
        }

        // ------------------------------------------------------------------ persistence

        public void SaveTo(ItemInstanceData d)
        {
            // Only the longest running InfiniteStamina and Speed effects are saved. Other kinds
            // and delayed effects are lost on reload.
            for (int i = 0; i < Shown.Length; i++) CatData.SetStatus(d, i, status[(int)Shown[i]]);
            CatData.SetStamina(d, stamina);
            float infLeft = 0f, infCrash = 0f, spdLeft = 0f, spdA = 0f, spdCrash = 0f, spdB = 0f;
            foreach (var e in effects)
            {
                if (e.delay > 0f) continue;
                if (e.kind == CatEffect.InfiniteStamina && e.remaining > infLeft)
                {
                    infLeft  = e.remaining;
                    // The crash folds drowsyOnEnd and a drowsy-over-time after-effect into one
                    // amount. 0.1 plus 0.01 per second for 20 s saves as 0.3.
                    infCrash = e.drowsyOnEnd + (e.onEnd != null && e.onEnd.kind == CatEffect.StatusOverTime
                               && (int)e.onEnd.a == (int)CharacterAfflictions.STATUSTYPE.Drowsy ? e.onEnd.b * e.onEnd.duration : 0f);
                }
                if (e.kind == CatEffect.Speed && e.remaining > spdLeft)
                { spdLeft = e.remaining; spdA = e.a; spdB = e.b; spdCrash = e.drowsyOnEnd; }
            }
            // Owner only: the effects are only run on the owner's client.
            if (photonView.IsMine) CatData.SetEffects(d, extraStamina, itemDrowsy, infLeft, infCrash, spdLeft, spdA, spdB, spdCrash);
        }

        public void LoadFrom(ItemInstanceData d)
        {
            for (int i = 0; i < Shown.Length; i++) status[(int)Shown[i]] = CatData.GetStatus(d, i);
            stamina = CatData.Stamina(d);
            CatData.GetEffects(d, out extraStamina, out itemDrowsy,
                               out float infLeft, out float infCrash, out float spdLeft, out float spdA, out float spdB, out float spdCrash);
            effects.Clear();
            // Rebuilt without after-effects, so the saved crash lands all at once as drowsyOnEnd.
            if (infLeft > 0f) effects.Add(new TimedEffect { kind = CatEffect.InfiniteStamina, duration = infLeft, remaining = infLeft, drowsyOnEnd = infCrash });
            if (spdLeft > 0f) effects.Add(new TimedEffect { kind = CatEffect.Speed, a = spdA, b = spdB, duration = spdLeft, remaining = spdLeft, drowsyOnEnd = spdCrash });
            // Elsewhere RecalcEffects waits for the first owned Tick.
            if (photonView.IsMine) RecalcEffects();
            // Set from the loaded values without telling the brain.
            passedOut          = DisplaySum >= 0.99f && Plugin.CatNeeds.Value;
        }

        // ------------------------------------------------------------------ hot sun / lava lookups cached, rebuilt every 10 s; campfires every 5 s.
        private static List<HotSun>  s_hotSuns;
        /// <summary>
        /// All cats share these caches.
        /// </summary>
        private static float         s_hotSunScan;
        private static List<Lava>    s_lavas;
        private static float         s_lavaScan;
        private static Campfire[]    s_fires     = System.Array.Empty<Campfire>();
        private static float         s_fireScan;

        // The scene's fog objects, looked up again every 10 s.
        private static Fog       s_fog;
        private static FogSphere s_fogSphere;
        private static float     s_fogScan;

        // The least a status that is present counts for on the bars.
        public const float MinSegFrac = CatHud.MinSeg / CatHud.BaseW;
    }
}
