/*
 * Shows a scaled copy of a cat's carried item on the cat's spine and sets the cat's carried weight
 * from it. Refresh reads the carried item from the cat's instance data. It rebuilds the visual
 * only when the shown item id or its presence changes, and BuildVisual copies the prefab's visible
 * meshes into a new object under the spine bone. Start runs the first Refresh, and outside code
 * calls Refresh again when the carried item changes.
 */
using UnityEngine;

namespace PeakCats
{
    /// <summary>Shows the item a cat is carrying on its back and keeps the cat's carried weight up to date.</summary>
    sealed class CatCarry : MonoBehaviour
    {
        CatBrain brain;
        Item item;
        Transform spine;
        GameObject visual;
        /// <summary>
        /// ushort.MaxValue stands for nothing shown.
        /// </summary>
        ushort shownId = ushort.MaxValue;

        /// <summary>
        /// Reads the instance data, so it is true even when no visual could be built.
        /// </summary>
        public bool Carrying => CatData.TryGetCarried(item.data, out _, out _);

        void Awake()
        {
            brain = GetComponent<CatBrain>();
            item = GetComponent<Item>();
        }

        void Start()
        {
            // The carried item is attached to the cat's spine bone.
            spine = FindDeep(transform.Find("Visual/CatRig"), "spine");
            Refresh();
        }

        /// <summary>
        /// A depth-first search that returns the first transform with that name, or null when the
        /// root is null or nothing matches.
        /// </summary>
        static Transform FindDeep(Transform t, string n)
        {
            if (t == null)
            {
                return null;
            }
            if (t.name == n)
            {
                return t;
            }
            foreach (Transform c in t)
            {
                Transform f = FindDeep(c, n);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        public void Refresh()
        {
            if (item == null || brain == null)
            {
                return;
            }
            bool has = CatData.TryGetCarried(item.data, out Item held, out _);
            // Weight is clamped at zero and is updated on every call, even when the visual stays
            // as it is.
            brain.carriedWeight = has ? Mathf.Max(0, held.CarryWeight) : 0;

            ushort want = has ? held.itemID : ushort.MaxValue;
            // Nothing is rebuilt when the same id is shown and a visual exists exactly when an
            // item is carried; a carried item whose visual failed to build fails this test and is
            // retried.
            if (want == shownId && (visual != null) == has)
            {
                return;
            }
            // Tried again here in case Start ran before the rig existed.
            if (spine == null)
            {
                spine = FindDeep(transform.Find("Visual/CatRig"), "spine");
            }
            if (visual != null)
            {
                Destroy(visual);
            }
            visual = null;
            // Without a spine shownId is left unchanged, so the next Refresh tries again.
            if (has && spine == null)
            {
                return;
            }
            shownId = want;
            if (has)
            {
                visual = BuildVisual(held);
            }
            Plugin.D($"Cat '{brain.DisplayName}' carrying: {(has ? held.GetItemName(null) : "nothing")} (weight {brain.carriedWeight})");
        }

        GameObject BuildVisual(Item prefab)
        {
            // Parenting without keeping the world position makes every later local offset relative
            // to the spine bone.
            GameObject slot = new("CarriedItem");
            slot.transform.SetParent(spine, false);

            // A copy of the prefab's visible meshes, placed as they sit relative to the prefab root.
            Transform content = new GameObject("Mesh").transform;
            content.SetParent(slot.transform, false);

            Transform root = prefab.transform;
            Bounds measured = default;
            bool first = true;

            // Skips null meshes and renderers, disabled renderers, pieces under an inactive object
            // below the root (the root itself isn't checked), and meshes named Hand_R or Hand_L.
            void AddPiece(Renderer r, Mesh mesh)
            {
                if (mesh == null || r == null || !r.enabled)
                {
                    return;
                }
                for (Transform up = r.transform; up != null && up != root; up = up.parent)
                {
                    if (!up.gameObject.activeSelf)
                    {
                        return;
                    }
                }
                if (r.name == "Hand_R" || r.name == "Hand_L")
                {
                    return;
                }

                // Maps the renderer's space into the prefab root's space; position, rotation and
                // lossy scale are then taken out of that matrix.
                Matrix4x4 local = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                GameObject piece = new(r.name);
                piece.transform.SetParent(content, false);
                piece.transform.localPosition = local.GetColumn(3);
                piece.transform.localRotation = local.rotation;
                piece.transform.localScale = local.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = piece.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Measure the mesh's corners in the prefab root's space.
                Bounds b = mesh.bounds;
                // Bits 0, 1 and 2 of i pick min or max for x, y and z; for example i = 5 (binary
                // 101) gives max.x, min.y, max.z. The first corner seeds the bounds.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 p = local.MultiplyPoint3x4(corner);
                    if (first) { measured = new Bounds(p, Vector3.zero); first = false; }
                    else { measured.Encapsulate(p); }
                }
            }

            // Inactive children are included in the search, but AddPiece filters them out.
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                AddPiece(f.GetComponent<MeshRenderer>(), f.sharedMesh);
            }
            foreach (SkinnedMeshRenderer sk in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                AddPiece(sk, sk.sharedMesh);
            }
            // When no piece was added the empty slot is removed and null comes back, so Refresh
            // ends up with no visual.
            if (first)
            {
                Destroy(slot);
                return null;
            }
            // The 0.01 floor keeps the division below from blowing up on a flat or empty mesh.
            float size = Mathf.Max(measured.size.x, measured.size.y, measured.size.z, 0.01f);
            // Scale the item to about 0.22 across, within limits.
            float inner = Mathf.Clamp(0.22f / size, 0.05f, 1.2f);
            content.localScale = Vector3.one * inner;

            // Laid sideways along the back, with the mesh centred on the slot.
            content.localRotation = Quaternion.Euler(0f, 90f, 90f);
            // Offsetting by the rotated, scaled centre puts the middle of the bounds on the slot's
            // origin.
            content.localPosition = -(content.localRotation * measured.center) * inner;

            // Raised off the spine so it rests on the back rather than clipping in.
            slot.transform.localPosition = new Vector3(0f, 0.095f + measured.extents.magnitude * inner * 0.25f, -0.01f);
            return slot;
        }

        void OnDestroy()
        {
            if (visual != null)
            {
                Destroy(visual);
            }
        }
    }
}
