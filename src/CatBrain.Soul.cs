/*
 * Runs a cat's spirit form and two extra behaviours: toy play and riding climb trails. In spirit
 * form, SoulLateUpdate places the cat each frame from SoulPosition. SoulPosition either bobs above
 * the stored point soulFrom or flies a rise, cross and drop path to a seat on the current scout
 * statue; the seat comes from StatueSeat, and SoulSlot picks one by view ID. GhostMaterials swaps
 * the cat's materials for one shared ghost material and restores them from soulSaved, and
 * BuildSkeleton lays a separate bone model at deathPos. ThinkToys picks a laser, then a wand, then
 * yarn. StartTrail, ThinkTrail and FixedTrail carry the cat along a ClimbTrail until EndTrail
 * clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCats
{
    // ---- brain ----------------------------------------------------------------------
    internal partial class CatBrain : ItemComponent
    {
        // spirit / revival: float above the death spot, or fly over to the statue and sit on it
        private Vector3 SoulPosition(out Vector3 facing)
        {
            // Default facing; it is replaced further down only when the computed look direction is
            // long enough to normalise.
            facing = transform.forward;
            // A new flight starts when the seat appears or disappears, or when it moves more than
            // 2 m (squared distance 4). A seat that shifts 1.5 m (2.25) keeps the current flight
            // going.
            bool hasSeat = StatueSeat(out Vector3 seat, out Vector3 seatFwd);
            if (hasSeat != soulHasSeat || hasSeat && (seat - soulSeat).sqrMagnitude > 4f)
            {
                if (soulHasSeat || hasSeat)
                {
                    // The new flight starts from wherever the cat is now, so it does not jump, and
                    // resetting soulStart sets the travelled distance back to zero.
                    soulFrom = transform.position;
                    soulStart = Time.time;
                }
                soulHasSeat = hasSeat;
                soulSeat = seat;
            }
            Vector3 from = soulFrom;
            if (!hasSeat)
            {
                facing = transform.forward;
                // With no statue, the cat hovers 1.2 m above soulFrom with a ±0.15 m bob that
                // repeats about every 3.7 s (2π/1.7).
                return from + Vector3.up * (1.2f + 0.15f * Mathf.Sin(Time.time * 1.7f));
            }
            // rise, cross over at height, then settle down onto the seat
            float top = Mathf.Max(from.y, seat.y) + 10f;
            Vector3 up = new Vector3(from.x, top, from.z);
            Vector3 over = new Vector3(seat.x, top, seat.z);
            float rise = up.y - from.y;
            float across = Vector3.Distance(up, over);
            float drop = over.y - seat.y;
            // The distance covered so far decides which leg applies: the first rise metres go up,
            // the next across metres go over, and the last drop metres come down.
            float travelled = (Time.time - soulStart) * SoulSpeed;
            Vector3 pos, look;
            if (travelled < rise)
            {
                pos = Vector3.Lerp(from, up, Ease(travelled / rise));
                look = over - up;
            }
            else if (travelled < rise + across)
            {
                // across is zero when the seat is straight above or below the start, so the
                // divisor is floored at 0.01.
                pos = Vector3.Lerp(up, over, (travelled - rise) / Mathf.Max(0.01f, across));
                look = over - up;
            }
            else if (travelled < rise + across + drop)
            {
                pos = Vector3.Lerp(over, seat, Ease((travelled - rise - across) / Mathf.Max(0.01f, drop)));
                look = seatFwd;
            }
            else
            {
                pos = seat;
                look = seatFwd;
            }
            // The facing is flattened so the cat stays upright. A near-zero vector, such as
            // over−up when the seat is straight overhead, keeps the default forward.
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) facing = look.normalized;
            // The bob phase is offset by ViewID so several souls sitting on one statue do not bob
            // in step.
            return pos + Vector3.up * (0.12f * Mathf.Sin(Time.time * 1.6f + photonView.ViewID));
        }
        /// <summary>
        /// Smoothstep, 3t²−2t³ on a clamped t: t=0.25 gives 0.15625 and t=0.5 gives 0.5, so each
        /// leg starts and ends with zero speed.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }
        private bool StatueSeat(out Vector3 seat, out Vector3 fwd)
        {
            seat = default;
            fwd = Vector3.forward;
            // The statue lookup is static and shared by all cats, and it is refreshed at most once
            // per second. An exception from the lookup leaves it null, which means there is no
            // seat.
            if (Time.time > s_statueCheck)
            {
                s_statueCheck = Time.time + 1f;
                s_statue = null;
                try { s_statue = MapHandler.CurrentScoutStatue; }
                catch { }
            }
            RespawnChest statue = s_statue;
            if (statue == null) return false;
            Transform st = statue.transform;
            fwd = st.forward;
            // The statue's size is the union of the world bounds of its non-particle renderers. It
            // is cached per statue in a static dictionary, so it is computed once and not updated
            // if the statue later moves.
            if (!s_statueBounds.TryGetValue(statue, out Bounds bounds))
            {
                bool any = false;
                bounds = new Bounds(st.position, Vector3.zero);
                foreach (Renderer r in statue.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (!any) { bounds = r.bounds; any = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                // With no usable renderer, a 2×5×2 m box standing on the statue's pivot is
                // assumed.
                if (!any) bounds = new Bounds(st.position + st.up * 2.5f, new Vector3(2f, 5f, 2f));
                s_statueBounds[statue] = bounds;
            }
            // Slots 0 and 1 are shoulders, 20% of the height below the top and 26% of the widest
            // horizontal extent to either side along the statue's right. Higher slots stack 0.25 m
            // apart on top. For height 5 and width 2, the shoulders are 1 m down and ±0.52 m out.
            int slot = SoulSlot();
            float height = bounds.size.y;
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            Vector3 right = st.right;
            switch (slot)
            {
                case 0:   // left shoulder
                    seat = new Vector3(bounds.center.x, bounds.max.y - height * 0.2f, bounds.center.z) - right * width * 0.26f;
                    break;
                case 1:   // right shoulder
                    seat = new Vector3(bounds.center.x, bounds.max.y - height * 0.2f, bounds.center.z) + right * width * 0.26f;
                    break;
                default:  // stacked on top
                    seat = new Vector3(bounds.center.x, bounds.max.y + 0.05f, bounds.center.z) + Vector3.up * 0.25f * (slot - 2);
                    break;
            }
            return true;
        }
        /// <summary>
        /// The slot is the count of other soul cats with a lower ViewID. Unique view IDs therefore
        /// give each soul its own slot, in ascending ID order.
        /// </summary>
        private int SoulSlot()
        {
            int slot = 0;
            foreach (CatBrain other in All)
                if (other != this && other.soul && other.photonView.ViewID < photonView.ViewID) slot++;
            return slot;
        }
        private void SoulLateUpdate()
        {
            Vector3 pos = SoulPosition(out Vector3 facing);
            Quaternion look = Quaternion.LookRotation(facing, Vector3.up);
            // The position snaps to the path, but the rotation eases by the frame-rate-independent
            // factor 1−e^(−3·dt), about 0.049 per frame at 60 fps. The rigidbody is then matched
            // to the transform.
            transform.SetPositionAndRotation(pos, Quaternion.Slerp(transform.rotation, look, 1f - Mathf.Exp(-Time.deltaTime * 3f)));
            rig.position = pos;
            rig.rotation = transform.rotation;
            // The light pulses between 0.45 and 0.85 intensity.
            if (soulLight != null) soulLight.intensity = 0.65f + 0.2f * Mathf.Sin(Time.time * 2.3f);
        }
        /// <summary>
        /// Builds a material once and caches it statically for all cats. It first tries a tinted
        /// copy of the PlayerGhost prefab's first renderer material, then a transparent URP Unlit
        /// or Sprites/Default material, and lastly an opaque pale texture through
        /// CatModel.MakeMaterial.
        /// </summary>
        private static Material GhostMaterial()
        {
            if (s_ghostMat != null) return s_ghostMat;
            try
            {
                GameObject prefab = Resources.Load<GameObject>("PlayerGhost");
                PlayerGhost ghost = prefab != null ? prefab.GetComponent<PlayerGhost>() : null;
                if (ghost != null && ghost.PlayerRenderers != null && ghost.PlayerRenderers.Length != 0 && ghost.PlayerRenderers[0] != null)
                {
                    // new Material makes a copy, so setting _PlayerColor does not change the
                    // prefab's own material.
                    s_ghostMat = new Material(ghost.PlayerRenderers[0].sharedMaterial) { name = "PeakCatGhost" };
                    if (s_ghostMat.HasProperty("_PlayerColor"))
                        s_ghostMat.SetColor("_PlayerColor", new Color(0.75f, 0.9f, 1f, 1f));
                }
            }
            catch (Exception e)
            {
                // A failure is only logged; the fallback below then builds a material instead.
                Plugin.Log.LogWarning("Ghost material from PEAK unavailable: " + e.Message);
            }
            if (s_ghostMat == null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    Texture2D tex = new Texture2D(2, 2);
                    Color pale = new Color(0.72f, 0.88f, 1f);
                    tex.SetPixels(new[] { pale, pale, pale, pale });
                    tex.Apply();
                    s_ghostMat = CatModel.MakeMaterial(tex, "PeakCatGhostPale");
                    return s_ghostMat;
                }
                s_ghostMat = new Material(shader) { name = "PeakCatGhostFallback" };
                Color tint = new Color(0.72f, 0.88f, 1f, 0.42f);
                if (s_ghostMat.HasProperty("_BaseColor")) s_ghostMat.SetColor("_BaseColor", tint);
                s_ghostMat.color = tint;
                // Applies the URP property set for a transparent surface: alpha blending, no depth
                // writes and transparent queue 3000. This is what lets the 0.42 alpha of the tint
                // show. It runs only when the shader has _Surface.
                if (s_ghostMat.HasProperty("_Surface"))
                {
                    s_ghostMat.SetFloat("_Surface", 1f);
                    s_ghostMat.SetFloat("_Blend", 0f);
                    s_ghostMat.SetOverrideTag("RenderType", "Transparent");
                    s_ghostMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    s_ghostMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    s_ghostMat.SetInt("_ZWrite", 0);
                    s_ghostMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    s_ghostMat.renderQueue = 3000;
                }
            }
            return s_ghostMat;
        }
        private static Material BoneMaterial()
        {
            if (s_boneMat != null) return s_boneMat;
            // Bone and socket materials are created once and shared statically by every skeleton.
            s_boneMat = CatModel.MakeMaterial(SolidTex(new Color(0.94f, 0.91f, 0.82f)), "PeakCatBone");
            return s_boneMat;
        }
        private static Material SocketMaterial()
        {
            if (s_socketMat != null) return s_socketMat;
            s_socketMat = CatModel.MakeMaterial(SolidTex(new Color(0.08f, 0.06f, 0.07f)), "PeakCatSocket");
            return s_socketMat;
        }
        private static Texture2D SolidTex(Color c)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.SetPixels(new[] { c, c, c, c });
            // Apply(false, true) skips mipmaps and makes the texture non-readable, dropping its
            // CPU-side copy.
            tex.Apply(false, true);
            return tex;
        }
        /// <summary>
        /// Turning it on gives every child renderer, inactive ones included, the ghost material in
        /// all slots and turns shadows off. Eye parts named Ball, Pupil, Shine and Shine2 are left
        /// as they are. Each original is saved once: renderers already in soulSaved are skipped, so
        /// a second call cannot overwrite the saved originals with ghost material. Turning it off
        /// restores every surviving renderer and clears the map.
        /// </summary>
        private void GhostMaterials(bool on)
        {
            if (on)
            {
                Material ghost = GhostMaterial();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || soulSaved.ContainsKey(r)) continue;
                    string n = r.name;
                    if (n == "Ball" || n == "Pupil" || n == "Shine" || n == "Shine2") continue;
                    soulSaved[r] = (r.sharedMaterials, r.shadowCastingMode);
                    // One ghost entry per original slot keeps the renderer's submesh count
                    // unchanged.
                    Material[] mats = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < mats.Length; i++) mats[i] = ghost;
                    r.sharedMaterials = mats;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                return;
            }
            foreach (KeyValuePair<Renderer, (Material[] mats, ShadowCastingMode shadows)> kv in soulSaved)
            {
                if (kv.Key == null) continue;
                kv.Key.sharedMaterials = kv.Value.mats;
                kv.Key.shadowCastingMode = kv.Value.shadows;
            }
            soulSaved.Clear();
        }
        /// <summary>
        /// Any previous skeleton is destroyed first. Capsules and spheres are placed at the live
        /// rig's named bones, and the whole model is then moved to deathPos, rolled 82° onto its
        /// side and set on the ground. If the CatRig is missing, no new skeleton is built; a
        /// missing bone just leaves out its parts.
        /// </summary>
        private void BuildSkeleton()
        {
            if (skeleton != null) Destroy(skeleton);
            Transform catRig = transform.Find("Visual/CatRig");
            if (catRig == null) return;
            skeleton = new GameObject("CatSkeleton_" + DisplayName);
            Material mat = BoneMaterial();
            float size = Size;
            var bones = new Dictionary<string, Transform>();

            Transform Bone(string name) => bones.TryGetValue(name, out Transform t) ? t : null;
            // The collider is removed at once so the bones never touch physics. Parenting with
            // worldPositionStays keeps each part where it was placed.
            GameObject Prim(PrimitiveType type, Material m)
            {
                GameObject go = GameObject.CreatePrimitive(type);
                DestroyImmediate(go.GetComponent<Collider>());
                go.GetComponent<Renderer>().sharedMaterial = m;
                go.transform.SetParent(skeleton.transform, true);
                return go;
            }
            // A Unity capsule is 2 units tall with radius 0.5 along Y, so this scale gives radius
            // r and total length len+2r, reaching one radius past each joint. Segments shorter
            // than 5 mm are skipped.
            void Rod(Transform from, Transform to, float radius)
            {
                if (from == null || to == null) return;
                Vector3 a = from.position;
                Vector3 b = to.position;
                float len = Vector3.Distance(a, b);
                if (len < 0.005f) return;
                GameObject go = Prim(PrimitiveType.Capsule, mat);
                go.transform.position = (a + b) * 0.5f;
                go.transform.rotation = Quaternion.FromToRotation(Vector3.up, (b - a) / len);
                go.transform.localScale = new Vector3(radius * 2f, len * 0.5f + radius, radius * 2f);
            }

            // Bones are looked up by name; if two transforms share a name, the later one wins.
            foreach (Transform t in catRig.GetComponentsInChildren<Transform>(true)) bones[t.name] = t;

            // spine
            string[] spine = { "hips", "spine", "chest", "neck", "head" };
            for (int i = 0; i + 1 < spine.Length; i++) Rod(Bone(spine[i]), Bone(spine[i + 1]), 0.026f * size);

            // tail
            Transform prev = Bone("hips");
            // tail0 to tail5 are chained from the hips with radius tapering from 0.017 to 0.008 ×
            // size. A missing segment is skipped and the chain carries on from the last bone
            // found.
            for (int i = 0; i < 6; i++)
            {
                Transform tail = Bone("tail" + i);
                Rod(prev, tail, (0.017f - i * 0.0018f) * size);
                if (tail != null) prev = tail;
            }

            // legs
            foreach (string s in new[] { "L", "R" })
            {
                Rod(Bone("chest"), Bone("arm_" + s), 0.02f * size);
                Rod(Bone("arm_" + s), Bone("fore_" + s), 0.018f * size);
                Rod(Bone("fore_" + s), Bone("hand_" + s), 0.016f * size);
                Rod(Bone("hips"), Bone("thigh_" + s), 0.02f * size);
                Rod(Bone("thigh_" + s), Bone("shin_" + s), 0.018f * size);
                Rod(Bone("shin_" + s), Bone("foot_" + s), 0.016f * size);
            }

            // ribs
            foreach (string name in new[] { "spine", "chest" })
            {
                Transform bone = Bone(name);
                if (bone == null) continue;
                // Three rows along the bone's forward axis (−0.03, 0, +0.03 × size), each with a
                // left and a right rib, give six ribs per bone.
                for (int row = -1; row <= 1; row++)
                {
                    Vector3 center = bone.position + bone.forward * 0.03f * row * size;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        GameObject rib = Prim(PrimitiveType.Capsule, mat);
                        rib.transform.position = center + bone.right * 0.045f * side * size - bone.up * 0.03f * size;
                        rib.transform.rotation = Quaternion.LookRotation(bone.forward, (bone.right * side + bone.up * 0.4f).normalized) * Quaternion.Euler(0f, 0f, 25f * side);
                        rib.transform.localScale = new Vector3(0.02f, 0.06f, 0.02f) * size;
                    }
                }
            }

            // skull
            Transform head = Bone("head");
            if (head != null)
            {
                GameObject skull = Prim(PrimitiveType.Sphere, mat);
                skull.transform.position = head.position + head.up * 0.02f * size;
                skull.transform.rotation = head.rotation;
                skull.transform.localScale = new Vector3(0.13f, 0.11f, 0.13f) * size;
                GameObject snout = Prim(PrimitiveType.Sphere, mat);
                snout.transform.position = head.position + head.forward * 0.05f * size - head.up * 0.01f * size;
                snout.transform.rotation = head.rotation;
                snout.transform.localScale = new Vector3(0.075f, 0.06f, 0.075f) * size;
                foreach (float side in new[] { -1f, 1f })
                {
                    GameObject socket = Prim(PrimitiveType.Sphere, SocketMaterial());
                    socket.transform.position = head.position + head.forward * 0.042f * size + head.right * 0.022f * side * size + head.up * 0.028f * size;
                    socket.transform.localScale = Vector3.one * 0.026f * size;
                    GameObject ear = Prim(PrimitiveType.Capsule, mat);
                    ear.transform.position = head.position + head.up * 0.065f * size + head.right * 0.03f * side * size;
                    ear.transform.rotation = head.rotation * Quaternion.Euler(0f, 0f, -20f * side);
                    ear.transform.localScale = new Vector3(0.022f, 0.022f, 0.012f) * size;
                }
            }

            // lay it on its side at the death spot, resting on the ground
            skeleton.transform.position += deathPos - transform.position;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            // It is rolled 82° about the horizontal forward axis through deathPos; if the cat
            // faces straight up or down, world forward is used instead.
            skeleton.transform.RotateAround(deathPos, fwd.normalized, 82f);
            float lowest = float.MaxValue;
            foreach (Renderer r in skeleton.GetComponentsInChildren<Renderer>()) lowest = Mathf.Min(lowest, r.bounds.min.y);
            // A ray cast 4 m down from 1 m above deathPos finds the ground; with no hit,
            // deathPos.y is used. The skeleton is then moved so its lowest renderer bound sits 4
            // mm above that.
            float ground = RaycastIgnoreSelf(deathPos + Vector3.up * 1f, Vector3.down, 4f, out RaycastHit hit) ? hit.point.y : deathPos.y;
            if (lowest < float.MaxValue) skeleton.transform.position += Vector3.up * (ground + 0.004f - lowest);
        }
        private void OnDestroySoul()
        {
            // The skeleton is a separate root object, not a child of the cat, so it has to be
            // destroyed explicitly.
            if (skeleton != null) Destroy(skeleton);
        }

        // cat toys
        private bool ThinkToys(float dt)
        {
            toyChasing = false;
            if (sleeping || Staying || item.itemState != ItemState.Ground || !grounded) return false;
            Vector3 here = transform.position;
            if (CatToys.NearestLaser(here, 22f, out Vector3 dot))
            {
                ChaseToy(dot, 0.28f, true);
                return true;
            }
            if (CatToys.NearestWand(here, 5f, out Vector3 wand))
            {
                Vector3 to = wand - here;
                to.y = 0f;
                // The cat walks to the wand until it is within 0.7 m horizontally, then stops,
                // faces it and bats. While the wand is more than 0.35 × Size above it, each tick
                // has a dt×0.9 chance to hop, with at least 1.2 s between hops.
                if (to.magnitude > 0.7f)
                {
                    ChaseToy(wand, 0.6f, false);
                    return true;
                }
                if (to.sqrMagnitude > 0.001f) faceDir = to.normalized;
                moveSpeed = 0f;
                if (mode != CatMode.Bat) SetMode(CatMode.Bat, 1.5f);
                if (Time.time > nextPounce && wand.y - here.y > 0.35f * Size && UnityEngine.Random.value < dt * 0.9f)
                {
                    nextPounce = Time.time + 1.2f;
                    Hop(0.35f, false);
                }
                return true;
            }
            if (Time.time > yarnBoredUntil && NearestYarn(here, out CatToy yarn))
            {
                // A newly chosen ball resets the timers, so the 5 s boredom window counts from
                // when the cat first saw it.
                if (yarn != toyYarn)
                {
                    toyYarn = yarn;
                    yarnSince = Time.time;
                    lastSwat = Time.time;
                }
                if (Time.time - lastSwat > 5f)
                {
                    // Five seconds with no swat, for example because the ball is kinematic, makes
                    // the cat ignore all yarn for 15 s.
                    yarnBoredUntil = Time.time + 15f;
                    toyYarn = null;
                    return false;
                }
                Vector3 ball = yarn.transform.position;
                Vector3 to = ball - here;
                to.y = 0f;
                if (to.magnitude > 0.32f)
                {
                    ChaseToy(ball, 0.3f, false);
                    return true;
                }
                if (to.sqrMagnitude > 0.001f) faceDir = to.normalized;
                moveSpeed = 0f;
                if (mode != CatMode.Bat) SetMode(CatMode.Bat, 1.2f);
                // Only a non-kinematic ball is swatted, every 0.6 to 1.4 s. The impulse points at
                // the ball, is turned by up to ±35°, has a strength of 0.9 to 1.8 and gets 0.6
                // upward. ForceSyncForFrames spreads the result over the next 10 frames.
                Rigidbody ballRig = yarn.Item != null ? yarn.Item.rig : null;
                if (ballRig != null && !ballRig.isKinematic && Time.time > nextYarnSwat)
                {
                    nextYarnSwat = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
                    lastSwat = Time.time;
                    Vector3 swat = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f)
                        * (to.sqrMagnitude > 0.001f ? to.normalized : transform.forward)
                        * UnityEngine.Random.Range(0.9f, 1.8f) + Vector3.up * 0.6f;
                    ballRig.AddForce(swat, ForceMode.Impulse);
                    yarn.Item.ForceSyncForFrames(10);
                    // Each swat has a 15% chance to bore the cat for 8 to 20 s.
                    if (UnityEngine.Random.value < 0.15f) yarnBoredUntil = Time.time + UnityEngine.Random.Range(8f, 20f);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Within close metres horizontally, the cat stops, faces the target, bats and, if pounce
        /// is set, hops every 0.5 to 1.1 s. Farther away it switches to Follow, and modeUntil is
        /// pushed 3 s ahead on every call so Follow lasts as long as the chase.
        /// </summary>
        private void ChaseToy(Vector3 target, float close, bool pounce)
        {
            toyChasing = true;
            toyTarget = target;
            Vector3 to = target - transform.position;
            to.y = 0f;
            if (to.magnitude < close)
            {
                if (to.sqrMagnitude > 0.001f) faceDir = to.normalized;
                moveSpeed = 0f;
                if (pounce && Time.time > nextPounce)
                {
                    nextPounce = Time.time + UnityEngine.Random.Range(0.5f, 1.1f);
                    Hop(0.3f, false);
                }
                if (mode != CatMode.Bat) SetMode(CatMode.Bat, 0.8f);
                return;
            }
            if (mode != CatMode.Follow) SetMode(CatMode.Follow, 3f);
            modeUntil = Time.time + 3f;
        }
        /// <summary>
        /// Only yarn lying on the ground with a non-kinematic body and within 3 m vertically
        /// counts. Its reach is 10 m while it moves faster than 0.5 m/s (squared 0.25) and 3 m
        /// otherwise. The starting bestDist of 99 is larger than either reach.
        /// </summary>
        private bool NearestYarn(Vector3 from, out CatToy best)
        {
            best = null;
            float bestDist = 99f;
            foreach (CatToy toy in CatToys.YarnBalls)
            {
                if (toy == null || toy.Item == null || toy.Item.itemState != ItemState.Ground) continue;
                Rigidbody rb = toy.Item.rig;
                if (rb == null || rb.isKinematic) continue;
                bool rolling = rb.linearVelocity.sqrMagnitude > 0.25f;
                float dist = Vector3.Distance(toy.transform.position, from);
                float reach = rolling ? 10f : 3f;   // a rolling ball catches the eye from further away
                if (dist < reach && dist < bestDist && Mathf.Abs(toy.transform.position.y - from.y) < 3f)
                {
                    bestDist = dist;
                    best = toy;
                }
            }
            return best != null;
        }

        // vine/rope trails: waypoints the owner laid down as they climbed; the cat rides the gaps
        public bool onTrail => trail != null && climbing;
        /// <summary>
        /// Returns the owner's trail only if its start is within 25 m of the cat. An active trail
        /// needs nothing more. A finished trail also needs the cat to be more than 3 m from the
        /// end, nearer the start than the end, at most 1.5 m above the start, and the owner nearer
        /// the end than the start.
        /// </summary>
        private ClimbTrail UsableTrail(Character target)
        {
            ClimbTrail route = CatTrails.For(target);
            if (route == null) return null;
            Vector3 here = transform.position;
            if ((route.Start - here).sqrMagnitude > 25f * 25f) return null;    // the trail is elsewhere
            if (!route.active)
            {
                if ((route.End - here).sqrMagnitude < 3f * 3f) return null;    // the rise is already done
                if ((route.End - here).sqrMagnitude < (route.Start - here).sqrMagnitude
                    || here.y > route.Start.y + 1.5f) return null;             // nearer the top, or above the start
            }
            if (!route.active && (target.Center - route.Start).sqrMagnitude
                < (target.Center - route.End).sqrMagnitude) return null;       // owner went down
            return route;
        }
        private bool StartTrail(ClimbTrail t)
        {
            // Refuses if the cat is already climbing, has no vitals, has less than 0.05 stamina or
            // is not lying on the ground. Gravity and collisions are turned off so FixedTrail's
            // velocity alone moves the body, and the 9999 s Climb mode keeps the mode from timing
            // out.
            if (climbing || vitals == null || vitals.TotalStamina < 0.05f || item.itemState != ItemState.Ground) return false;
            trail = t;
            trailIdx = 0; trailStuck = 0f; trailEndWait = 0f;
            climbing = true;
            climbStart = Time.time;
            rig.useGravity = false;
            rig.detectCollisions = false;
            if (followTarget == null) followTarget = OwnerCharacter();
            SetMode(CatMode.Climb, 9999f);
            Plugin.D($"Cat '{DisplayName}' starts climbing a rope/vine trail ({t.Count} points)");
            return true;
        }
        private void EndTrail()
        {
            trail = null;
            // Only collisions are restored here; the callers in this file pair EndTrail with
            // StopClimbing.
            if (rig != null) rig.detectCollisions = true;
        }
        /// <summary>
        /// Gives the trail index to head for. With no target it is the last point. On an active
        /// trail it is t.Back applied to the point nearest the owner with 1.2. On a finished trail
        /// it is whichever end the owner is closer to.
        /// </summary>
        private int TrailTarget()
        {
            ClimbTrail t = trail;
            Character target = followTarget;
            if (target == null) return t.Count - 1;
            if (t.active) return t.Back(t.Nearest(target.Center), 1.2f);
            // Laid-down trail: the target is at whichever end they took.
            return (target.Center - t.Start).sqrMagnitude < (target.Center - t.End).sqrMagnitude ? 0 : t.Count - 1;
        }
        private void ThinkTrail(float dt)
        {
            if (followTarget == null) followTarget = OwnerCharacter();
            // If the owner is gone or dead, the cat leaves the trail and falls in Air mode for 5
            // s.
            if (followTarget == null || followTarget.data.dead) { EndTrail(); StopClimbing(); SetMode(CatMode.Air, 5f); return; }
            // Stamina is drained only while the cat is moving along the trail, scaled by
            // ClimbStaminaMul.
            if (climbSpeed > 0.05f && !vitals.UseStamina(dt * 0.009f * vitals.ClimbStaminaMul)) climbSpeed = 0f;
        }
        private void FixedTrail()
        {
            ClimbTrail t = trail;
            int target = TrailTarget();
            // The cat steps one index toward the target and only moves to the next index on
            // reaching the current point, so it never skips points.
            int next = target > trailIdx ? trailIdx + 1 : target < trailIdx ? trailIdx - 1 : trailIdx;
            next = Mathf.Clamp(next, 0, t.Count - 1);

            Vector3 normal = t.normals[Mathf.Clamp(trailIdx, 0, t.normals.Count - 1)];
            // The aim point is 0.35 m below the waypoint and 0.05 m out from the wall along the
            // current point's normal.
            Vector3 pos = t.points[next] - Vector3.up * 0.35f + normal * 0.05f;
            Vector3 to = pos - rig.position;
            // Lerp clamps age, so speed stays between 2 and 2.4 × ClimbMul. It drops to zero with
            // no stamina unless stamina is infinite.
            float speed = Mathf.Lerp(2f, 2.4f, age) * vitals.ClimbMul * (vitals.TotalStamina > 0.005f || vitals.InfiniteStamina ? 1f : 0f);
            bool moving = next != trailIdx;
            climbSpeed = moving ? speed : 0f;
            if (moving)
            {
                // The index advances within 0.12 m, and the velocity is capped at distance/fixed
                // step so the cat does not overshoot. With 0.03 m left at a 0.02 s step, it moves
                // at 1.5 m/s.
                if (to.magnitude < 0.12f) trailIdx = next;
                rig.linearVelocity = to.normalized * Mathf.Min(speed, to.magnitude / Time.fixedDeltaTime);
            }
            else
                rig.linearVelocity = Vector3.ClampMagnitude(to * 8f, speed);
            // The cat faces along its motion, or up when idle, flattened onto the wall plane. The
            // wall normal is its up, so its belly stays against the wall.
            Vector3 faceTo = Vector3.ProjectOnPlane(moving ? to.normalized : Vector3.up, normal);
            if (faceTo.sqrMagnitude < 1e-4f) faceTo = Vector3.up;
            rig.MoveRotation(Quaternion.Slerp(rig.rotation, Quaternion.LookRotation(faceTo.normalized, normal), 0.25f));
            rig.angularVelocity = Vector3.zero;
            wallNormal = normal;
            item.ForceSyncForFrames(2);

            // At the end point: owner close → hop off onto something above them; otherwise wait.
            if (!t.active && trailIdx == target && (target == t.Count - 1 || target == 0) && to.magnitude < 0.3f)
            {
                Vector3 exit = t.points[trailIdx];
                if (FindLedge(exit, out Vector3 ledge)) { LeaveTrail(ledge, "hops off"); return; }
                trailEndWait += Time.fixedDeltaTime;
                Character followed = followTarget;
                if (trailEndWait > 0.4f && followed != null && !followed.data.dead)
                {
                    if (followed.data.isClimbing && Time.time >= climbCooldown && vitals.TotalStamina >= 0.05f && FindClimbSurface(out _))
                    {
                        // At rope end: chance to hop onto the same rope and keep climbing
                        EndTrail(); StopClimbing();
                        if (StartClimbing()) return;
                    }
                    if (TryRescueTo(followed, null)) { EndTrail(); return; }
                }
                // Stranded (owner left, rope unreachable): watch you go for a while, then give
                // up and drop so we never hang off a wall forever.
                if (trailEndWait > 8f) { EndTrail(); StopClimbing(); SetMode(CatMode.Air, 5f); }
            }
            // If the cat should be moving but stays under 0.1 m/s for 1.5 s, it is placed straight
            // onto the aim point.
            if (moving && rig.linearVelocity.sqrMagnitude < 0.01f) trailStuck += Time.fixedDeltaTime;
            else trailStuck = 0f;
            if (trailStuck > 1.5f) { rig.position = pos; trailStuck = 0f; }   // wedged: pop along the wall
        }

        /// <summary>
        /// Probes straight down from 2.5 m above exit: first at exit itself, then 0.8 and 1.6 m
        /// toward the owner, then 0.8 and 1.6 m in eight compass directions. The first hit that is
        /// flat enough (normal.y ≥ 0.55, a slope up to about 56°) and no more than 1.8 m below exit
        /// wins. The 5.5 m ray reaches 3 m below exit.
        /// </summary>
        private bool FindLedge(Vector3 exit, out Vector3 point)
        {
            point = default;
            Vector3 away = followTarget != null ? followTarget.Center - exit : Vector3.zero;
            away.y = 0f;
            var dirs = new List<Vector3> { Vector3.zero };
            if (away.sqrMagnitude > 0.01f) { dirs.Add(away.normalized * 0.8f); dirs.Add(away.normalized * 1.6f); }
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                dirs.Add(d * 0.8f);
                dirs.Add(d * 1.6f);
            }
            foreach (Vector3 d in dirs)
            {
                Vector3 start = exit + d + Vector3.up * 2.5f;
                if (RaycastIgnoreSelf(start, Vector3.down, 5.5f, out RaycastHit hit)
                    && hit.normal.y >= 0.55f && hit.point.y >= exit.y - 1.8f)
                {
                    point = hit.point + Vector3.up * 0.05f;
                    return true;
                }
            }
            return false;
        }
    }
}
