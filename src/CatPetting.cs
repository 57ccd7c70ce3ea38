using System.Collections.Generic;
using UnityEngine;

namespace PeakCats;

/// <summary>
/// While a human holds the cat and pets it, the right hand marker strokes
/// from the head over the chest to the back and returns, lifting on the way
/// back. The holder's right hand is released from its grip joint while
/// petting and re-attached afterwards, with position and rotation set to the
/// marker first.
/// </summary>
internal class CatPetting : MonoBehaviour
{
    private Item item;
    private CatBrain brain;
    private Transform handR;
    private Vector3 gripPos;
    private Quaternion gripRot;
    private float blend;
    private float phase;
    private bool detached;
    private Character detachedFrom;
    private Transform spine, chest, head;

    private void Awake()
    {
        item = GetComponent<Item>();
        brain = GetComponent<CatBrain>();
        handR = transform.Find("Hand_R");
        // Taken before any stroke moves the marker, so the rest pose is the real grip.
        CaptureGrip();
    }

    private void Start()
    {
        // Bones are found by name at any depth. StrokePoint falls back to points on the cat's own
        // transform for any that are missing.
        Transform rig = transform.Find("Visual/CatRig");
        spine = Deep(rig, "spine");
        chest = Deep(rig, "chest");
        head = Deep(rig, "head");
    }

    private static Transform Deep(Transform t, string n)
    {
        if (t == null) return null;
        if (t.name == n) return t;
        foreach (Transform c in t) { Transform r = Deep(c, n); if (r != null) return r; }
        return null;
    }

    /// <summary>After hand tuning the stroke starts from the new grip.</summary>
    public void CaptureGrip()
    {
        if (handR == null) return;
        gripPos = handR.localPosition;
        gripRot = handR.localRotation;
    }

    public void OnPetChanged(bool on)
    {
        // Only detaching happens here. Update re-attaches once blend has eased back to 0, so the
        // hand returns to the grip first.
        if (on) Detach();
    }

    private void Detach()
    {
        Character holder = item.holderCharacter;
        // The detached flag stops a second release from recording the collision pairs twice.
        if (holder == null || detached) return;
        Rigidbody hand = holder.GetBodypartRig(BodypartType.Hand_R);
        if (hand == null) return;
        foreach (FixedJoint j in hand.GetComponents<FixedJoint>())
        {
            // Only joints to this cat's body are removed; other joints on the hand stay.
            if (j.connectedBody == item.rig) Object.Destroy(j);
        }
        detached = true;
        detachedFrom = holder;
        SetArmCollisions(holder, false);
        Plugin.D($"Petting: released right hand of {holder.characterName}");
    }

    private void Reattach()
    {
        detached = false;
        Character holder = detachedFrom;
        detachedFrom = null;
        // Collisions come back even if the holder has let go. The joint is rebuilt only while that
        // holder still holds this cat.
        SetArmCollisions(holder, true);
        if (holder == null || holder.data.currentItem != item) return;
        Rigidbody hand = holder.GetBodypartRig(BodypartType.Hand_R);
        if (hand == null) return;
        foreach (FixedJoint j in hand.GetComponents<FixedJoint>())
        {
            // Uses DestroyImmediate, unlike Detach, so no old joint remains next to the new one
            // added below in the same frame.
            if (j.connectedBody == item.rig) Object.DestroyImmediate(j);
        }
        // The hand body is moved onto the marker before joining, so the joint locks at the
        // marker's pose.
        hand.transform.position = handR.position;
        hand.transform.rotation = handR.rotation;
        FixedJoint grip = hand.gameObject.AddComponent<FixedJoint>();
        grip.connectedBody = item.rig;
        Plugin.D("Petting: re-attached right hand");
    }

    private void Update()
    {
        if (handR == null) return;
        bool held = item.itemState == ItemState.Held && item.holderCharacter != null;
        float target = (held && brain.petting) ? 1f : 0f;
        // At 3.5 per second, a full blend in or out takes about 0.29 s.
        blend = Mathf.MoveTowards(blend, target, Time.deltaTime * 3.5f);

        if (blend <= 0f)
        {
            if (detached) Reattach();
            handR.localPosition = gripPos;
            handR.localRotation = gripRot;
            return;
        }
        // Dropped mid-blend: collisions are restored and the state cleared without rejoining, as
        // there is no holder hand to join.
        if (!held) { if (detached) SetArmCollisions(null, true); detached = false; detachedFrom = null; return; }
        // Catches petting that began without OnPetChanged(true) having released the hand.
        if (!detached && brain.petting) Detach();

        // At 0.9 cycles per second, one stroke takes about 1.11 s: 0.69 s out and 0.42 s back.
        phase += Time.deltaTime * 0.9f;
        float c = phase % 1f;
        // one stroke cycle: 62% travelling head -> back along the fur,
        // 38% lifting and returning to the head
        float along, lift;
        if (c < 0.62f)
        {
            along = Mathf.SmoothStep(0f, 1f, c / 0.62f);
            lift = 0f;
        }
        else
        {
            float up = (c - 0.62f) / 0.38f;
            along = 1f - Mathf.SmoothStep(0f, 1f, up);
            // Lift peaks at 1 halfway through the return.
            lift = Mathf.Sin(up * Mathf.PI);
        }
        Vector3 targetWorld = StrokePoint(along, lift);
        Vector3 want = transform.InverseTransformPoint(targetWorld);
        // Position eases with SmoothStep of blend; rotation below uses blend directly.
        handR.localPosition = Vector3.Lerp(gripPos, want,
            Mathf.SmoothStep(0f, 1f, blend));

        // hand faces along the stroke, tilted slightly down, kept upright
        Vector3 stroke = StrokeDir();
        Vector3 horiz = Vector3.ProjectOnPlane(stroke, Vector3.up).normalized;
        // A 0.2 downward component tilts the hand about 11 degrees.
        Vector3 aim = (horiz + Vector3.down * 0.2f).normalized;
        Quaternion handRot = Quaternion.LookRotation(
            transform.InverseTransformDirection(aim),
            transform.InverseTransformDirection(Vector3.up));
        handR.localRotation = Quaternion.Slerp(gripRot, handRot, blend);

        if (Plugin.DebugLogging.Value && Time.time > nextDebug && detachedFrom != null)
        {
            nextDebug = Time.time + 1f;
            Rigidbody handBody = detachedFrom.GetBodypartRig(BodypartType.Hand_R);
            if (handBody != null)
                Plugin.D($"Petting: target {targetWorld:F2}, real hand {handBody.position:F2} (dy {handBody.position.y - targetWorld.y:F2}), cat top {(spine != null ? spine.position.y + 0.11f : 0f):F2}");
        }
    }

    private float nextDebug;

    /// <summary>
    /// The stroke path in world space: above the head, over the chest, to
    /// above the spine, raised a little and more while lifting.
    /// </summary>
    private Vector3 StrokePoint(float along, float lift)
    {
        float k = brain != null ? brain.Size : 1f;
        // Offsets scale with cat size k.
        Vector3 headP = head != null ? head.position + Vector3.up * 0.10f * k - head.forward * 0.04f * k : transform.position + Vector3.up * 0.2f;
        Vector3 withersP = spine != null ? spine.position + Vector3.up * 0.11f * k - spine.forward * 0.08f * k : transform.position;
        Vector3 arch = chest != null ? chest.position + Vector3.up * 0.12f * k : (headP + withersP) * 0.5f;
        // Each half of along covers one segment: 0 to 0.5 runs head to chest, 0.5 to 1 runs chest
        // to withers.
        Vector3 p = along < 0.5f
            ? Vector3.Lerp(headP, arch, along * 2f)
            : Vector3.Lerp(arch, withersP, (along - 0.5f) * 2f);
        // The path always sits 0.04 times k above the bones, rising to 0.12 times k at the top of
        // a lift.
        return p + Vector3.up * (0.04f + lift * 0.08f) * k;
    }

    /// <summary>Current stroke direction in world space: head -> spine.</summary>
    private Vector3 StrokeDir()
    {
        if (head == null || spine == null) return transform.forward;
        return (spine.position - head.position).normalized;
    }

    private readonly List<(Collider, Collider)> ignored = new();

    /// <summary>
    /// Turns off collisions between the holder's hands, arms, feet and torso
    /// and the cat while petting; enabling restores every pair that was
    /// ignored.
    /// </summary>
    private void SetArmCollisions(Character holder, bool enable)
    {
        if (enable)
        {
            foreach ((Collider rig, Collider with) in ignored)
                if (rig != null && with != null) Physics.IgnoreCollision(rig, with, false);
            ignored.Clear();
            return;
        }
        if (holder == null) return;
        Collider[] catColliders = GetComponentsInChildren<Collider>(true);
        BodypartType[] limbs = { BodypartType.Hand_R, BodypartType.Hand_L, BodypartType.Arm_R,
            BodypartType.Arm_L, BodypartType.Foot_R, BodypartType.Foot_L, BodypartType.Torso };
        foreach (BodypartType type in limbs)
        {
            Rigidbody rig = holder.GetBodypartRig(type);
            if (rig == null) continue;
            foreach (Collider part in rig.GetComponentsInChildren<Collider>(true))
            {
                foreach (Collider cat in catColliders)
                {
                    Physics.IgnoreCollision(part, cat, true);
                    // Each pair is kept, so enabling restores exactly those pairs.
                    ignored.Add((part, cat));
                }
            }
        }
    }

    private void OnDisable()
    {
        // Restores collisions if the cat is disabled mid-pet; the hand joint is not rebuilt here.
        SetArmCollisions(null, true);
        detached = false;
        detachedFrom = null;
    }
}
