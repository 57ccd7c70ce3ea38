using Photon.Pun;
using UnityEngine;

namespace PeakCats
{
    internal partial class CatBrain : ItemComponent
    {
        /// <summary>The name shown for the cat: its own name, or its type's name when it
        /// has none. Once a warrior name is set, this becomes the Warriors-style form for
        /// the cat's current stage. Formatted once per change, not every frame.</summary>
        public string DisplayName
        {
            get
            {
                // warriorName is one-based, and 0 means none. A stage of -1 marks "plain name",
                // and the suffix index passed on is warriorName - 1.
                int stage = warriorName == 0 ? -1 : NameStage;
                // catName is compared by reference, not content, so assigning an equal string only
                // costs one extra format. A null cache forces the first format.
                if (dnCache == null || (object)dnFor != (object)catName || dnType != typeId
                    || dnWarrior != warriorName || dnStage != stage)
                {
                    dnFor = catName; dnType = typeId; dnWarrior = warriorName; dnStage = stage;
                    string who = string.IsNullOrEmpty(catName) ? Type.Name : catName;
                    dnCache = stage < 0 ? who : WarriorForm(who, stage, warriorName - 1);
                }
                return dnCache;
            }
        }

        /// <summary>A Warriors-style name with the first letter capitalized. A kitten gets
        /// "kit" and an apprentice gets "paw". After that, the name takes its chosen
        /// suffix, or "star" for the summit suffix.</summary>
        public static string WarriorForm(string plain, int stage, int suffix)
        {
            string name = plain.Trim();
            // A blank or whitespace-only name comes back unchanged and untrimmed, with no ending
            // added.
            if (name.Length == 0) return plain;
            name = char.ToUpperInvariant(name[0]) + name.Substring(1);
            // StarSuffix is tested before the clamp, so it is never folded into an ordinary
            // suffix. Any other out-of-range index clamps to the first or last entry.
            string ending = stage == 0 ? "kit" : stage == 1 ? "paw" : suffix == StarSuffix ? "star" : WarriorSuffixes[Mathf.Clamp(suffix, 0, WarriorSuffixes.Length - 1)];
            return name + ending;
        }

        /// <summary>The suffix for a cat: the star suffix for one that has summited,
        /// otherwise the plain hashed draw.</summary>
        public static int ChooseSuffix(int type, string name)
        {
            if (CatLooks.Summited(type, name)) return StarSuffix;
            return ChooseSuffixPlain(type, name);
        }

        /// <summary>The suffix drawn from a hash of the type and the trimmed, lower-cased
        /// name, so the same cat always gets the same one.</summary>
        public static int ChooseSuffixPlain(int type, string name)
        {
            string key = type + "|" + (name ?? "").Trim().ToLowerInvariant();
            // A 32-bit FNV-1a hash over the key. Unlike string.GetHashCode, it is stable across
            // runs and machines, so a cat keeps its suffix between sessions. The uint multiply
            // wraps on overflow.
            uint h = 2166136261;
            foreach (char c in key) { h ^= c; h *= 16777619; }
            return (int)(h % (uint)WarriorSuffixes.Length);
        }

        /// <summary>Leaps onto ground ahead that lies across a gap.</summary>
        private bool TryLeapGap()
        {
            // Only a grounded cat leaps, and the leap costs stamina.
            if (!grounded || vitals == null) return false;
            for (float d = 1.2f; d <= 2.6f; d += 0.35f)
            {
                Vector3 point = transform.position + moveDir * d + Vector3.up * 1.2f;
                RaycastHit hit;
                if (RaycastIgnoreSelf(point, Vector3.down, 2.4f, out hit) && hit.normal.y >= 0.6f)
                {
                    float rise = hit.point.y - transform.position.y;
                    if (rise <= 1f && rise >= -1.5f)
                    {
                        if (!vitals.UseStamina(0.02f)) return false;
                        // The upward speed grows with the rise. The horizontal speed is
                        // then set so the cat covers the gap within the flight time.
                        float up = 3.6f + Mathf.Max(0f, rise) * 1.5f;
                        // Flight time until the body comes back down to the landing height: t =
                        // (up + sqrt(up² − 2·g·rise)) / g. For a level gap, up is 3.6, so t = 7.2
                        // / 9.81 ≈ 0.73 s. The Max keeps the root real if the rise were ever out
                        // of reach.
                        float t = (up + Mathf.Sqrt(Mathf.Max(0.01f, up * up - 2f * 9.81f * rise))) / 9.81f;
                        // For example, a 2.6 m gap over 0.73 s gives about 3.6 m/s. The 0.2 s
                        // floor keeps the division bounded, and the clamp holds the speed to 2–6
                        // m/s.
                        float speed = Mathf.Clamp(d / Mathf.Max(0.2f, t), 2f, 6f);
                        rig.linearVelocity = moveDir * speed + Vector3.up * up;
                        leapedAt = Time.time;
                        Plugin.D($"Cat {base.photonView.ViewID} leaps a {d:F1} m gap");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Warps a following cat next to its target when it has fallen far
        /// behind or has stopped closing the gap.</summary>
        private void CatchUpCheck(float dt)
        {
            if (!Plugin.CatchUp.Value || (mode != CatMode.Follow && mode != CatMode.Climb) || followTarget == null
                || foodTarget != null || socialWith != null || toyChasing || Staying)
            { followBest = float.MaxValue; return; }
            Character target = followTarget;
            float gap = Vector3.Distance(target.Center, transform.position);
            // Only an improvement of more than 0.5 m counts as progress, so jitter around the same
            // distance doesn't keep resetting the stuck timer.
            if (gap < followBest - 0.5f) { followBest = gap; followBestTime = Time.time; }
            bool tooFar = gap > 30f;
            // Stuck means the cat is over 5 m away and has made no such progress for 10 s, or 16 s
            // while climbing.
            bool stuck = gap > 5f && Time.time - followBestTime > (climbing ? 16f : 10f);
            if (!tooFar && !stuck)                        return;
            // Only while the target stands on solid ground, and only onto a
            // walkable spot near them.
            if (!target.data.isGrounded || target.data.isClimbing
                || target.data.isRopeClimbing || target.data.dead) return;
            Vector3 spot = target.Center - Spread(target.data.lookDirection_Flat.normalized) * 1.3f + Vector3.up * 1.2f;
            RaycastHit hit;
            // The cast starts 1.2 m above the spot and reaches 4 m down. It only accepts surfaces
            // with normal.y of at least 0.55.
            if (!RaycastIgnoreSelf(spot, Vector3.down, 4f, out hit) || hit.normal.y < 0.55f) return;
            StopClimbing(); rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero;
            rig.position = hit.point + Vector3.up * 0.05f;
            rig.rotation = Quaternion.LookRotation(target.data.lookDirection_Flat.sqrMagnitude > 0.01f
                ? target.data.lookDirection_Flat : transform.forward, Vector3.up);
            item.ForceSyncForFrames(10);
            followBest = float.MaxValue; followBestTime = Time.time;
            // This is sent to all clients so every one plays the burst. Only the owner voices the
            // chirp (see RPC_CaughtUp).
            photonView.RPC(nameof(RPC_CaughtUp), RpcTarget.All);
            Plugin.D($"Cat '{DisplayName}' caught up with {target.characterName} ({(tooFar ? "too far" : "stuck")}, was {gap:F0} m away)");
        }

        [PunRPC]
        private void RPC_CaughtUp()
        {
            GetComponent<CatFx>()?.Burst();
            if (photonView.IsMine) Voice(CatSound.Chirp);
        }

        private void Hop(float height, bool allowDrop = false)
        {
            if (!grounded || vitals == null) return;
            // A hop goes straight over whatever is in front, so never hop toward a drop
            // unless the caller allows it.
            if (!allowDrop && DropHeight(moveDir) > 1.2f)
            {
                Plugin.D($"Cat {base.photonView.ViewID} refuses to hop: drop ahead");
                PickWanderDirOrSidestep();
                return;
            }
            // Count hops that got us nowhere.
            if (Time.time - lastHopTime < 3f && (transform.position - lastHopPos).sqrMagnitude < 0.09f) hopFails++;
            else hopFails = 0;
            lastHopPos = transform.position; lastHopTime = Time.time;
            // After repeated failed hops, climb instead, but only when the follow
            // target really is up there.
            if (hopFails >= 2 && followTarget != null && followTarget.Center.y > transform.position.y + 0.4f)
            {
                Plugin.D($"Cat {base.photonView.ViewID} hops are going nowhere - trying to climb instead");
                hopFails = 0;
                if (StartClimbing()) return;
            }
            // Hops cost stamina; without enough, the cat doesn't hop.
            if (!vitals.UseStamina(0.015f)) return;
            // Launch speed is sqrt(2·g·h) with a 0.2 m margin and a 0.3 m floor. A 0.5 m hop gives
            // sqrt(2·9.81·0.7) ≈ 3.7 m/s.
            float vel = Mathf.Sqrt(2f * 9.81f * Mathf.Max(0.3f, height + 0.2f));
            rig.AddForce(Vector3.up * vel + moveDir * 1.6f, ForceMode.VelocityChange);
            Plugin.D($"Cat {base.photonView.ViewID} hop {height:F2}m");
        }

        private bool StartClimbing()
        {
            if (climbing || vitals == null || vitals.TotalStamina < 0.05f || item.itemState != ItemState.Ground || Time.time < climbCooldown) return false;
            RaycastHit hit;
            // Without a surface, probing pauses for 1.5 s instead of repeating every tick.
            if (!FindClimbSurface(out hit)) { climbCooldown = Time.time + 1.5f; return false; }
            climbing = true;
            wallNormal = hit.normal;
            climbStart = Time.time;
            // Gravity stays off while climbing because FixedClimb holds the body. StopClimbing
            // turns it back on only in the Ground state.
            rig.useGravity = false;
            SetMode(CatMode.Climb, 9999f);
            lostWall = 0f;
            climbProgressBest = float.MaxValue;
            climbProgressTime = Time.time;
            if (followTarget == null) followTarget = OwnerCharacter();
            Plugin.D($"Cat {base.photonView.ViewID} starts climbing (stamina {vitals.stamina:F2}, wall normal {hit.normal:F2}, {hit.distance:F2} m away)");
            return true;
        }

        private void StopClimbing()
        {
            // The trail is ended even when the cat isn't climbing.
            EndTrail();
            if (!climbing) return;
            climbing = false;
            climbSpeed = 0;
            // The owning instance leaves Climb mode itself and sends the new state
            // to the others.
            if (base.photonView.IsMine && mode == CatMode.Climb)
            {
                mode = CatMode.Idle;
                modeUntil = Time.time + 0.5f;
            }
            if (rig != null && item.itemState == ItemState.Ground) rig.useGravity = true;
            if (base.photonView.IsMine) SendState(null);
        }

        private void ThinkClimb(float dt)
        {
            // A climb along a trail is handled separately.
            if (trail != null) { ThinkTrail(dt); return; }
            // Climbing drains stamina; once all of it is gone, the cat lets go.
            if (!vitals.UseStamina(dt * 0.009f * Mathf.Lerp(1.3f, 1f, age) * vitals.ClimbStaminaMul) && vitals.TotalStamina <= 0.005f)
            {
                Plugin.D($"Cat {base.photonView.ViewID} completely out of stamina - lets go");
                StopClimbing(); Voice(CatSound.Surprised); SetMode(CatMode.Air, 5f); return;
            }
            // Fall back to the owner when the target is gone or dead.
            if (followTarget != null && followTarget.data.dead) followTarget = OwnerCharacter();
            if (followTarget == null) followTarget = OwnerCharacter();
            bool lostTarget = followTarget == null || followTarget.data.dead;
            // A target climbing above the cat counts as progress, so following a climber never
            // hits the 20 s limit.
            if (!lostTarget && followTarget.data.isClimbing && followTarget.Center.y > transform.position.y) climbProgressTime = Time.time;
            // The cat gives up after 8 s without a target, or 20 s without progress. It then waits
            // 3 s before climbing again.
            if ((lostTarget && Time.time - climbStart > 8f) || (!lostTarget && Time.time - climbProgressTime > 20f))
            {
                StopClimbing();
                SetMode(CatMode.Air, 5f);
                climbCooldown = Time.time + 3f;
                return;
            }
            // Track progress toward the target. Once the target is well below us,
            // no longer climbing, and the drop is short, go back to following.
            if (!lostTarget)
            {
                float d = Vector3.Distance(followTarget.Center, transform.position);
                if (d < climbProgressBest - 0.4f) { climbProgressBest = d; climbProgressTime = Time.time; }
                if (followTarget.Center.y < transform.position.y - 3f && !followTarget.data.isClimbing && DropBelow() < 4.5f)
                { StopClimbing(); SetMode(CatMode.Follow, 9999f); }
            }
        }

        private float DropBelow()
        {
            RaycastHit h;
            // 99 means no ground within 20 m. It is well above any threshold it is compared
            // against.
            if (!RaycastIgnoreSelf(transform.position + transform.up * 0.1f, Vector3.down, 20f, out h)) return 99f;
            return h.distance;
        }

        // --- wall climbing ---------------------------------------------------
        // The feet hold the body against the surface under them (ProbeSurface +
        // FixedClimb), and the body turns to match that surface.

        private Vector3 ClimbUp()
        {
            return Vector3.ProjectOnPlane(Vector3.up, wallNormal).normalized;
        }

        private bool ProbeSurface(Vector3 center, Vector3 n, Vector3 travel, out RaycastHit hit)
        {
            // Straight into the wall first.
            if (SphereCastIgnoreSelf(center + n * 0.1f, 0.12f, -n, 0.8f, out hit)) return true;
            // Then, from a point a little ahead, sweep from into the wall toward back
            // along the travel, to find a surface that bends away over an edge.
            Vector3 ahead = center + travel * 0.28f + n * 0.05f;
            for (int step = 1; step <= 5; step++)
            {
                // Steps from straight into the wall (-n) to straight back along the travel, in
                // fifths. Step 5 points fully back.
                Vector3 dir = Vector3.Slerp(-n, -travel, step * 0.2f).normalized;
                if (SphereCastIgnoreSelf(ahead, 0.09f, dir, 0.7f, out hit)) return true;
            }
            // Last, straight ahead, down and back.
            foreach (Vector3 dir in new[] { travel, Vector3.down, -travel })
            {
                if (SphereCastIgnoreSelf(center, 0.1f, dir, 0.6f, out hit)) return true;
            }
            return false;
        }

        private void FixedClimb()
        {
            // An unset or degenerate wall normal (not near unit length) falls back to the body's
            // up.
            Vector3 n = wallNormal.sqrMagnitude > 0.5f ? wallNormal : transform.up;
            Vector3 center = transform.position + transform.up * 0.13f * Size;   // feet sit here
            // Head for the target along the wall.
            Vector3 pursue = followTarget != null ? followTarget.Center - center : Vector3.up;
            Vector3 toT = Vector3.ProjectOnPlane(pursue, n);
            if (followTarget != null && pursue.y > 0.5f)
            {
                // With the target above, add a pull straight up the wall so the cat
                // climbs instead of circling sideways.
                toT += Vector3.ProjectOnPlane(Vector3.up, n) * 0.6f;
            }
            if (toT.sqrMagnitude < 0.0001f) toT = Vector3.ProjectOnPlane(Vector3.up, n);
            toT = toT.normalized;
            // At a corner, turn toward the face we are about to run into.
            RaycastHit bump;
            // The probe reaches further for bigger cats. A face more than 25° off the current
            // normal is treated as a corner and blended halfway.
            if (SphereCastIgnoreSelf(center, 0.1f, toT, 0.3f * Size + 0.12f, out bump) &&
                Vector3.Angle(bump.normal, n) > 25f)
                n = Vector3.Slerp(n, bump.normal, 0.5f).normalized;
            RaycastHit hit;
            if (!ProbeSurface(center, n, toT, out hit))
            {
                // Press back toward where the wall was. Let go if it stays lost.
                lostWall += Time.fixedDeltaTime;
                rig.AddForce(-n * 6f - rig.linearVelocity * 3f, ForceMode.Acceleration);
                // lostWall only grows on ticks with no surface found, and any hit resets it. The
                // cat lets go after 1 s of misses in a row.
                if (lostWall > 1f)
                {
                    Plugin.D($"Cat {base.photonView.ViewID} lost the wall - lets go");
                    StopClimbing();
                    SetMode(CatMode.Air, 5f);
                }
                return;
            }
            lostWall = 0f;
            // Walkable ground underfoot: hop over the top and follow on foot.
            if (hit.normal.y > 0.74f)
            {
                rig.AddForce(Vector3.up * 1.5f + toT * 1.2f, ForceMode.VelocityChange);
                StopClimbing();
                SetMode(CatMode.Follow, 9999f);
                climbCooldown = Time.time + 1.5f;
                return;
            }
            // Blends 35% toward the new surface each tick, so the body turns smoothly over edges.
            wallNormal = n = Vector3.Slerp(n, hit.normal, 0.35f).normalized;
            // Re-derive the travel from the surface actually underfoot this tick.
            toT = Vector3.ProjectOnPlane(toT, n).normalized;
            float reach = followTarget != null ? Vector3.Distance(followTarget.Center, center) : 99f;
            // Slow down while approaching the target instead of stopping short.
            climbSpeed = reach < 1.3f ? 0f : Mathf.Lerp(2f, 2.4f, age) * vitals.ClimbMul * Mathf.Clamp01((reach - 1.1f) * 0.8f + 0.3f);
            Vector3 v = rig.linearVelocity;
            Vector3 along = Vector3.ProjectOnPlane(v, n);             // along the wall: climb_speed
            Vector3 into = Vector3.Project(v, n);                     // toward/away from it
            float surfaceDist = hit.distance - 0.03f;
            // Pull toward the wall, scaled to the measured gap.
            Vector3 pull = -n * Mathf.Clamp(surfaceDist * 30f, -2f, 12f);
            // A spring toward the wanted speed along the wall, with gain 10. Velocity into or out
            // of the wall is damped separately.
            rig.AddForce((toT * climbSpeed - along) * 10f + pull - into * 6f, ForceMode.Acceleration);
            Quaternion target = Quaternion.LookRotation(climbSpeed > 0.1f ? toT : Vector3.ProjectOnPlane(Vector3.up, n).normalized, n);
            rig.MoveRotation(Quaternion.Slerp(rig.rotation, target, 0.25f));
            // Rotation is driven by MoveRotation alone, so leftover spin is cleared rather than
            // fighting the slerp.
            rig.angularVelocity = Vector3.zero;
            item.ForceSyncForFrames(2);
        }

        /// <summary>A player is lifting this cat. Pulls the body toward a point in front
        /// of them, at their reach distance, and carries most of its weight. Called
        /// on the owning client.</summary>
        private void BePulledUp(Character helper)
        {
            if (climbing) { StopClimbing(); Voice(CatSound.Chirp); Plugin.D($"Cat {base.photonView.ViewID} grabbed by {helper.characterName}"); }
            // Remember the pull briefly, so FixedUpdate keeps looking for the helper.
            pulledUntil = Time.time + 0.25f;
            float reach = helper.refs.grabbing != null ? helper.refs.grabbing.extendReachDistance : 1f;
            Vector3 flat = helper.data.lookDirection; flat.y = 0;
            Vector3 want = helper.Center + flat.normalized * reach - (transform.position + Vector3.up * 0.15f);
            Vector3 v = rig.linearVelocity;
            // The pull is capped at 60 m/s² for a 1 m or greater offset, and damped by velocity.
            // The upward 0.8 g carries most of the weight.
            rig.AddForce(Vector3.ClampMagnitude(want, 1f) * 60f - v * 6f + Vector3.up * 9.81f * 0.8f, ForceMode.Acceleration);
            // Caps the fall at 2 m/s. The horizontal part is taken from before the force was
            // added.
            if (rig.linearVelocity.y < -2f) rig.linearVelocity = new Vector3(v.x, -2f, v.z);
            airTime = 0;
            item.ForceSyncForFrames(2);
            faceDir = flat.normalized;
        }

        // --- physics ---
        private Character ReachingScout()
        {
            Vector3 c = transform.position + transform.up * 0.15f;
            foreach (Character ch in Character.AllCharacters)
            {
                if (ch == null || !ch.data.isReaching || ch.data.dead) continue;
                if (Vector3.Distance(ch.Center, c) > 4f) continue;
                // The first reaching player within 4 m and a 60° cone is taken, in list order, not
                // the nearest.
                if (Vector3.Angle(ch.data.lookDirection, c - ch.Center) > 60f) continue;
                return ch;
            }
            return null;
        }

        private void FixedUpdate()
        {
            if (rig == null) return;
            CheckGround();

            // Reach up to a player who is lifting us. This runs on every client, and
            // only the owner moves the body. It is checked after CheckGround so
            // airTime is current.
            if (item.itemState == ItemState.Ground && !rig.isKinematic && (climbing || (!grounded && airTime > 0.15f) || Time.time < pulledUntil))
            {
                Character scout = ReachingScout();
                if (scout != null)
                {
                    if (scout.IsLocal && GUIManager.instance != null) GUIManager.instance.Grasp();
                    if (base.photonView.IsMine) BePulledUp(scout);
                    return;
                }
            }
            // Everything below moves the body, so only the owner runs it, and only while free on
            // the ground.
            if (!base.photonView.IsMine || item.itemState != ItemState.Ground || rig.isKinematic) return;
            // Culling: with no player near, leave the physics alone.
            if (!NearAnyPlayerCached()) return;
            // Wall climbing replaces everything below.
            if (climbing)
            {
                if (trail != null) { FixedTrail(); return; }
                FixedClimb(); return;
            }

            if (grounded && windCounter.sqrMagnitude > 0.01f) rig.AddForce(windCounter, ForceMode.Acceleration);

            // Orientation: torque toward "body up = world up", with damping on the
            // roll/pitch axes only, so the turn toward the target below is not cancelled.
            Vector3 up = transform.up;
            Vector3 w = rig.angularVelocity;
            // The axis to turn the body's up toward world up. Its size is the sine of the tilt.
            Vector3 torque = Vector3.Cross(up, Vector3.up);
            // Brisker uprighting and stiffer roll damping in the air than on the ground.
            float uprightGain = grounded ? 70f : 140f;
            float rollDamp = grounded ? 9f : 14f;
            // The yaw part of the spin is removed, so damping acts on roll and pitch only.
            Vector3 wTilt = w - Vector3.Project(w, Vector3.up);
            // Within 4° and barely tilting counts as upright, which skips the uprighting torque.
            bool alignedUp = Vector3.Angle(up, Vector3.up) < 4f && wTilt.magnitude < 0.2f;
            bool passedOutNow = passedOut;
            // Moving under its own power: grounded and not passed out.
            bool drive = moveSpeed > 0.01f && grounded && !passedOutNow;
            // Slide while driving or airborne, grip while standing.
            if (box != null)
            {
                var want = (drive || !grounded) ? CatPrefabBuilder.SlideMaterial : CatPrefabBuilder.GripMaterial;
                // The material is assigned only when it changes.
                if (box.sharedMaterial != want) box.sharedMaterial = want;
            }
            // Standing still, upright and with nothing to face: nothing to do.
            if (!drive && alignedUp && grounded && rig.linearVelocity.sqrMagnitude < 0.01f && faceDir == Vector3.zero) return;

            if (!alignedUp && !passedOutNow)
            {
                rig.AddTorque(torque * uprightGain - wTilt * rollDamp, ForceMode.Acceleration);
            }

            // Turn the yaw toward where we want to go, or toward what we want to face.
            Vector3 target = drive ? moveDir : faceDir;
            Vector3 cur = transform.forward;
            cur.y = 0;
            cur = cur.sqrMagnitude > 1e-4f ? cur.normalized : Vector3.forward;
            if (target.sqrMagnitude > 0.01f && grounded && !passedOutNow)
            {
                float err = Vector3.SignedAngle(cur, new Vector3(target.x, 0f, target.z), Vector3.up) * Mathf.Deg2Rad;
                float cap = drive ? 8f : 5f;
                // A proportional yaw rate of 7 per radian of error, capped at 8 rad/s while
                // driving and 5 otherwise. Only the y component is blended, by 35% per tick.
                float wy = Mathf.Clamp(err * 7f, -cap, cap);
                Vector3 aw = rig.angularVelocity;
                rig.angularVelocity = new Vector3(aw.x, Mathf.Lerp(aw.y, wy, 0.35f), aw.z);
                // Within 0.05 rad (about 3°) a pure facing request counts as done and is cleared.
                if (Mathf.Abs(err) < 0.05f && !drive) faceDir = Vector3.zero;
            }

            // Low gravity: cancel part of gravity while airborne.
            if (!grounded && vitals.LowGrav > 0f) rig.AddForce(-Physics.gravity * Mathf.Clamp(0.5f * vitals.LowGrav, 0f, 0.8f), ForceMode.Acceleration);

            // Drive along the ground. The demand is clamped and projected onto the
            // surface, and airborne cats are never driven.
            if (grounded && Time.time - leapedAt > 0.3f)   // a leap just launched is airborne, though the contact's 0.25 s grace still counts it grounded
            {
                Vector3 rlv = rig.linearVelocity;
                Vector3 horiz = new Vector3(rlv.x, 0f, rlv.z);
                Vector3 ideal = Vector3.zero;
                if (drive)
                {
                    // The further moveDir is from where we face, the less drive.
                    float pace = Vector3.Dot(cur, moveDir);
                    // Facing within about 37° of moveDir (a dot of 0.8 or more) gives full drive.
                    // A dot of 0.2 or less, about 78°, gives none.
                    ideal = cur * moveSpeed * vitals.MoveMul * envSpeedMul * Mathf.Clamp01((pace - 0.2f) / 0.6f);
                }
                // The gain is 14, capped at 18 m/s² while driving and 7 m/s² while only braking.
                Vector3 driveForce = Vector3.ClampMagnitude((ideal - horiz) * 14f, drive ? 18f : 7f);
                driveForce = Vector3.ProjectOnPlane(driveForce, groundNormal);
                // Sticky: on ground that isn't too steep, cancel the pull of gravity
                // along the slope and press into the surface.
                if (groundNormal.y > 0.34f)
                    driveForce += -Vector3.ProjectOnPlane(Physics.gravity, groundNormal) - groundNormal * 3f;
                rig.AddForce(driveForce, ForceMode.Acceleration);
                if (drive) item.ForceSyncForFrames(2);
            }
        }

        private void OnCollisionEnter(Collision c)
        {
            if (!base.photonView.IsMine || item.itemState != ItemState.Ground || vitals == null) return;
            // Landing after a fall hurts.
            if (airTime > 0.35f) vitals.FallDamage(c.relativeVelocity.magnitude);
        }

        private bool NearAnyPlayerCached()
        {
            // The player check runs at most once a second, within 100 m.
            if (Time.time > nearCheckTime) { nearCheckTime = Time.time + 1f; nearCached = NearAnyPlayer(100f); }
            return nearCached;
        }

        private void OnCollisionStay(Collision c)
        {
            // Contacts with players are ignored, so standing on one doesn't count as ground.
            if (c.collider == null || c.collider.gameObject.layer == s_characterLayer
                || (c.rigidbody != null && c.rigidbody.GetComponentInParent<Character>() != null)) return;
            int n = c.contactCount;
            for (int i = 0; i < n; i++)
            {
                Vector3 up = c.GetContact(i).normal;
                if (up.y > 0.55f)
                {
                    lastGroundContact = Time.time;
                    contactNormal = up;
                    return;
                }
            }
        }

        /// <summary>Decides whether the cat stands on ground. Uses a short downward
        /// sphere cast, backed up by recent collision contacts and by a sleeping body.
        /// On ground, it also remembers the last safe position.</summary>
        private void CheckGround()
        {
            if (item.itemState != ItemState.Ground) { grounded = false; airTime = 0; return; }
            if (Perched || soul) { grounded = true; airTime = 0; return; }
            // Climbing holds itself to the wall (FixedClimb): not grounded.
            if (climbing) { grounded = false; airTime = 0; return; }
            int n = Physics.SphereCastNonAlloc(transform.position + transform.up * 0.12f, 0.07f,
                                               Vector3.down, s_hits, 0.15f, s_groundMask, QueryTriggerInteraction.Ignore);
            bool floorCast = false;
            for (int i = 0; i < n; i++)
            {
                if (s_hits[i].rigidbody == rig) continue;
                // A cast that starts inside a collider reports distance 0 and point zero with no
                // usable normal, so that hit is skipped.
                if (s_hits[i].distance == 0 && s_hits[i].point == Vector3.zero) continue;
                floorCast = true;
                groundNormal = s_hits[i].normal;
                break;
            }
            // A recent upward-facing contact from OnCollisionStay counts too.
            if (!floorCast && Time.time - lastGroundContact < 0.25f) { floorCast = true; groundNormal = contactNormal; }
            // A sleeping body that was grounded is still resting.
            if (!floorCast && grounded && rig != null && rig.IsSleeping()) floorCast = true;
            grounded = floorCast;
            // A safe position is saved at most once a second, on slopes under about 53°, and never
            // in water.
            if (floorCast) { airTime = 0; if (Time.time - lastSafeTime > 1f && Vector3.Dot(groundNormal, Vector3.up) > 0.6f && !inWater) { lastSafePos = transform.position; lastSafeTime = Time.time; } }
            else airTime += Time.fixedDeltaTime;
        }

        public void OnItemStateChanged(ItemState s)
        {
            if (s != ItemState.Ground) { climbing = false; EndTrail(); ClearCommand(); socialWith = null; }   // climbing and commands only apply on the ground
            if (rig != null) ApplyPerch(perchActor);
            if (box == null) return;
            float size = Size;
            if (s == ItemState.Held)
            {
                // While held: a smaller box, lowered and set back a touch.
                box.center = new Vector3(0f, -0.02f, 0.02f) * size; box.size = new Vector3(0.4f, 0.18f, 0.2f) * size;
            }
            else { box.center = CatPrefabBuilder.GroundBoxCenter * size; box.size = CatPrefabBuilder.GroundBoxSize * size; }
        }

        // --- loyalty: owner passing out / dying ------------------------------
        private void LoyalTransitions()
        {
            Character owner = OwnerCharacter();
            bool ownerDead = owner != null && owner.data.dead;
            if (soul)
            {
                // A negative ownerActor means no owner. A player missing from the room means the
                // owner left.
                bool ownerGone = ownerActor < 0 || (PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.GetPlayer(ownerActor) == null);
                if ((owner != null && !ownerDead) || ownerGone) { ReviveFromSoul(owner); ownerWasDown = false; }
                return;
            }
            if (ownerDead && item.itemState == ItemState.Ground && !Perched)
            {
                ownerWasDown = true;
                BecomeSoul();
                return;
            }
            // React when the owner goes down or comes back.
            bool down = owner != null && (owner.data.dead || owner.data.passedOut || owner.data.fullyPassedOut);
            // This is edge-triggered: it only acts when the down state flips.
            if (down == ownerWasDown) return;
            ownerWasDown = down;
            if (down) { Plugin.D($"Cat '{DisplayName}': owner {(owner.data.dead ? "died" : "passed out")}"); fireNap = false; if (sleeping) WakeUp(CatSound.Startled); else Voice(CatSound.Surprised); }
            else if (owner == null) { if (mode == CatMode.Vigil) SetMode(CatMode.Idle, 1f); }   // owner no longer found
            else
            {
                // Reunited: greet the owner, and stay close for a while.
                reunitedUntil = Time.time + 25f;
                if (sleeping) WakeUp();
                Voice(CatSound.Trill);
                photonView.RPC(nameof(RPC_CaughtUp), RpcTarget.All);
                if (ownerActor >= 0) CatNet.SendNoticeTo(ownerActor, $"{DisplayName} is SO happy you're back!");
                if (mode == CatMode.Vigil) SetMode(CatMode.Idle, 0.5f);
            }
        }

        /// <summary>Returns true while this cat keeps watch by its passed-out owner.
        /// The think loop then skips the rest.</summary>
        private bool ThinkLoyal(float dt)
        {
            Character owner = OwnerCharacter();
            if (owner == null || !ownerWasDown || owner.data.dead) return false;
            vigilPos = owner.data.dead ? owner.LastLivingPosition : owner.Center;
            // 22500 is 150²: the cat keeps watch only within 150 m.
            if ((vigilPos - transform.position).sqrMagnitude > 22500f)
            {
                // Too far away to keep watch.
                if (mode == CatMode.Vigil) SetMode(CatMode.Idle, 1f);
                return false;
            }
            if (mode != CatMode.Vigil) SetMode(CatMode.Vigil, 9999f);
            if (!owner.data.dead) lookViewId = owner.photonView.ViewID;
            if (Time.time > nextVoice)
            {
                Voice(owner.data.dead ? CatSound.LeftBehind : (UnityEngine.Random.value < 0.5f ? CatSound.Meow : CatSound.Chirp));
                nextVoice = Time.time + (owner.data.dead ? UnityEngine.Random.Range(14f, 30f) : UnityEngine.Random.Range(6f, 12f));
            }
            UpdateMovement(dt);
            Vector3 diff = vigilPos - transform.position; diff.y = 0;
            // Tired and close to the owner: nap beside them.
            if (energy < 0.12f && diff.magnitude < 1.6f) FallAsleep();
            return true;
        }

        // --- day/night ---
        private static float IsDayValue => DayNightManager.instance != null ? DayNightManager.instance.isDay : 1f;
        public static bool IsNight => IsDayValue < 0.45f;
        private bool IsMorning { get { return Time.time < morningUntil; } }

        /// <summary>Starts a morning window when night ends.</summary>
        private void TrackDawn()
        {
            bool night = IsNight;
            // The morning window starts only on the night-to-day edge.
            if (wasNight && !night) morningUntil = Time.time + 150f;   // a couple of game-minutes
            wasNight = night;
        }
        private static float NightDrain => IsNight ? 2.4f : 0.45f;
        /// <summary>
        /// After a reunion the cat feels left behind sooner, at 25 m instead of 70 m.
        /// </summary>
        private float LeftBehindDistance => Time.time < reunitedUntil ? 25f : 70f;

        /// <summary>The name stage, by age: 0 kit, 1 paw, then the full name.</summary>
        public int NameStage => CatWarrior.Stage(age);
    }
}
