/*
 * Drives a cat's skeleton procedurally each frame without animation clips. LateUpdate applies a
 * distance- and visibility-based throttle, then Animate clears every bone target, picks one base
 * pose from the brain's state in a fixed priority order, layers gait and overlays as additive
 * offsets, smooths everything onto the bones in Apply and finally animates eyelids, pupils and
 * eyeballs in Face. Targets are rebuilt from zero on each update, while the current bone
 * rotations, hips offset and root transform keep their smoothed values across updates so pose
 * changes blend. Emotes are started only through PlayEmote and are timed against emoteStart and
 * emoteEnd.
 */
using UnityEngine;

namespace PeakCats;

/// <summary>
/// Procedural animation for the 25-bone cat rig: poses, gait, emotes, overlays and the face.
/// </summary>
internal class CatAnimator : MonoBehaviour
{
    /// <summary>
    /// Source of all state that picks poses, sizes the rig and tunes the face; LateUpdate skips the
    /// update while it is null.
    /// </summary>
    private CatBrain brain = null!;
    private Item item = null!;
    /// <summary>
    /// Physics body whose horizontal velocity feeds the gait; while it is null Animate uses zero
    /// velocity, so no gait plays.
    /// </summary>
    private Rigidbody? rig;
    /// <summary>
    /// Root of the rig; Apply sets its local rotation, position and scale, and Ready reports
    /// whether it was found.
    /// </summary>
    private Transform rigRoot = null!;
    /// <summary>
    /// Bone transforms indexed by the constants below; an entry stays null when no descendant
    /// carries the matching name, and Apply skips such entries.
    /// </summary>
    private readonly Transform[] bones = new Transform[N];
    /// <summary>
    /// Bone names in index order: position i must match the constant with value i, so ear_L is 5
    /// and tail5 is 24; reordering one without the other sends poses to the wrong bones.
    /// </summary>
    private static readonly string[] Names =
    {
        "hips", "spine", "chest", "neck", "head",
        "ear_L", "ear_R",
        "arm_L", "fore_L", "hand_L",
        "thigh_L", "shin_L", "foot_L",
        "arm_R", "fore_R", "hand_R",
        "thigh_R", "shin_R", "foot_R",
        "tail0", "tail1", "tail2", "tail3", "tail4", "tail5"
    };

    /// <summary>
    /// Hips local position at load; Apply adds the smoothed offset to it each update rather than
    /// accumulating onto the live position.
    /// </summary>
    private Vector3 hipsRest;
    /// <summary>
    /// Used only as a visibility test in the LateUpdate throttle; when null the cat is treated as
    /// visible.
    /// </summary>
    private SkinnedMeshRenderer? body;

    /// <summary>
    /// Legs relies on each limb's three bones being consecutive (arm, forearm, hand; thigh, shin,
    /// foot) and TailCurve on the five tail bones after Tail0; N is the bone count and the size of
    /// the per-bone arrays.
    /// </summary>
    private const int Hips = 0, Spine = 1, Chest = 2, Neck = 3, Head = 4, EarL = 5, EarR = 6, ArmL = 7, ForeL = 8, HandL = 9,
        ThighL = 10, ShinL = 11, FootL = 12, ArmR = 13, ForeR = 14, HandR = 15, ThighR = 16, ShinR = 17, FootR = 18, Tail0 = 19, N = 25;
    /// <summary>
    /// Per-bone target Euler angles in degrees (x pitch, y yaw, z roll), zeroed at the start of
    /// Animate and written by Set and Add.
    /// </summary>
    private readonly Vector3[] target = new Vector3[N];
    /// <summary>
    /// Smoothed rotations actually placed on the bones, carried between updates so switching poses
    /// blends instead of snapping.
    /// </summary>
    private readonly Quaternion[] current = new Quaternion[N];
    /// <summary>
    /// hipsOffset is this update's desired hips displacement from hipsRest; hipsOffsetCur is its
    /// smoothed value.
    /// </summary>
    private Vector3 hipsOffset, hipsOffsetCur;
    private Vector3 rootPosCur;
    /// <summary>
    /// Smoothed root transform; the root targets start at identity and zero in every Animate, so
    /// the root returns there whenever no branch sets them.
    /// </summary>
    private Quaternion rootRotCur = Quaternion.identity;
    /// <summary>
    /// gait is the running stride phase in radians, speedSm the smoothed ground speed, and t0 a
    /// random per-cat offset added to time so cats holding the same pose do not sway in step.
    /// </summary>
    private float gait, speedSm, t0;

    private CatMesh.Eye? eyeL, eyeR;
    /// <summary>
    /// blink and sleepLid are lid closure from 0 open to 1 shut; blinkHold counts down how long the
    /// current blink keeps its target; slowBlinkUntil ends a window in which blinks are shallower
    /// and slower.
    /// </summary>
    private float blink, blinkTarget, nextBlink, blinkHold, slowBlinkUntil;
    private float happy, sleepLid;
    /// <summary>
    /// Twitch strengths decay from 1 toward 0; nextEarTwitch is the time of the next random twitch.
    /// </summary>
    private float earTwitchL, earTwitchR, nextEarTwitch;
    private Vector3 lookPoint;
    private float nextSaccade;
    /// <summary>
    /// False until the first look point is chosen; head tracking is skipped while false.
    /// </summary>
    private bool hasLookPoint;
    /// <summary>
    /// Eye target jittered around lookPoint, refreshed once nextEyeDart passes.
    /// </summary>
    private Vector3 eyeLookPoint;
    private float nextEyeDart;
    /// <summary>
    /// Current pupil width, eased toward its computed target in Face and reset to the type's size
    /// in OnIdentity.
    /// </summary>
    private float pupil;
    private float lastVoice;
    private CatSound lastVoiceKind;
    /// <summary>
    /// Time gathered since the last Animate, compared against the throttle interval in LateUpdate.
    /// </summary>
    private float updateAccum;

    /// <summary>
    /// True once Awake found the rig.
    /// </summary>
    public bool Ready => rigRoot != null;
    public Transform HeadBone => bones[Head];

    // ---------- setup ----------

    private void Awake()
    {
        brain = GetComponent<CatBrain>();
        item = GetComponent<Item>();
        rigRoot = transform.Find("Visual/CatRig");
        // Without the rig nothing can be posed, so the component disables itself and Ready stays
        // false.
        if (rigRoot == null)
        {
            Plugin.Log.LogError("Cat has no rig!");
            enabled = false;
            return;
        }
        for (int i = 0; i < N; i++)
        {
            // Depth-first search, so bones can sit at any depth below the rig; the first transform
            // with the name wins.
            bones[i] = FindDeep(rigRoot, Names[i]);
        }
        // Captured before any animation has moved the hips.
        hipsRest = bones[Hips].localPosition;
        for (int i = 0; i < N; i++)
        {
            // Starting at identity means the first updates blend from identity local rotations
            // toward the first pose.
            current[i] = Quaternion.identity;
        }
        body = rigRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
        eyeL = FindEye(bones[Head], "Eye_L");
        eyeR = FindEye(bones[Head], "Eye_R");
        // Random phase of up to 100 s, added to Time.time in Animate.
        t0 = Random.value * 100f;
        // First blink comes 1 to 4 s after spawn.
        nextBlink = Time.time + Random.Range(1f, 4f);
    }

    private void Start()
    {
        // Cached once here; Animate falls back to zero velocity while it is null.
        rig = item.rig;
    }

    /// <summary>
    /// Pre-order recursive search: checks the node itself, then each child subtree in order,
    /// returning the first match or null when nothing matches.
    /// </summary>
    private static Transform? FindDeep(Transform t, string n)
    {
        if (t.name == n)
        {
            return t;
        }
        foreach (Transform c in t)
        {
            Transform? f = FindDeep(c, n);
            if (f != null)
            {
                return f;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the eye handle from a direct child of the head; each sub-part may be null, which
    /// ApplyEye checks, and the renderer list includes inactive children.
    /// </summary>
    private static CatMesh.Eye? FindEye(Transform head, string name)
    {
        Transform? e = head.Find(name);
        if (e == null)
        {
            return null;
        }
        return new CatMesh.Eye
        {
            ball = e.Find("Ball"),
            pupil = e.Find("Ball/Pupil"),
            lidUpper = e.Find("LidUpper"),
            lidLower = e.Find("LidLower"),
            renderers = e.GetComponentsInChildren<Renderer>(true)
        };
    }

    // ---------- events ----------

    // ReSharper disable once UnusedMember.Global
    public void OnIdentity()
    {
        // Looks the rig up again instead of using rigRoot, and does nothing when the rig or a
        // skinned mesh under it is missing.
        Transform? catRig = transform.Find("Visual/CatRig");
        if (catRig == null)
        {
            return;
        }
        SkinnedMeshRenderer? smr = catRig.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (smr == null)
        {
            return;
        }
        // Applies the coat for the brain's type id and sets pupil straight to that type's size, so
        // Face eases from the new value rather than from the old one.
        CatMesh.SetCoatOnInstance(catRig, brain.typeId);
        pupil = brain.Type.PupilSize;
    }

    // ReSharper disable once UnusedMember.Global
    public void OnVoice(CatSound s)
    {
        // Stamps the time used by the head bob in Overlays; the sound kind is stored as well.
        lastVoice = Time.time;
        lastVoiceKind = s;
    }

    // ReSharper disable once UnusedMember.Global
    public void OnPetChanged(bool on)
    {
    }

    /// <summary>
    ///     Local emote player - shared by voice (gesture-emitting SFX) and right-click scroll. Driven off local time only so
    ///     this cat's choreography needs no networking; the synced SFX event is what other players see.
    /// </summary>
    public void PlayEmote(CatEmote kind, float seconds)
    {
        // A new call replaces any running emote and restarts its clock; PoseEmote measures et from
        // emoteStart.
        emote = kind;
        emoteStart = Time.time;
        emoteEnd = Time.time + seconds;
        // These four kinds also open a 1.2 s slow-blink window; it only changes how a blink
        // falling inside it looks, since Face starts blinks on its own timer.
        if (kind is CatEmote.ThumbsUp or CatEmote.Sassy or CatEmote.Cheer or CatEmote.Wave)
        {
            slowBlinkUntil = Time.time + 1.2f;
        }
    }

    // ---------- per-frame ----------
    private CatEmote emote;
    private float emoteStart, emoteEnd;

    /// <summary>
    /// emote keeps its value after it expires, so this time check is what ends an emote.
    /// </summary>
    private bool EmoteActive => emote != CatEmote.None && Time.time < emoteEnd;
    private bool rootSnap; // cancel slerp lag this frame (backflip pivot)

    private void LateUpdate()
    {
        if (rigRoot == null || brain == null)
        {
            return;
        }
        // Distance LOD: full within 35 m (throttled when unseen), throttled 35-90 m, off beyond.
        Camera? cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        // With no camera the distance is 0, so the cat animates at full rate.
        float dist = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : 0f;
        // Example: at 50 m the interval is 0.1 s; at 20 m it is 0 (every frame) while the renderer
        // is visible and 0.1 s while it is not; beyond 90 m it is -1 and nothing runs.
        float interval = dist > 90f ? -1f : dist > 35f ? 0.1f : body == null || body.isVisible ? 0f : 0.1f;
        if (interval < 0f)
        {
            // Returning before the accumulator grows means a cat that comes back into range does
            // not catch up with one large step.
            return;
        }
        updateAccum += Time.deltaTime;
        if (updateAccum < interval)
        {
            return;
        }
        // The whole gathered time becomes the step, capped at 0.1 s so a long gap advances the
        // gait phase, blink countdown and smoothing by at most that much.
        float dt = Mathf.Min(updateAccum, 0.1f);
        updateAccum = 0f;
        Animate(dt);
    }

    private void Animate(float dt)
    {
        // Per-cat shifted time used by the pose oscillators; emotes use et from emoteStart
        // instead.
        float t = Time.time + t0;
        for (int i = 0; i < N; i++)
        {
            // Targets restart from zero each update, so a bone no pose touches relaxes toward
            // identity.
            target[i] = Vector3.zero;
        }
        hipsOffset = Vector3.zero;
        Vector3 rootPos = Vector3.zero;
        Quaternion rootRot = Quaternion.identity;
        Vector3 v = rig != null ? rig.linearVelocity : Vector3.zero;
        Vector3 hv = new(v.x, 0, v.z);
        // Only horizontal speed counts, and only while the item lies on the ground and the brain
        // reports grounded; otherwise the smoothed speed eases toward zero.
        float targetSpeed = item.itemState == ItemState.Ground && brain.grounded ? hv.magnitude : 0f;
        // Frame-rate independent smoothing: at dt = 1/60 the factor is about 0.125, so roughly an
        // eighth of the gap closes per update.
        speedSm = Mathf.Lerp(speedSm, targetSpeed, 1f - Mathf.Exp(-dt * 8f));

        bool held = item.itemState == ItemState.Held;
        bool asleep = brain.sleeping;
        bool passed = brain.passedOut;
        CatMode mode = brain.mode;

        // Emotes are suppressed by sleep, passing out and the soul state; held and perched cats
        // only wave a paw whatever the emote kind.
        bool emoting = EmoteActive && !asleep && !passed && !brain.soul;
        bool playingDead = false;
        // The branches are exclusive and ordered by priority: soul, passed out, held, perched,
        // standing emote, climbing, airborne, asleep, wind grip, then the brain's mode; only the
        // last branch can add the walking gait.
        if (brain.soul)
        {
            PoseLoaf(t);
        }
        else if (passed)
        {
            PosePassedOut(t);
        }
        else if (held)
        {
            PoseHeld(t, asleep);
            // Held and perched poses also move the rig root, with the position offset scaled by
            // the cat's size.
            rootRot = Quaternion.Euler(0, Plugin.HoldYaw.Value, 0);
            rootPos = CatPrefabBuilder.HeldVisualOffset * brain.Size;
            if (emoting)
            {
                PawWave(t);
            }
        }
        else if (brain.Perched)
        {
            PosePerch(t, asleep);
            rootRot = Quaternion.Euler(-42, 0, 0);
            rootPos = new Vector3(0, -0.02f, 0.06f) * brain.Size;
            if (emoting)
            {
                PawWave(t);
            }
        }
        else if (emoting && brain.grounded && !brain.climbing && speedSm < 0.35f)
        {
            float et = Time.time - emoteStart;
            // Play dead counts as shut eyes for the overlays and the face, like sleep.
            playingDead = emote == CatEmote.PlayDead;
            PoseEmote(emote, t, et, ref rootRot, ref rootPos);
        }
        else if (brain.climbing)
        {
            PoseClimb(t);
        }
        else if (!brain.grounded && brain.airTime > 0.15f)
        {
            PoseAir(t);
        }
        else if (asleep)
        {
            PoseSleep(t);
        }
        else if (brain.windGrip && speedSm < 0.08f && mode != CatMode.Eat)
        {
            PoseSphinx(t);
        }
        else
        {
            switch (mode)
            {
                case CatMode.Sit:
                    PoseSit(t);
                    break;
                case CatMode.Groom:
                    PoseSit(t);
                    PoseGroom(t);
                    break;
                case CatMode.Stretch:
                case CatMode.Wake:
                    PoseStretch(t);
                    break;
                case CatMode.Loaf:
                    // Parity of the brain's seed picks a fixed loaf variant per cat.
                    if (brain.seed % 2 == 0)
                    {
                        PoseSphinx(t);
                    }
                    else
                    {
                        PoseLoaf(t);
                    }
                    break;
                case CatMode.Bat:
                    PoseSit(t);
                    PoseBat(t);
                    break;
                case CatMode.Eat:
                    PoseEat(t);
                    break;
                case CatMode.Vigil:
                    if (speedSm < 0.08f)
                    {
                        PoseLoaf(t);
                    }
                    else
                    {
                        PoseStand(t);
                    }
                    break;
                default:
                    PoseStand(t);
                    break;
            }
            // Gait is added on top of whichever mode pose was set, using the same 0.08 threshold
            // that separates resting from moving above.
            if (speedSm > 0.08f)
            {
                PoseGait(t, dt);
            }
        }

        // Order matters: Overlays adds to targets before Apply smooths them onto the bones, and
        // Face runs last so the eyes work from the bones after this update's pose.
        Overlays(t, dt, held, asleep || passed || playingDead);
        Apply(dt, rootRot, rootPos);
        Face(t, dt, held, asleep || passed || playingDead);
    }

    /// <summary>
    /// Set overwrites a bone's target, so a later call wins; Add layers an offset onto whatever is
    /// already there.
    /// </summary>
    private void Set(int b, float x, float y = 0, float z = 0)
    {
        target[b] = new Vector3(x, y, z);
    }

    private void Add(int b, float x, float y = 0, float z = 0)
    {
        target[b] += new Vector3(x, y, z);
    }

    /// <summary>
    /// Writes three consecutive bones from arm and three from thigh, so both arguments must be the
    /// first bone of a limb chain.
    /// </summary>
    private void Legs(int arm, float a, float f, float h, int thigh, float th, float sh, float ft)
    {
        Set(arm, a);
        Set(arm + 1, f);
        Set(arm + 2, h);
        Set(thigh, th);
        Set(thigh + 1, sh);
        Set(thigh + 2, ft);
    }

    /// <summary>
    /// Tail0 gets the base angles and each of the five following segments the per-segment ones;
    /// since each segment is rotated relative to its parent, the per-segment angles build up along
    /// the tail.
    /// </summary>
    private void TailCurve(float basePitch, float segPitch, float baseYaw = 0, float segYaw = 0)
    {
        Set(Tail0, basePitch, baseYaw);
        for (int i = 1; i < 6; i++)
        {
            Set(Tail0 + i, segPitch, segYaw);
        }
    }

    /// <summary>
    /// Raises the right arm and swings its roll 18 degrees either side of 45 at about 1.4 cycles
    /// per second.
    /// </summary>
    private void PawWave(float t)
    {
        Set(ArmR, -135, 0, 45 + Mathf.Sin(t * 9f) * 18f);
        Set(ForeR, -20, 0, 0);
        Set(HandR, -20, 0, 0);
    }

    /// <summary>
    /// Sitting up on the haunches: starts from the sit pose and then overrides the torso, head and
    /// all four legs.
    /// </summary>
    private void PoseBeg()
    {
        PoseSit(0);
        hipsOffset = new Vector3(0, -0.07f, -0.04f);
        Set(Hips, -44, 0, 0);
        Set(Spine, -12, 0, 0);
        Set(Chest, -6, 0, 0);
        Set(Neck, 26, 0, 0);
        Set(Head, 26, 0, 0);
        Legs(ArmL, -35, -70, -20, ThighL, -30, 150, -75);
        Legs(ArmR, -35, -70, -20, ThighR, -30, 150, -75);
    }

    /// <summary>
    /// et is seconds since the emote started, so each emote's motion begins at the same phase; only
    /// the backflip writes rootRot and rootPos.
    /// </summary>
    private void PoseEmote(CatEmote e, float t, float et, ref Quaternion rootRot, ref Vector3 rootPos)
    {
        switch (e)
        {
            case CatEmote.Wave:
                PoseSit(t);
                PawWave(t);
                Set(Head, 20, -8, 10);
                break;
            case CatEmote.Salute:
                PoseSit(t);
                Set(ArmR, -150, 0, 48);
                Set(ForeR, -100, 0, 0);
                Set(HandR, -30, 0, 0);
                Set(Head, 14, 0, 0);
                Set(Neck, 10, 0, 0);
                break;
            case CatEmote.Dance:
            {
                PoseStand(t);
                // w runs a full cycle about once a second; each arm lifts only on its half of the
                // wave (right while w is negative, left while positive), and the hips bob up at
                // both peaks.
                float w = Mathf.Sin(et * 6.3f);
                Set(Hips, 0, 0, w * 10);
                Set(Spine, 0, 0, -w * 6);
                Set(Chest, 0, w * 8, -w * 4);
                Set(Head, 4 + Mathf.Sin(et * 12.6f) * 8, -w * 10, w * 8);
                Legs(ArmR, -35 * Mathf.Max(0, -w), -30 * Mathf.Max(0, -w), 0, ThighR, 0, 0, 0);
                Legs(ArmL, -35 * Mathf.Max(0, w), -30 * Mathf.Max(0, w), 0, ThighL, 0, 0, 0);
                TailCurve(40, 8, w * 35, w * 10);
                hipsOffset = new Vector3(0, Mathf.Abs(w) * 0.018f, 0);
                break;
            }
            case CatEmote.BegDance:
            {
                PoseBeg();
                float w = Mathf.Sin(et * 5f);
                Set(Hips, -44, 0, w * 12);
                Set(Chest, -6, 0, -w * 8);
                Set(Head, 26, 0, w * 14);
                Set(ArmR, -35 - w * 25, 0, 0);
                Set(ArmL, -35 + w * 25, 0, 0);
                break;
            }
            case CatEmote.Clap:
            {
                PoseBeg();
                // c sweeps between 0 and 1 about 2.2 times a second, mirrored on the two arms so
                // the paws meet and part.
                float c = (Mathf.Sin(et * 14f) + 1f) * 0.5f;
                Set(ArmR, -100, 0, 8 + c * 30);
                Set(ArmL, -100, 0, -(8 + c * 30));
                Set(ForeR, -50, 0, 0);
                Set(ForeL, -50, 0, 0);
                break;
            }
            case CatEmote.Flex:
            {
                PoseBeg();
                Set(ArmR, -100, 0, 50);
                Set(ArmL, -100, 0, -50);
                Set(ForeR, -120, 0, 0);
                Set(ForeL, -120, 0, 0);
                Set(Chest, -16, 0, 0);
                Set(Head, 18, 0, 0);
                break;
            }
            case CatEmote.ThumbsUp:
                PoseSit(t);
                Set(ArmR, -85, 0, 42);
                Set(ForeR, -30, 0, 0);
                Set(HandR, -40, 0, 0);
                Set(Head, 24, 0, 12);
                break;
            case CatEmote.Backflip:
            {
                // u goes from 0 to 1 over 0.8 s and eased is its smoothstep; at et = 0.4 s, u =
                // 0.5 and eased = 0.5, so the root is pitched -180 degrees and lifted
                // 4*0.5*0.5*0.32 = 0.32 times the size.
                float u = Mathf.Clamp01(et / 0.8f);
                float eased = u * u * (3 - 2 * u);
                PoseAir(t);
                Legs(ArmR, -80, -60, 0, ThighR, 70, 60, 0);
                Legs(ArmL, -80, -60, 0, ThighL, 70, 60, 0);
                // After the flip the root targets stay at identity and zero, so the rig settles
                // back with the normal root lag.
                if (u >= 1)
                {
                    PoseStand(t);
                    break;
                }
                // Rotating by rootRot and shifting by pivot - rootRot*pivot turns the rig about a
                // point 0.18 size units above its root instead of about the root itself.
                Vector3 pivot = new Vector3(0, 0.18f, 0) * brain.Size;
                rootRot = Quaternion.Euler(-360 * eased, 0, 0);
                // Makes Apply take this update's root exactly, so the spin is not smoothed away;
                // Apply clears the flag after one use.
                rootSnap = true;
                rootPos = pivot - rootRot * pivot + Vector3.up * (4 * u * (1 - u) * 0.32f * brain.Size);
                break;
            }
            case CatEmote.Sit:
                PoseSit(t);
                break;
            case CatEmote.PlayDead:
                PosePassedOut(t);
                break;
            case CatEmote.Panic:
                PoseStand(t);
                TailCurve(85, 2, 0, 0);
                // The head shakes ±35 degrees of yaw about 2.2 times a second while the hips
                // bounce.
                Set(Head, -8, Mathf.Sin(et * 14f) * 35, 0);
                Set(Neck, -14, 0, 0);
                Set(EarL, -40, 0, 30);
                Set(EarR, -40, 0, -30);
                hipsOffset = new Vector3(0, Mathf.Abs(Mathf.Sin(et * 12f)) * 0.025f, 0);
                break;
            case CatEmote.Sad:
                PoseSphinx(t);
                Set(Neck, 22, 0, 0);
                Set(Head, 28, 0, 0);
                Set(EarL, -35, 0, 40);
                Set(EarR, -35, 0, -40);
                TailCurve(-14, -1, 10, 3);
                break;
            case CatEmote.Shrug:
                PoseSit(t);
                Set(Head, 26, 0, 22);
                Set(ArmR, 20, 0, 0);
                Set(ArmL, 20, 0, 0);
                Set(EarL, 0, 0, 25);
                Set(EarR, 0, 0, 25);
                break;
            case CatEmote.Think:
                PoseSit(t);
                Set(ArmR, -125, 0, 28);
                Set(ForeR, -105, 0, 0);
                Set(HandR, -20, 0, 0);
                Set(Head, 30, 12, 14);
                break;
            case CatEmote.No:
                PoseSit(t);
                Set(Head, 24, Mathf.Sin(et * 9f) * 28, 0);
                break;
            case CatEmote.Sassy:
                PoseLoaf(t);
                Set(Head, 4, 70, 0);
                Set(Neck, -8, 10, 0);
                TailCurve(20, 12, 40, 10);
                break;
            case CatEmote.Punch:
                PoseBeg();
                // Alternating jabs: the right arm extends on the negative half of p, the left on
                // the positive half.
                float p = Mathf.Sin(et * 11f);
                Set(ArmR, -90 - Mathf.Max(0, -p) * 40, 0, 20);
                Set(ArmL, -90 - Mathf.Max(0, p) * 40, 0, -20);
                Set(ForeR, -20 + Mathf.Max(0, -p) * 20, 0, 0);
                Set(ForeL, -20 + Mathf.Max(0, p) * 20, 0, 0);
                break;
            case CatEmote.Cheer:
                PoseBeg();
                float ch = Mathf.Sin(et * 10f) * 12;
                Set(ArmR, -150, 0, 45 + ch);
                Set(ArmL, -150, 0, -(45 + ch));
                Set(ForeR, -10, 0, 0);
                Set(ForeL, -10, 0, 0);
                Set(Head, 10, 0, 0);
                break;
            default:
                PoseStand(t);
                break;
        }
    }

    // ---------- poses ----------

    private void PoseStand(float t)
    {
        // Base standing pose: only tail, neck and head are set, so legs and torso rest at zero.
        TailCurve(38, 9);
        Set(Neck, -6);
        Set(Head, 4);
    }

    private void PoseSit(float t)
    {
        // Sitting lowers and pulls back the hips; PoseBeg, the groom and bat layers and several
        // emotes start from this pose.
        hipsOffset = new Vector3(0, -0.075f, -0.03f);
        Set(Hips, -30, 0, 0);
        Set(Spine, -10, 0, 0);
        Set(Chest, -4, 0, 0);
        Set(Neck, 18, 0, 0);
        Set(Head, 26, 0, 0);
        Legs(ArmR, 44, 0, 0, ThighR, -50, 138, -58);
        Legs(ArmL, 44, 0, 0, ThighL, -50, 138, -58);
        TailCurve(-10, -2, 50, 24);
    }

    private void PoseSphinx(float t)
    {
        hipsOffset = new Vector3(0, -0.098f, 0);
        Set(Neck, -8, 0, 0);
        Set(Head, 10, 0, 0);
        Legs(ArmR, -72, -12, 8, ThighR, -78, 118, -40);
        Legs(ArmL, -72, -12, 8, ThighL, -78, 118, -40);
        TailCurve(-12, -1, 58, 22);
    }

    private void PoseLoaf(float t)
    {
        hipsOffset = new Vector3(0, -0.1f, 0);
        Set(Neck, -2, 0, 0);
        Set(Head, 12, 0, 0);
        Legs(ArmR, 70, -140, 30, ThighR, -78, 118, -40);
        Legs(ArmL, 70, -140, 30, ThighL, -78, 118, -40);
        TailCurve(-10, 0, 70, 28);
    }

    private void PoseSleep(float t)
    {
        PoseLoaf(t);
        hipsOffset = new Vector3(0, -0.108f, 0);
        Set(Hips, 0, 0, 10);
        Set(Spine, 0, 14, 4);
        Set(Chest, 0, 16, 4);
        Set(Neck, 28, 34, -8);
        Set(Head, 26, 26, -22);
        TailCurve(-8, 0, 88, 34);
    }

    private void PoseStretch(float t)
    {
        hipsOffset = new Vector3(0, -0.010f, -0.015f);
        Set(Spine, 14, 0, 0);
        Set(Chest, 12, 0, 0);
        Set(Neck, -26);
        Set(Head, -30);
        Legs(ArmR, -66, -18, 10, ThighR, 6, 6, 0);
        Legs(ArmL, -66, -18, 10, ThighL, 6, 6, 0);
        TailCurve(62, 6, 0, 0);
    }

    /// <summary>
    /// Layers onto the sit pose: overwrites the right foreleg and adds to neck and head, so it has
    /// to run after PoseSit.
    /// </summary>
    private void PoseGroom(float t)
    {
        float w = Mathf.Sin(t * 9f);
        Set(ArmR, -95, 0, 8);
        Set(ForeR, -70 + w * 6, 0, 0);
        Set(HandR, -30, 0, 0);
        Add(Neck, 18, -8);
        Add(Head, 22 + w * 7, -14, 6);
    }

    private void PoseBat(float t)
    {
        float w = Mathf.Sin(t * 13f);
        // Swats come only while both waves are positive, giving bursts of fast 13 rad/s strokes
        // under a slow 2.3 rad/s envelope; at swat = 1 the arm pitch reaches -110.
        float swat = Mathf.Max(0, w) * Mathf.Max(0, Mathf.Sin(t * 2.3f));
        Set(ArmR, -40 - swat * 70, 0, -swat * 18);
        Set(ForeR, -10 - swat * 40, 0, 0);
        Add(Head, 8);
    }

    private void PoseEat(float t)
    {
        PoseStand(t);
        float g = Mathf.Sin(t * 10f);
        Set(Neck, 28);
        Set(Head, 38 + g * 5);
        Set(ArmR, -8);
        Set(ArmL, -8);
        hipsOffset = new Vector3(0, -0.010f, 0);
    }

    private void PoseAir(float t)
    {
        Legs(ArmR, -40, -10, 0, ThighR, 38, 10, 0);
        Legs(ArmL, -40, -10, 0, ThighL, 38, 10, 0);
        TailCurve(48, 6, 0, 0);
        Set(Neck, -10, 0, 0);
    }

    private void PoseClimb(float t)
    {
        // Leg swing scales with climb speed, at full amplitude from 0.33 up and none at 0.
        float s = Mathf.Sin(t * 7f) * Mathf.Clamp01(brain.climbSpeed * 3f);
        Legs(ArmR, -60 - s * 25, -20, 10, ThighR, 25 + s * 20, 20, 0);
        Legs(ArmL, -60 + s * 25, -20, 10, ThighL, 25 - s * 20, 20, 0);
        TailCurve(-30, -4, 0, 0);
        Set(Neck, -20);
        Set(Head, -10);
    }

    private void PosePerch(float t, bool asleep)
    {
        // Perching clears the hips offset and relies on the -42 degree root pitch set in Animate
        // for the body angle.
        hipsOffset = Vector3.zero;
        Set(Hips, 0, 0, 0);
        Set(Spine, 20);
        Set(Chest, 22);
        Legs(ArmR, -24, -44, 22, ThighR, 42, 16, 8);
        Legs(ArmL, -30, -38, 20, ThighL, 48, 12, 8);
        float sway = Mathf.Sin(t * 2.1f);
        Set(Tail0, -34, sway * 26, 0);
        for (int i = 1; i < 6; i++)
        {
            // Each tail segment lags the one before by 0.45 rad, giving a travelling sway.
            Set(Tail0 + i, -6, Mathf.Sin(t * 2.1f - i * 0.45f) * 9f, 0);
        }
        if (asleep)
        {
            Set(Neck, 18, 10);
            Set(Head, 22, 14, -10);
        }
        else
        {
            Set(Neck, -14);
            Set(Head, -2);
        }
    }

    private void PoseHeld(float t, bool asleep)
    {
        hipsOffset = new Vector3(0, -0.06f, 0);
        Legs(ArmR, -48, -28, 12, ThighR, -50, 70, -20);
        Legs(ArmL, -48, -28, 12, ThighL, -50, 70, -20);
        TailCurve(-55, -8, 20, 4);
        if (asleep)
        {
            Set(Neck, 25, 20);
            Set(Head, 30, 18, -15);
        }
        else
        {
            Set(Neck, -6);
            Set(Head, 4);
        }
    }

    private void PosePassedOut(float t)
    {
        hipsOffset = new Vector3(0, -0.10f, 0);
        Set(Hips, 0, 0, 78); // tipped onto side
        Legs(ArmR, -35, -10, 0, ThighR, 25, 10, 0);
        Legs(ArmL, -25, -10, 0, ThighL, 15, 10, 0);
        Set(Neck, 10, 0, -10);
        Set(Head, 15, 0, -20);
        TailCurve(-10, -2, 25, 6);
    }

    private void PoseGait(float t, float dt)
    {
        // Stride and swing step up with speed: above 2.2 use 0.42 and 42, above 1 use 0.3 and 32,
        // else 0.2 and 22. The phase advances π per stride length, e.g. speed 1.5 with stride 0.3
        // adds 5π rad per second, 2.5 leg cycles per second.
        float stride = speedSm > 2.2f ? 0.42f : speedSm > 1f ? 0.3f : 0.2f;
        gait += dt * speedSm / stride * Mathf.PI;

        float amp = speedSm > 2.2f ? 42f : speedSm > 1f ? 32f : 22f;
        float lift = speedSm > 1f ? 55f : 40f;

        // Swings the upper bone by sin(phase) and bends the middle bone only during the half-cycle
        // where the upper angle is rising (cos positive), with the end bone counter-rotated by 0.4
        // of that bend; hind legs bend at 0.8 of the front lift.
        void Leg(int upper, float ph, bool front)
        {
            float s = Mathf.Sin(ph);
            float lifting = Mathf.Cos(ph);
            target[upper] += new Vector3(s * amp, 0, 0);
            target[upper + 1] += new Vector3((front ? 1f : 0.8f) * Mathf.Max(0, lifting) * lift, 0, 0);
            target[upper + 2] += new Vector3(-Mathf.Max(0, lifting) * lift * 0.4f, 0, 0);
        }

        // Diagonal pairs move together: left front with right hind lagging 0.2 rad, then right
        // front with left hind half a cycle later.
        Leg(ArmL, gait, true);
        Leg(ThighR, gait + 0.2f, false);
        Leg(ArmR, gait + Mathf.PI, true);
        Leg(ThighL, gait + Mathf.PI + 0.2f, false);
        // The hips rise twice per gait cycle and the head nods at double the gait rate.
        hipsOffset += new Vector3(0, Mathf.Abs(Mathf.Sin(gait)) * 0.006f, 0);
        Add(Head, Mathf.Sin(gait * 2f) * 2f);
        Add(Tail0, 6, Mathf.Sin(gait) * 6f);
    }

    // ---------- overlays ----------

    private void Overlays(float t, float dt, bool held, bool eyesShut)
    {
        // With eyes shut, breathing slows from 3.4 to 1.6 rad/s and the hips rise deepens from
        // 0.0012 to 0.0025; spine and chest pitch in opposite directions.
        float breath = eyesShut ? Mathf.Sin(t * 1.6f) : Mathf.Sin(t * 3.4f);
        Add(Spine, breath * 1.2f);
        Add(Chest, -breath * 1.6f);
        hipsOffset += new Vector3(0, breath * (eyesShut ? 0.0025f : 0.0012f), 0);

        // Wag amplitude in priority order: sleeping 2.5, batting 22, petted 12, otherwise 9
        // degrees; batting also speeds the wag from 1.6 to 5 rad/s.
        float wagAmp = brain.sleeping ? 2.5f : brain.mode == CatMode.Bat ? 22f : brain.petting ? 12f : 9f;
        float wagFreq = brain.mode == CatMode.Bat ? 5f : 1.6f;
        for (int i = 0; i < 6; i++)
        {
            // Each segment lags the previous by 0.65 rad and swings more toward the tip, from 0.4
            // of the amplitude at Tail0 to 1.1 at the last segment.
            Add(Tail0 + i, 0, Mathf.Sin(t * wagFreq - i * 0.65f) * wagAmp * (0.4f + i * 0.14f));
        }
        // Raising the positive half-sine to the 20th power leaves a narrow spike near each peak,
        // roughly once every 9 s.
        if (brain.sleeping)
        {
            Add(Tail0 + 5, 0, Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * 0.7f)), 20f) * 30f); // occasional tail-tip flick
        }

        // ear twitches
        if (Time.time > nextEarTwitch)
        {
            // Picks one ear at random; a twitch decays at 6 per second and so lasts about 0.17 s.
            nextEarTwitch = Time.time + Random.Range(1.5f, 6f);
            if (Random.value < 0.5f)
            {
                earTwitchL = 1f;
            }
            else
            {
                earTwitchR = 1f;
            }
        }
        earTwitchL = Mathf.MoveTowards(earTwitchL, 0, dt * 6f);
        earTwitchR = Mathf.MoveTowards(earTwitchR, 0, dt * 6f);
        // Both ears lift by 18 while petted, or by 45 after more than 0.2 s airborne when not
        // held.
        float earBase = brain.petting ? 18f : (!brain.grounded && !held && brain.airTime > 0.2f) ? 45f : 0f;
        Add(EarL, earBase + earTwitchL * 20f, 0, earTwitchL * 18f);
        Add(EarR, earBase + earTwitchR * 20f, 0, -earTwitchR * 18f);

        // being petted: alternate forepaws kneading
        if (brain.petting && !brain.sleeping)
        {
            float k = Mathf.Sin(t * 7f);
            Add(ArmR, -k * 14, 0, 0);
            Add(ArmL, k * 14, 0, 0);
            Add(ForeR, Mathf.Max(0, -k) * 18, 0, 0);
            Add(ForeL, Mathf.Max(0, k) * 18, 0, 0);
            Add(Head, -8, 0, Mathf.Sin(t * 2.5f) * 10); // lean into the petting
        }

        // Head tracking is off with eyes shut and while grooming or eating, whose poses aim the
        // head themselves.
        if (!eyesShut && brain.mode != CatMode.Groom && brain.mode != CatMode.Eat)
        {
            UpdateLookPoint(held);
            if (hasLookPoint)
            {
                // Expresses the direction from the head (as placed by the previous update) in the
                // rig's frame; yaw is clamped to ±70 and pitch to -40..35, then split between neck
                // and head, e.g. yaw 70 gives 28 on the neck and 42 on the head with a -8.4 roll.
                Vector3 local = rigRoot.InverseTransformDirection(lookPoint - bones[Head].position);
                float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -70f, 70f);
                float pitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -40f, 35f);
                Add(Neck, pitch * 0.35f, yaw * 0.4f, 0);
                Add(Head, pitch * 0.55f, yaw * 0.6f, -yaw * 0.12f);
            }
        }

        // speaking: brief head bob while vocalising
        float dtVoice = Time.time - lastVoice;
        if (dtVoice < 0.6f && !brain.sleeping)
        {
            // A half-sine nod over 0.6 s, peaking at -12 degrees 0.3 s after the sound.
            Add(Head, -12f * Mathf.Sin(dtVoice / 0.6f * Mathf.PI), 0, 0);
        }
    }

    private void UpdateLookPoint(bool held)
    {
        // Focus priority: attention target > holder's face > idle saccades.
        Character? lookChar = brain.LookCharacter;
        if (lookChar != null)
        {
            lookPoint = lookChar.Head;
            hasLookPoint = true;
            return;
        }
        // Held by the local player, the cat looks at the camera during the first 5 s of every 9 s
        // of game time.
        if (held && item.holderCharacter != null && item.holderCharacter.IsLocal && MainCamera.instance != null
            && Time.time % 9f < 5f) // sometimes study your own face up close
        {
            lookPoint = MainCamera.instance.cam.transform.position;
            hasLookPoint = true;
            return;
        }
        // Otherwise the last point is kept until nextSaccade passes, then a new one is picked 3
        // units out along the rig's forward, pitched -25..15 and yawed ±60 degrees.
        if (Time.time > nextSaccade)
        {
            nextSaccade = Time.time + Random.Range(1.2f, 4f);
            lookPoint = bones[Head].position + Quaternion.Euler(Random.Range(-25f, 15f), Random.Range(-60f, 60f), 0) * rigRoot.forward * 3f;
            hasLookPoint = true;
        }
    }

    private void Apply(float dt, Quaternion rootRot, Vector3 rootPos)
    {
        // One smoothing factor for all bones: at dt = 1/60 about 0.15 of the remaining rotation is
        // covered per update, independent of frame rate.
        float k = 1f - Mathf.Exp(-dt * 10f);
        for (int i = 0; i < N; i++)
        {
            if (bones[i] == null)
            {
                continue;
            }
            // Targets become quaternions only here, so Set and Add can work in additive degrees.
            current[i] = Quaternion.Slerp(current[i], Quaternion.Euler(target[i]), k);
            bones[i].localRotation = current[i];
        }
        hipsOffsetCur = Vector3.Lerp(hipsOffsetCur, hipsOffset, k);
        bones[Hips].localPosition = hipsRest + hipsOffsetCur;
        // The root eases at a slower rate of 8 per second unless a snap was requested; the flag
        // lasts a single update.
        float kRoot = rootSnap ? 1f : 1f - Mathf.Exp(-dt * 8f);
        rootSnap = false;
        rootRotCur = Quaternion.Slerp(rootRotCur, rootRot, kRoot);
        rootPosCur = Vector3.Lerp(rootPosCur, rootPos, kRoot);
        rigRoot.localRotation = rootRotCur;
        rigRoot.localPosition = rootPosCur;
        rigRoot.localScale = Vector3.one * brain.Size;
        // Head scale runs from 1.1 at age 0 to 1 at age 1, and stays within that range for other
        // ages because Lerp clamps.
        bones[Head].localScale = Vector3.one * Mathf.Lerp(1.1f, 1f, brain.age); // round kitten heads
    }

    private void Face(float t, float dt, bool held, bool eyesShut)
    {
        if (eyeL == null || eyeR == null)
        {
            return;
        }
        // Each blink is a 0.08 s hold; while the cat watches a character, 35% of blinks become
        // slow ones with a 0.9 s hold and a 1.4 s slow window.
        if (Time.time > nextBlink)
        {
            nextBlink = Time.time + Random.Range(2f, 6f);
            blinkHold = 0.08f;
            if (brain.LookCharacter != null && Random.value < 0.35f)
            {
                slowBlinkUntil = Time.time + 1.4f;
                blinkHold = 0.9f;
            }
        }
        bool slow = Time.time < slowBlinkUntil;
        blinkHold -= dt;
        // A normal blink targets fully shut at 14 per second, about 0.07 s to close; a slow blink
        // targets 0.8 at 2.5 per second, which is not above the 0.8 hide threshold, so the blink
        // alone never hides the eyeball.
        blinkTarget = blinkHold > 0 ? (slow ? 0.8f : 1f) : 0f;
        blink = Mathf.MoveTowards(blink, blinkTarget, dt * (slow ? 2.5f : 14f));
        // The happy squint follows petting unless the eyes are shut; sleepLid takes about 0.67 s
        // to close fully.
        float happyT = brain.petting && !eyesShut ? 1f : 0f;
        happy = Mathf.MoveTowards(happy, happyT, dt * 4f);
        sleepLid = Mathf.MoveTowards(sleepLid, eyesShut ? 1f : 0f, dt * 1.5f);

        float closed = Mathf.Max(blink, sleepLid);
        // The upper lid runs from -75 open to 90 shut; a full happy squint alone gives -75 +
        // 165*0.72 ≈ 44. The lower lid rises to 52 with happiness but falls back as the sleep lid
        // closes.
        float upper = Mathf.Lerp(-75f, 90f, Mathf.Max(closed, happy * 0.72f));
        float lower = Mathf.Lerp(-75f, 52f, happy * (1f - sleepLid));

        // The pupil target starts at the type's size, widens by 0.18 when batting, airborne or
        // following and by 0.15 at night, narrows by 0.08 when petted, then is clamped to
        // 0.3..0.9; e.g. 0.5 while batting at night and petted gives 0.75.
        float pupilT = brain.Type.PupilSize;
        if (brain.mode == CatMode.Bat || brain.mode == CatMode.Air || brain.mode == CatMode.Follow)
        {
            pupilT += 0.18f;
        }
        if (DayNightManager.instance != null && DayNightManager.instance.isDay < 0.5f)
        {
            pupilT += 0.15f; // hunter's night-eyes
        }
        if (brain.petting)
        {
            pupilT -= 0.08f;
        }
        pupil = Mathf.Lerp(pupil, Mathf.Clamp(pupilT, 0.3f, 0.9f), 1f - Mathf.Exp(-dt * 3f));

        // eyes lead the head slightly; micro-darts while watching something
        if (Time.time > nextEyeDart)
        {
            nextEyeDart = Time.time + Random.Range(0.25f, 1.2f);
            // Darts land within 0.25 of the look point; without one the eyes aim 2 units ahead of
            // the head.
            eyeLookPoint = hasLookPoint ? lookPoint + Random.insideUnitSphere * 0.25f : bones[Head].position + bones[Head].forward * 2f;
        }

        // hide the open eye once the lids are mostly closed
        bool hideOpen = closed > 0.8f;
        ApplyEye(eyeL, upper, lower, hideOpen, eyesShut, dt);
        ApplyEye(eyeR, upper, lower, hideOpen, eyesShut, dt);
    }

    /// <summary>
    /// Poses the lids, scales the pupil, toggles the visible eye parts and aims the eyeball for one
    /// eye, skipping any part that is missing.
    /// </summary>
    private void ApplyEye(CatMesh.Eye e, float upper, float lower, bool hide, bool eyesShut, float dt)
    {
        if (e == null)
        {
            return;
        }
        if (e.lidUpper != null)
        {
            e.lidUpper.localRotation = Quaternion.Euler(upper, 0, 0);
        }
        if (e.lidLower != null)
        {
            // Rolled 180 degrees so the lower lid mirrors the upper one; its pitch is applied
            // inside that flipped frame.
            e.lidLower.localRotation = Quaternion.Euler(0, 0, 180) * Quaternion.Euler(lower, 0, 0);
        }
        if (e.pupil != null)
        {
            // Width equals pupil and height eases from 0.72 to 0.85 across 0..1; at 0.5 the height
            // is 0.785.
            e.pupil.localScale = new Vector3(pupil, Mathf.Lerp(0.72f, 0.85f, pupil), 1);
        }
        // hide the open eye (ball/pupil/shine) when the lids are closed
        if (e.renderers != null)
        {
            foreach (Renderer? r in e.renderers)
            {
                if (r == null)
                {
                    continue;
                }
                string n = r.name;
                // Only the named eye parts are switched, and only when their enabled state differs
                // from the wanted one.
                if (n == "Ball" || n == "Pupil" || n == "Shine" || n == "Shine2")
                {
                    if (r.enabled == hide)
                    {
                        r.enabled = !hide;
                    }
                }
            }
        }
        if (e.ball == null)
        {
            return;
        }
        if (hide)
        {
            // A hidden eye is recentred so it reopens looking straight ahead.
            e.ball.localRotation = Quaternion.identity;
            return;
        }
        // With eyes shut but not yet hidden, the ball keeps its last rotation.
        if (!eyesShut)
        {
            Vector3 local = e.ball.parent.InverseTransformPoint(eyeLookPoint);
            // Falls back to straight ahead when the target sits at the parent's origin, then
            // limits the aim to 28 degrees off rest before smoothing at rate 18.
            Quaternion aim = Quaternion.LookRotation(local.sqrMagnitude > 1e-6f ? local : Vector3.forward);
            aim = Quaternion.RotateTowards(Quaternion.identity, aim, 28f);
            e.ball.localRotation = Quaternion.Slerp(e.ball.localRotation, aim, 1f - Mathf.Exp(-dt * 18f));
        }
    }
}
