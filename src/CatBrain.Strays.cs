/*
 * Runs a wild (stray) cat and holds the shared state, lookup tables and per-cat fields that the
 * rest of the cat's behaviour reads. ThinkStray picks one action per tick by priority: passed out,
 * lured by food, fleeing, returning home, then idling. RescueStray turns the stray into a player's
 * cat and broadcasts the change. StraySpotting logs the sighting in the local journal. LeaveTrail
 * puts a cat back on the ground after a rope or vine and hands it to Follow mode.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace PeakCats
{
    partial class CatBrain : ItemComponent
    {
        float nextHunt = -1f;
        float envSpeedMul = 1f;
        public int lookViewId = -1;
        public float energy = 1f;
        public float age = 1f;
        public int typeId = -1;
        public string catName = "";
        public int ownerActor = -1;
        public bool grounded = true;
        int appliedCollar = -1;
        int highlightDirtyFrame = -1;
        float sizedAge = -1f;
        readonly Dictionary<Item, float> foodIgnoredUntil = new();
        float followBest = float.MaxValue;
        float climbProgressBest = float.MaxValue;
        Vector3 groundNormal = Vector3.up;
        bool nearCached = true;
        float lastGroundContact = -99f;
        float leapedAt = -99f;   // the last leap across a gap: it flies as launched, undriven
        Vector3 contactNormal = Vector3.up;
        int dnType = -2, dnWarrior = -1, dnStage = -2;
        float clanRoleAt = -1f;
        public int perchActor = -1;
        readonly Dictionary<Renderer, (Material[], ShadowCastingMode)> soulSaved = new();

        /// <summary>
        /// RoleNames, RoleBlurbs and RoleClanNames are parallel five-entry tables indexed by the
        /// same role number, with index 0 meaning no role.
        /// </summary>
        public static readonly string[] RoleNames = { "None", "Hunter", "Medic", "Scout", "Cozy" };
        public static readonly string[] RoleBlurbs =
        {
            "No job - just a very good cat.",
            "Catches you something to eat every few minutes.",
            "Stay close and it slowly heals your injuries and poison.",
            "Sniffs out unopened luggage nearby and leads you to it.",
            "Stay close and it keeps you warm in the cold."
        };
        public static readonly string[] RoleClanNames = { "None", "Hunter", "Medicine cat", "Pathfinder", "Den-mother" };

        /// <summary>
        /// Static, so one set is shared by every cat instance rather than kept per cat.
        /// </summary>
        static readonly HashSet<int> s_scoutedLuggage = new();

        /// <summary>
        /// A static registry of cats; readers such as CatCarryOver.Arrived skip null entries in it.
        /// </summary>
        public static readonly List<CatBrain> All = new();

        /// <summary>
        /// A fixed buffer of eight hits shared by all cats.
        /// </summary>
        static readonly RaycastHit[] s_hits = new RaycastHit[8];
        static Campfire[] s_fires = { };
        static int s_characterLayer = -2;

        public static readonly string[] WarriorSuffixes =
            { "heart", "storm", "fur", "pelt", "claw", "tail", "whisker", "flight", "song", "frost", "leaf", "stripe", "fang", "shade", "breeze", "wing" };

        static readonly Dictionary<RespawnChest, Bounds> s_statueBounds = new();

        enum Block
        {
            None,
            Wall,
            Ledge,
            Cliff,
            Steep,
            Water
        }

        enum Social : byte
        {
            None,
            Sniff,
            Groom,
            Play,
            Chase,
            Cuddle
        }

        /// <summary>Puts the cat back on the ground after it left a rope or vine, facing whoever it follows.</summary>
        void LeaveTrail(Vector3 ground, string what)
        {
            Plugin.D($"Cat '{DisplayName}' {what} the rope/vine");
            // The trail and the climb are both ended before the cat is placed, so neither one can
            // move it again after the teleport.
            EndTrail();
            StopClimbing();
            // Rigidbody and transform are both set so that physics and rendering agree within the
            // same frame, and velocity is cleared so no climbing momentum carries over.
            rig.position = ground;
            transform.position = ground;
            rig.linearVelocity = Vector3.zero;
            // The facing is flattened to horizontal; if it is shorter than 0.1 units (sqrMagnitude
            // 0.01), world forward is used so LookRotation never gets a near-zero vector.
            Vector3 face = followTarget != null ? followTarget.Center - ground : transform.forward;
            face.y = 0f;
            rig.rotation = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward, Vector3.up);
            // The landing spot becomes the latest safe position.
            lastSafePos = ground;
            lastSafeTime = Time.time;
            // Asks the item to sync for the next ten frames so other clients pick up the jump in
            // position.
            item.ForceSyncForFrames(10);
            // The 9999 duration keeps Follow from timing out any time soon.
            SetMode(CatMode.Follow, 9999f);
        }

        /// <summary>
        /// Null-guards both the item and its data before asking CatData whether it is a stray.
        /// </summary>
        public bool IsStray => item != null && item.data != null && CatData.Stray(item.data);

        /// <summary>A wild cat keeps near where it was found, shies away from people, and only
        /// comes closer to someone holding food.</summary>
        void ThinkStray(float dt)
        {
            // The first tick fixes home where the stray stands; later ticks roam, flee and return
            // relative to that point.
            if (!strayHomeSet)
            {
                strayHome = transform.position;
                strayHomeSet = true;
            }
            // A stray is never left asleep, so the flag is cleared on every tick.
            if (sleeping)
            {
                sleeping = false;
            }
            // Passed out overrides everything else: the cat stops and no later branch runs.
            if (passedOut)
            {
                moveSpeed = 0f;
                return;
            }

            // Starting at 99 means anyone 99 units or more away never counts, and nearest stays
            // null when no living character is closer.
            Character nearest = null;
            float nearestDist = 99f;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data.dead)
                {
                    continue;
                }
                float dist = Vector3.Distance(c.Center, transform.position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = c;
                }
            }

            // Food only matters within 9 units; a food holder farther off falls through to the
            // flee check, and that check needs under 4.5, so it does nothing to them.
            bool tempting = nearest != null && nearest.data.currentItem != null && CatFood.IsEdible(nearest.data.currentItem);
            if (tempting && nearestDist < 9f)
            {
                lookViewId = nearest.photonView.ViewID;
                Vector3 toward = nearest.Center - transform.position;
                toward.y = 0f;
                // Within 1.7 horizontal units the cat stops, turns to face the person and sits;
                // the mode is set only when it isn't already Sit, so the 3 s timer isn't restarted
                // on every tick.
                if (toward.magnitude < 1.7f)
                {
                    moveSpeed = 0f;
                    if (toward.sqrMagnitude > 0.01f)
                    {
                        moveDir = toward.normalized;
                    }
                    if (mode != CatMode.Sit)
                    {
                        SetMode(CatMode.Sit, 3f);
                    }
                    return;
                }
                // Farther out it closes in through ChaseToy; if ChaseToy leaves toyChasing false,
                // the cat sits and waits instead.
                ChaseToy(nearest.Center, 1.5f, false);
                if (!toyChasing)
                {
                    moveSpeed = 0f;
                    if (mode != CatMode.Sit)
                    {
                        SetMode(CatMode.Sit, 3f);
                    }
                }
                else
                {
                    UpdateMovement(dt);
                }
                return;
            }

            // A person within 4.5 units with no food scares the cat, at most once per 1.5 s
            // because of strayFleeUntil.
            if (nearest != null && nearestDist < 4.5f && Time.time > strayFleeUntil)
            {
                Vector3 away = transform.position - nearest.Center;
                away.y = 0f;
                Vector3 toHome = strayHome - transform.position;
                toHome.y = 0f;
                // When the cat is over 10 units from home it flees toward home instead, so
                // repeated scares can't drive it far away.
                if (toHome.magnitude > 10f)
                {
                    away = toHome;
                }
                moveDir = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
                SetMode(CatMode.Trot, Random.Range(1.5f, 2.5f));
                strayFleeUntil = Time.time + 1.5f;
                // 40% of scares make a surprised sound.
                if (Random.value < 0.4f)
                {
                    Voice(CatSound.Surprised);
                }
                return;
            }

            Vector3 home = strayHome - transform.position;
            home.y = 0f;
            // Beyond 7 units from home the cat walks back, except during a Trot, so a flee already
            // in progress isn't cancelled.
            if (home.magnitude > 7f && mode != CatMode.Trot)
            {
                ChaseToy(strayHome, 1f, false);
                UpdateMovement(dt);
                return;
            }

            // When the mode timer runs out the roll splits 30% Loaf, 25% Groom, 25% Sit and 20%
            // Walk in a random direction; for example a roll of 0.6 gives Sit for 3 to 7 s.
            if (Time.time >= modeUntil)
            {
                float roll = Random.value;
                if (roll < 0.3f)
                {
                    SetMode(CatMode.Loaf, Random.Range(5f, 10f));
                }
                else if (roll < 0.55f)
                {
                    SetMode(CatMode.Groom, Random.Range(3f, 6f));
                }
                else if (roll < 0.8f)
                {
                    SetMode(CatMode.Sit, Random.Range(3f, 7f));
                }
                else
                {
                    moveDir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                    SetMode(CatMode.Walk, Random.Range(2f, 4f));
                }
            }
            UpdateMovement(dt);
        }

        /// <summary>The stray becomes the rescuer's cat, unless they already have as many as allowed.</summary>
        void RescueStray(Photon.Realtime.Player by)
        {
            // The biome is read before the stray data is changed below.
            Biome.BiomeType biome = CatData.StrayBiome(item.data);
            // At the per-player cap the cat stays wild, but the rescue is still sent so it reaches
            // the rescuer's journal.
            if (CatNet.OwnedBy(by.ActorNumber) >= Plugin.MaxCatsPerPlayer.Value)
            {
                CatNet.SendNoticeTo(by.ActorNumber,
                    $"The {Type.Blurb} trusts you now, but you already have {Plugin.MaxCatsPerPlayer.Value} cats. It's in your journal!");
                CatNet.SendRescued(by, typeId, biome);
                return;
            }
            // The stray flag is cleared and both the actor number and the uid are recorded as
            // owner before the state is saved.
            CatData.SetStray(item.data, 0);
            CatData.SetOwner(item.data, by.ActorNumber);
            CatData.SetOwnerUid(item.data, CatData.Uid(by));
            SaveState();
            // Broadcasts the changed instance data to every client, so each of them sees the cat
            // as owned.
            photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
            GetComponent<CatFx>()?.Burst();
            CatNet.SendRescued(by, typeId, biome);
            Plugin.Log.LogInfo("Wild cats: " + by.NickName + " rescued the " + Type.Blurb + ".");
        }

        void StraySpotting()
        {
            if (Time.time < nextStraySpot || !IsStray)
            {
                return;
            }
            // Checked at most once a second, and only on strays.
            nextStraySpot = Time.time + 1f;
            Character me = Character.localCharacter;
            // Each client judges only its own living character, within 12 units.
            if (me != null && !me.data.dead && Vector3.Distance(me.Center, transform.position) < 12f)
            {
                CatJournal.Spotted(typeId, CatTypes.BiomeName(CatData.StrayBiome(item.data)));
            }
        }
    }
}
