// Stand-in for Unity's built-in primitives (GameObject.CreatePrimitive): a GameObject with a MeshFilter holding a shared
// built-in mesh of Unity's size, a MeshRenderer and the matching collider (Cylinder uses a capsule, as in Unity).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class CorePrimitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Unity gives its Plane and Quad primitives a MeshCollider, while this stub adds a
                // BoxCollider flattened to the mesh's extent.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
            }
            return go;
        }

        private static Mesh MeshOf(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Sphere: Lathe(v, t, Round(0.5f, 0f, 0f)); break;
                case PrimitiveType.Capsule: Lathe(v, t, Round(0.5f, -0.5f, 0.5f)); break;
                case PrimitiveType.Cylinder:
                    Lathe(v, t, new List<Vector2> { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
                case PrimitiveType.Cube:
                    for (int axis = 0; axis < 3; axis++)
                        for (int sign = -1; sign <= 1; sign += 2) Face(v, t, axis, sign);
                    break;
                case PrimitiveType.Plane: Quad(v, t, new Vector3(5f, 0f, 0f), new Vector3(0f, 0f, 5f), Vector3.up); break;
                case PrimitiveType.Quad: Quad(v, t, new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f), Vector3.back); break;
            }
            // The mesh gets only vertices, triangles, normals and bounds, while Unity's built-in
            // primitive meshes also carry UVs.
            m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_Meshes[type] = m;
            return m;
        }

        // The profile (radius, height) of a sphere of this radius, its lower half moved to low and its upper half to high.
        private static List<Vector2> Round(float radius, float low, float high)
        {
            var profile = new List<Vector2>();
            const int rings = 12;
            for (int i = 0; i <= rings; i++)
            {
                float a = Mathf.PI * (i / (float)rings - 0.5f);
                float y = radius * Mathf.Sin(a) + (i < rings / 2 ? low : i > rings / 2 ? high : 0f);
                if (i == rings / 2 && low != high)
                {
                    profile.Add(new Vector2(radius, low));
                    y = high;
                }
                profile.Add(new Vector2(radius * Mathf.Cos(a), y));
            }
            return profile;
        }

        // Turns the profile around the y axis; each triangle faces away from the y axis (or the poles).
        private static void Lathe(List<Vector3> v, List<int> t, List<Vector2> profile)
        {
            const int seg = 24;
            for (int i = 0; i < profile.Count; i++)
                for (int j = 0; j <= seg; j++)
                {
                    float a = 2f * Mathf.PI * j / seg;
                    v.Add(new Vector3(profile[i].x * Mathf.Cos(a), profile[i].y, profile[i].x * Mathf.Sin(a)));
                }
            for (int i = 0; i + 1 < profile.Count; i++)
                for (int j = 0; j < seg; j++)
                {
                    int a = i * (seg + 1) + j, b = a + seg + 1;
                    Tri(v, t, a, b, b + 1);
                    Tri(v, t, a, b + 1, a + 1);
                }
        }

        private static void Face(List<Vector3> v, List<int> t, int axis, int sign)
        {
            Vector3 n = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 u = axis == 0 ? Vector3.up : axis == 1 ? Vector3.forward : Vector3.right;
            Vector3 w = Vector3.Cross(n, u);
            int start = v.Count;
            v.Add((n * sign - u - w) * 0.5f); v.Add((n * sign + u - w) * 0.5f);
            v.Add((n * sign + u + w) * 0.5f); v.Add((n * sign - u + w) * 0.5f);
            Tri(v, t, start, start + 1, start + 2);
            Tri(v, t, start, start + 2, start + 3);
        }

        private static void Quad(List<Vector3> v, List<int> t, Vector3 u, Vector3 w, Vector3 facing)
        {
            int start = v.Count;
            v.Add(-u - w); v.Add(u - w); v.Add(u + w); v.Add(-u + w);
            Tri(v, t, start, start + 1, start + 2, facing);
            Tri(v, t, start, start + 2, start + 3, facing);
        }

        // Adds a triangle wound so that Cross(b - a, c - a) points to facing (default: away from the centre).
        private static void Tri(List<Vector3> v, List<int> t, int a, int b, int c, Vector3? facing = null)
        {
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            Vector3 outward = facing ?? (v[a] + v[b] + v[c]) / 3f;
            if (Vector3.Dot(n, outward) < 0f) { int s = b; b = c; c = s; }
            t.Add(a); t.Add(b); t.Add(c);
        }
    }
}
