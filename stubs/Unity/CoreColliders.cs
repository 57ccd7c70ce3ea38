// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider, CapsuleCollider, PhysicsMaterial and
// PhysicsMaterialCombine: shapes in world space with a ray test (optionally swept by a sphere) and a closest point.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { m_Name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        // Every live collider, for the queries and the bodies.
        internal static readonly List<Collider> s_All = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        // The Rigidbody on this object or the nearest parent that has one.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // The world-space box around the shape.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal bool CoreActive => enabled && !m_Destroyed && m_GameObject.activeInHierarchy;

        internal override void OnCoreAttach() => s_All.Add(this);
        internal override void OnCoreDetach() => s_All.Remove(this);

        // Where a ray (from o along unit d) first meets the shape grown by inflate: 1 = hit at dist with the surface
        // normal, 0 = miss, -1 = the origin is already inside.
        internal virtual int CoreRaycast(Vector3 o, Vector3 d, float inflate, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            return 0;
        }

        internal virtual Vector3 CoreClosestPoint(Vector3 p) => transform.position;

        // Ray against a sphere; shared by the sphere and the ends of a capsule.
        internal static int RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return -1;
            float disc = b * b - cc;
            if (disc < 0f || b > 0f) return 0;
            dist = -b - Mathf.Sqrt(disc);
            normal = (o + d * dist - c).normalized;
            return 1;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal Vector3 WorldHalf
        {
            get
            {
                Vector3 s = Vector3.Scale(size * 0.5f, transform.lossyScale);
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        /// <summary>
        /// The box is computed even when the collider is disabled or its GameObject is inactive;
        /// Unity gives an empty bounding box in those cases.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = WorldHalf;
                Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
                var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(WorldCenter, ext * 2f);
            }
        }

        // Slab test in the box's own axes; the box grown by inflate on every side (a sphere sweep, corners squared).
        internal override int CoreRaycast(Vector3 o, Vector3 d, float inflate, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            Quaternion r = transform.rotation, inv = Quaternion.Inverse(r);
            Vector3 lo = inv * (o - WorldCenter), ld = inv * d, h = WorldHalf + Vector3.one * inflate;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            Vector3 n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, di = i == 0 ? ld.x : i == 1 ? ld.y : ld.z;
                float hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (Mathf.Abs(oi) > hi) return 0;
                    continue;
                }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tMin)
                {
                    tMin = t1;
                    n = Vector3.zero;
                    float sign = di > 0f ? -1f : 1f;
                    if (i == 0) n.x = sign; else if (i == 1) n.y = sign; else n.z = sign;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return 0;
            }
            if (tMax < 0f) return 0;
            if (tMin < 0f) return -1;
            dist = tMin;
            normal = r * n;
            return 1;
        }

        internal override Vector3 CoreClosestPoint(Vector3 p)
        {
            Quaternion r = transform.rotation;
            Vector3 c = WorldCenter, h = WorldHalf, l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        /// <summary>
        /// Computed even when the collider is disabled or its GameObject is inactive, unlike Unity,
        /// which gives an empty bounding box then.
        /// </summary>
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (WorldRadius * 2f));

        internal override int CoreRaycast(Vector3 o, Vector3 d, float inflate, out float dist, out Vector3 normal) =>
            RaySphere(o, d, WorldCenter, WorldRadius + inflate, out dist, out normal);

        internal override Vector3 CoreClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, off = p - c;
            return off.magnitude <= WorldRadius ? p : c + off.normalized * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The axis of the capsule: 0 = x, 1 = y, 2 = z.
        public int direction { get; set; } = 1;

        // The two centres of the end spheres, and the radius.
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float sa = Mathf.Abs(direction == 0 ? s.x : direction == 1 ? s.y : s.z);
            float sr = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : direction == 1 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            r = radius * sr;
            float half = Mathf.Max(0f, height * sa * 0.5f - r);
            Vector3 axis = transform.rotation * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            Vector3 c = transform.TransformPoint(center);
            a = c - axis * half;
            b = c + axis * half;
        }

        /// <summary>
        /// Built from the two end spheres whether or not the collider is enabled or active; Unity
        /// gives an empty bounding box for a disabled collider or an inactive GameObject.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * (r * 2f));
                box.Encapsulate(new Bounds(b, Vector3.one * (r * 2f)));
                return box;
            }
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // The first hit on the two end spheres and the side of the cylinder between them.
        internal override int CoreRaycast(Vector3 o, Vector3 d, float inflate, out float dist, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            r += inflate;
            dist = 0f; normal = Vector3.zero;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return -1;
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) == 1) { best = ta; normal = na; }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) == 1 && tb < best) { best = tb; normal = nb; }
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard, qb = baba * Vector3.Dot(oa, d) - baoa * bard;
            float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba, disc = qb * qb - qa * qc;
            if (qa > 1e-9f && disc >= 0f)
            {
                float t = (-qb - Mathf.Sqrt(disc)) / qa, y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba && t < best)
                {
                    best = t;
                    Vector3 p = o + d * t;
                    normal = (p - ClosestOnSegment(a, b, p)).normalized;
                }
            }
            if (float.IsPositiveInfinity(best)) return 0;
            dist = best;
            return 1;
        }

        internal override Vector3 CoreClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = ClosestOnSegment(a, b, p), off = p - q;
            return off.magnitude <= r ? p : q + off.normalized * r;
        }
    }
}
