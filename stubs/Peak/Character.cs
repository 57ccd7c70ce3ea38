// Stand-in for PEAK's Character and the parts it refers to (data, items, afflictions, animations, stats, input, ragdoll).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

/// <summary>A scout: a body the host moves about, with its state in data and its parts in refs.</summary>
public class Character : MonoBehaviourPun
{
    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterGrabbing grabbing;
        public CharacterItems items;
        public CharacterRagdoll ragdoll;
    }

    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public Player player;
    public bool isBot;
    public bool warping;

    private Vector3 lastLivingPosition;
    private Vector3 lastPosition;

    /// <summary>The middle of the body, a metre above the feet (the transform's position).</summary>
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.6f;
    public bool IsLocal => this == localCharacter;
    public Vector3 LastLivingPosition => data.dead ? lastLivingPosition : Center;
    public string characterName => photonView.Owner != null ? photonView.Owner.NickName : gameObject.name;

    private void Awake()
    {
        AllCharacters.Add(this);
        lastLivingPosition = Center;
        lastPosition = transform.position;
    }

    private void Update()
    {
        if (!data.dead) lastLivingPosition = Center;
        // The velocity, averaged over about half a second.
        if (Time.deltaTime > 0f)
        {
            Vector3 velocity = (transform.position - lastPosition) / Time.deltaTime;
            data.avarageVelocity = Vector3.Lerp(data.avarageVelocity, velocity, 1f - Mathf.Exp(-Time.deltaTime / 0.5f));
        }
        lastPosition = transform.position;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public bool CanDoInput() => !data.dead && !data.passedOut && !data.fullyPassedOut;

    /// <summary>Adds to the stamina (0..1).</summary>
    public void AddStamina(float add)
    {
        data.currentStamina = Mathf.Clamp01(data.currentStamina + add);
    }

    public Rigidbody GetBodypartRig(BodypartType part)
    {
        return refs.ragdoll.partDict.TryGetValue(part, out Bodypart bodypart) ? bodypart.GetComponent<Rigidbody>() : null;
    }
}

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public float passedOutOnTheBeach;
    public Character carrier;
    public Item currentItem;
    public bool isGrounded = true;
    public float currentStamina = 1f;
    public Vector3 avarageVelocity;
    public float fallSeconds;
    public bool isReaching;
    public bool isClimbing;
    public Vector3 climbNormal;
    public bool isRopeClimbing;
    public Vector3 ropeClimbWorldNormal;
    public Rope heldRope;
    public bool isVineClimbing;
    public JungleVine heldVine;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;
}

/// <summary>What the player is pressing; the host sets it.</summary>
public class CharacterInput : MonoBehaviour
{
    public static InputAction action_unselectSlot;

    public bool usePrimaryIsPressed;
    public bool useSecondaryIsPressed;
}

/// <summary>The character's hands: the selected slot, the held item, and its use while the input is pressed.</summary>
public class CharacterItems : MonoBehaviourPun
{
    // The secondary use has no cast time of its own on the item.
    private const float SecondaryCastTime = 0.5f;

    public Optionable<byte> currentSelectedSlot;

    // Seconds the use has been held; -1 while it is not.
    private float primaryHeld = -1f;
    private float secondaryHeld = -1f;

    private Character character => GetComponent<Character>();

    /// <summary>Puts the held item away and takes the item of that slot into the hands (None: empty hands).</summary>
    public void EquipSlot(Optionable<byte> slotID)
    {
        Character c = character;
        Item held = c.data.currentItem;
        if (held != null)
        {
            c.data.currentItem = null;
            PhotonNetwork.Destroy(held.gameObject);
        }
        currentSelectedSlot = Optionable<byte>.None;
        if (slotID.IsNone) return;
        ItemSlot slot = c.player.GetItemSlot(slotID.Value);
        if (slot == null || slot.IsEmpty()) return;

        currentSelectedSlot = slotID;
        GameObject go = PhotonNetwork.InstantiateItemRoom(slot.prefab.gameObject.name, HeldPosition(slot.prefab), HeldRotation());
        Item item = go.GetComponent<Item>();
        item.SetItemInstanceDataRPC(slot.data);
        item.SetState(ItemState.Held, c);
        c.data.currentItem = item;
    }

    /// <summary>Drops (or throws) the item of that slot: the slot is emptied and the item appears
    /// at spawnPos with that data and velocity.</summary>
    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation,
        ItemInstanceData instanceData, bool extra)
    {
        Character c = character;
        ItemSlot slot = c.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Item prefab = slot.prefab;
        c.player.EmptySlot(Optionable<byte>.Some(slotID), false);
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);

        GameObject go = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, spawnPos, rotation);
        Item dropped = go.GetComponent<Item>();
        dropped.SetItemInstanceDataRPC(instanceData);
        dropped.rig.linearVelocity = velocity;
        if (throwCharge > 0f)
        {
            dropped.lastThrownTime = Time.time;
            dropped.lastThrownAmount = throwCharge;
        }
    }

    private void Update()
    {
        Character c = character;
        Item item = c.data.currentItem;
        if (item == null)
        {
            primaryHeld = -1f;
            secondaryHeld = -1f;
            return;
        }
        bool primary = c.input.usePrimaryIsPressed && item.CanUsePrimary();
        bool secondary = c.input.useSecondaryIsPressed && item.CanUseSecondary();
        StepCast(ref primaryHeld, primary, item.usingTimePrimary, item.OnPrimaryFinishedCast, item.OnPrimaryCancelled);
        StepCast(ref secondaryHeld, secondary, SecondaryCastTime, item.OnSecondaryFinishedCast, null);
    }

    // A use casts while pressed: finished once it has been held castTime seconds; letting go ends the use (cancelled),
    // before or after the finish.
    private static void StepCast(ref float held, bool pressed, float castTime, Action finished, Action cancelled)
    {
        if (!pressed)
        {
            if (held >= 0f) cancelled?.Invoke();
            held = -1f;
            return;
        }
        if (held >= castTime) return;   // finished: waits for the release
        held = Mathf.Max(held, 0f) + Time.deltaTime;
        if (held >= castTime) finished?.Invoke();
    }

    // The held item stays in front of the character's head.
    private void LateUpdate()
    {
        Item item = character.data.currentItem;
        if (item == null) return;
        item.transform.position = HeldPosition(item);
        item.transform.rotation = HeldRotation();
    }

    private Vector3 HeldPosition(Item item) => character.Head + HeldRotation() * item.defaultPos;

    private Quaternion HeldRotation()
    {
        Vector3 look = character.data.lookDirection_Flat;
        return look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look) : Quaternion.identity;
    }
}

/// <summary>The character's status values, each 0..1.</summary>
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Drowsy,
        Weight,
        Hot
    }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    // How fast statuses wear off after they were last added to.
    public float hotReductionPerSecond = 0.01f;
    public float hotReductionCooldown;
    public float poisonReductionPerSecond = 0.004f;
    public float poisonReductionCooldown;
    public float drowsyReductionPerSecond = 0.005f;
    public float drowsyReductionCooldown;

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
    }

    /// <summary>Takes amount off the status; true when there was some to take.</summary>
    public bool SubtractStatus(STATUSTYPE statusType, float amount)
    {
        float before = GetCurrentStatus(statusType);
        SetStatus(statusType, before - amount, true);
        return before > 0f;
    }

    /// <summary>Weight is what the character carries: 0.025 per unit of carry weight in its slots.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        int weight = 0;
        Player player = character.player;
        foreach (ItemSlot slot in player.itemSlots)
            if (!slot.IsEmpty()) weight += slot.prefab.CarryWeight;
        if (!player.tempFullSlot.IsEmpty()) weight += player.tempFullSlot.prefab.CarryWeight;
        if (!player.backpackSlot.IsEmpty()) weight += player.backpackSlot.prefab.CarryWeight;
        SetStatus(STATUSTYPE.Weight, weight * 0.025f, true);
    }

    private void Update()
    {
        UpdateWeight();
    }
}

/// <summary>The character's animations: the emote RPC (nothing is animated).</summary>
public class CharacterAnimations : MonoBehaviour
{
    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPCA_PlayRemove(string emoteName)
    {
    }
}

public class CharacterStats : MonoBehaviour
{
    public Character character;
    public bool won;

    /// <summary>The character reached the summit.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Win()
    {
        won = true;
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    public float extendReachDistance = 1f;
}

public enum BodypartType
{
    Torso,
    Arm_L,
    Arm_R,
    Hand_L,
    Hand_R,
    Foot_L,
    Foot_R
}

/// <summary>One part of a character's body (with its Rigidbody).</summary>
public class Bodypart : MonoBehaviour
{
}

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    /// <summary>The character a collider belongs to, if any.</summary>
    public static bool TryGetCharacterFromCollider(Collider collider, ref Character character)
    {
        Character found = collider.GetComponentInParent<Character>();
        if (found == null) return false;
        character = found;
        return true;
    }
}

/// <summary>What others interact with on a character (its name plate points at it).</summary>
public class CharacterInteractible : MonoBehaviour
{
    public Character character;
}

public class Rope : MonoBehaviour
{
}

public class JungleVine : MonoBehaviour
{
}
