// Stand-in for UnityEngine's Physics queries, LayerMask, RaycastHit and QueryTriggerInteraction: rays, sphere casts
// and overlaps tested against every enabled collider of an active object whose layer is in the mask.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // A fixed table of the layers the game names; the others have no name.
        private static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "Map", "Character",
        };

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(s_Names, layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Length ? s_Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        private static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // Like Unity: a collider the sphere already overlaps at the start is hit at distance 0, point (0,0,0).
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.CoreClosestPoint(position) - position).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        /// <summary>
        /// Unlike Unity, layermask and queryTriggerInteraction have no defaults here, so callers
        /// must pass both.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Candidates(layermask, queryTriggerInteraction))
                if (BoxOverlaps(center, orientation, halfExtents, c)) return true;
            return false;
        }

        // The pair no longer collides (the bodies' resting ignores it); queries still see both.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1, collider2);
            if (ignore) s_Ignored.Add(key);
            else s_Ignored.Remove(key);
        }

        internal static bool IsIgnored(Collider a, Collider b) => s_Ignored.Contains(Key(a, b));

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        internal static void CoreReset()
        {
            s_Ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            var list = new List<Collider>();
            foreach (Collider c in Collider.s_All)
            {
                if (!c.CoreActive || (layerMask & (1 << c.m_GameObject.layer)) == 0) continue;
                // UseGlobal counts triggers, as Unity's default queriesHitTriggers does; this stub
                // has no global setting to turn that off.
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                list.Add(c);
            }
            return list;
        }

        // Every hit of a ray (radius 0) or swept sphere, nearest first.
        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                int result = c.CoreRaycast(origin, d, radius, out float dist, out Vector3 normal);
                if (result < 0 && radius > 0f)
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Normal = -d, m_Point = Vector3.zero });
                else if (result > 0 && dist <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = dist, m_Normal = normal, m_Point = origin + d * dist - normal * radius });
            }
            // Unity makes no promise on the order of the NonAlloc results; here they always come
            // nearest first.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---- box overlap: separating axes against a box, closest points against spheres and capsules

        private static bool BoxOverlaps(Vector3 center, Quaternion rot, Vector3 half, Collider c)
        {
            switch (c)
            {
                case BoxCollider box:
                    return BoxBox(center, rot, half, box.WorldCenter, box.transform.rotation, box.WorldHalf);
                case SphereCollider sphere:
                    Vector3 sc = sphere.WorldCenter;
                    float sr = sphere.WorldRadius;
                    return (ClosestOnBox(center, rot, half, sc) - sc).sqrMagnitude <= sr * sr;
                case CapsuleCollider capsule:
                    capsule.Segment(out Vector3 a, out Vector3 b, out float r);
                    // The capsule is tested only at nine points on its segment, where Unity tests
                    // the whole shape, so a box touching the capsule between two samples can be
                    // missed.
                    for (int i = 0; i <= 8; i++)
                    {
                        Vector3 p = Vector3.Lerp(a, b, i / 8f);
                        if ((ClosestOnBox(center, rot, half, p) - p).sqrMagnitude <= r * r) return true;
                    }
                    return false;
                // A collider of any other type never overlaps a box in this stub, where Unity
                // would test its shape.
                default:
                    return false;
            }
        }

        private static Vector3 ClosestOnBox(Vector3 center, Quaternion rot, Vector3 half, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return center + rot * l;
        }

        private static bool BoxBox(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] A = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] B = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var axes = new List<Vector3>(A);
            axes.AddRange(B);
            foreach (Vector3 a in A)
                foreach (Vector3 b in B) axes.Add(Vector3.Cross(a, b));
            Vector3 t = cb - ca;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float pa = ha.x * Mathf.Abs(Vector3.Dot(A[0], axis)) + ha.y * Mathf.Abs(Vector3.Dot(A[1], axis)) + ha.z * Mathf.Abs(Vector3.Dot(A[2], axis));
                float pb = hb.x * Mathf.Abs(Vector3.Dot(B[0], axis)) + hb.y * Mathf.Abs(Vector3.Dot(B[1], axis)) + hb.z * Mathf.Abs(Vector3.Dot(B[2], axis));
                if (Mathf.Abs(Vector3.Dot(t, axis)) > pa + pb) return false;
            }
            return true;
        }
    }
}
