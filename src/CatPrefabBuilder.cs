using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakCats;

/// <summary>
/// The one Item prefab that backs every cat: the body model, hand markers
/// for the grip and a ground collider as children, the Item script and the
/// cat components on the root.
/// </summary>
internal static class CatPrefabBuilder
{
    // Ground collider and held offset of the body.
    public static readonly Vector3 GroundBoxCenter = new(0f, 0.15f, 0.04f);
    public static readonly Vector3 GroundBoxSize = new(0.21f, 0.26f, 0.46f);
    public static readonly Vector3 HeldVisualOffset = new(0f, -0.1f, 0.02f);

    public static readonly PhysicsMaterial SlideMaterial = new("PeakCatPawsMoving")
    {
        // low friction so the cat slides when pushed
        staticFriction = 0.35f,
        dynamicFriction = 0.12f,
        frictionCombine = PhysicsMaterialCombine.Minimum,
        bounciness = 0.05f,
        bounceCombine = PhysicsMaterialCombine.Minimum,
    };
    // High friction for when the cat holds still.
    public static readonly PhysicsMaterial GripMaterial = new("PeakCatPawsGrip")
    {
        staticFriction = 2.5f,
        dynamicFriction = 1.5f,
        frictionCombine = PhysicsMaterialCombine.Maximum,
        bounciness = 0f,
        bounceCombine = PhysicsMaterialCombine.Minimum,
    };

    public static Item Build()
    {
        GameObject go = new GameObject("PeakCat");
        // Created inactive so nothing shows while the prefab is assembled.
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        // HideAndDontSave keeps the template out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad lets it survive every scene load.
        go.hideFlags = HideFlags.HideAndDontSave;

        Transform visual = new GameObject("Visual").transform;
        visual.SetParent(go.transform, false);
        CatMesh.Build(visual, 7);

        // ground collider with the sliding material
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = GroundBoxCenter;
        box.size = GroundBoxSize;
        box.sharedMaterial = SlideMaterial;

        // hand markers for the grip
        new GameObject("Hand_R").transform.SetParent(go.transform, false);
        new GameObject("Hand_L").transform.SetParent(go.transform, false);
        // Both markers must exist first, because PlaceHands finds them by name and uses the result
        // without a null check.
        PlaceHands(go.transform, 1f);

        // network identity the game expects
        PhotonView pv = go.AddComponent<PhotonView>();
        CatPhysicsSyncer syncer = go.AddComponent<CatPhysicsSyncer>();
        // Only the syncer is observed, and UnreliableOnChange sends its updates only when the
        // serialized data changes.
        pv.ObservedComponents = new List<Component> { syncer };
        pv.Synchronization = ViewSynchronization.UnreliableOnChange;

        // cats cannot be cooked
        go.AddComponent<ItemCooking>().disableCooking = true;

        CatItem item = go.AddComponent<CatItem>();
        // no carry weight
        item.mass = 2.5f;
        item.carryWeight = 0;
        // Primary use is petting: its prompt reads "Pet".
        item.usingTimePrimary = 0.5f;
        item.showUseProgress = true;
        item.totalUses = -1;
        item.defaultPos = Plugin.HoldPos.Value;
        item.defaultForward = new Vector3(0f, 0f, 1f);
        item.throwForceMultiplier = 0.8f;
        item.itemTags = Item.ItemTags.PersistentScene | Item.ItemTags.PersistentServer;
        item.UIData = new Item.ItemUIData
        {
            itemName = "Cat",
            icon = CatIcons.ItemIcon(),
            mainInteractPrompt = "Pet",
            secondaryInteractPrompt = "Take item",
            scrollInteractPrompt = "",
            hasMainInteract = true,
            hasSecondInteract = true,
            canDrop = true,
            canPocket = false,
            canBackpack = true,
            canThrow = true,
            iconScaleOffset = 1f,
        };

        // This must run after CatMesh.Build so the body renderers exist. It takes a snapshot, so
        // it has to run again whenever renderers or cosmetics change.
        RefreshHighlight(item);

        go.AddComponent<CatAudio>();
        go.AddComponent<CatAnimator>();
        go.AddComponent<CatVitals>();
        go.AddComponent<CatBrain>();
        go.AddComponent<CatPetting>();
        go.AddComponent<CatFx>();
        go.AddComponent<CatCarry>();

        return item;
    }

    /// <summary>
    /// Highlights every mesh and skinned mesh renderer under the item,
    /// leaving out those under a switched-off "Cos_" cosmetic.
    /// </summary>
    public static void RefreshHighlight(Item item)
    {
        List<Renderer> mine = new();
        foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned mesh renderers are highlighted, and destroyed ones compare
            // equal to null and are skipped.
            if (r == null || (r is not MeshRenderer && r is not SkinnedMeshRenderer)) continue;
            if (InHiddenCosmetic(r.transform, item.transform)) continue;
            mine.Add(r);
        }
        item.addtlRenderers = mine.ToArray();
    }

    /// <summary>
    /// True when a "Cos_" node between the transform and the root is
    /// inactive in the hierarchy.
    /// </summary>
    private static bool InHiddenCosmetic(Transform t, Transform root)
    {
        for (; t != null && t != root; t = t.parent)
        {
            // activeInHierarchy is false when any ancestor is inactive, the root included. While
            // the item is inactive, as the prefab is during Build, every Cos_ node counts as
            // hidden.
            if (t.name.StartsWith("Cos_") && !t.gameObject.activeInHierarchy) return true;
        }
        return false;
    }

    /// <summary>
    /// Places the two hand markers, turned by the hold yaw and scaled by
    /// size; Hand_R always takes the slot with the larger x.
    /// </summary>
    public static void PlaceHands(Transform root, float size = 1f)
    {
        Quaternion turn = Quaternion.Euler(0f, Plugin.HoldYaw.Value, 0f);
        // At yaw 0 and size 1, posR = (0, -0.07, 0.10) and posL = (0, -0.07, -0.07). The held
        // offset is scaled along with the markers.
        Vector3 posR = (HeldVisualOffset + turn * new Vector3(0f, 0.03f, 0.08f)) * size;
        Vector3 posL = (HeldVisualOffset + turn * new Vector3(0f, 0.03f, -0.09f)) * size;
        Transform r = root.Find("Hand_R");
        Transform l = root.Find("Hand_L");
        // At yaw 0 the x values tie, and >= keeps Hand_R on posR. At yaw 90, posR has x 0.08 and
        // posL has x -0.09. At yaw -90 the slots swap.
        bool rRight = posR.x >= posL.x;
        r.localPosition = rRight ? posR : posL;
        l.localPosition = rRight ? posL : posR;
        r.localRotation = Quaternion.identity;
        l.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Push current tuning values onto the prefab and every cat mid-match.
    /// </summary>
    public static void ApplyTuning()
    {
        Plugin.CatPrefab.defaultPos = Plugin.HoldPos.Value;
        // The prefab keeps size 1, while live cats use their own Size.
        PlaceHands(Plugin.CatPrefab.transform);
        foreach (CatBrain cat in CatBrain.All)
        {
            cat.item.defaultPos = Plugin.HoldPos.Value;
            PlaceHands(cat.transform, cat.Size);
            // This runs after PlaceHands, so it sees the moved markers.
            cat.GetComponent<CatPetting>()?.CaptureGrip();
        }
    }
}
