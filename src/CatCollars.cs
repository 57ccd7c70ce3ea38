/*
 * Builds a collar on a character rig from a numbered style, then attaches it under the neck bone.
 * Apply removes any existing "Collar" child and returns early for skin 0. Otherwise it places a
 * holder halfway from the neck toward the head and adds band, bell and tag pieces to it. The three
 * meshes are built lazily on the first collar and shared by every rig afterwards. Materials are
 * cached too: one per band style, plus a single bell and a single tag material, and none are
 * released.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakCats
{
    /// <summary>
    /// Band is ignored when Rainbow is set; the "No collar" entry carries neither, since Apply
    /// stops before reading a style for skin 0.
    /// </summary>
    internal sealed class CollarStyle
    {
        public string Name;
        public Color Band;
        public bool Rainbow;
    }

    /// <summary>
    /// Collar skins for the clan cats: a band, a bell and a tag, hung on the rig's
    /// neck bone and turned toward the head. A skin is just a number: 0 means none,
    /// 1..8 the styles below - nothing more.
    /// </summary>
    internal static class CatCollars
    {
        /// <summary>
        /// Unpacks a 24-bit RGB integer into a fully opaque colour. For example, 0x112233 gives
        /// 17/255, 34/255 and 51/255.
        /// </summary>
        private static Color C(int hex) => new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f);

        /// <summary>
        /// The array index is the collar number stored for a cat, so the order of entries must stay
        /// fixed.
        /// </summary>
        public static readonly CollarStyle[] All =
        {
            new CollarStyle { Name = "No collar" },
            new CollarStyle { Name = "Red", Band = C(0xD93A3A) },
            new CollarStyle { Name = "Pink", Band = C(0xF27CA8) },
            new CollarStyle { Name = "Sky Blue", Band = C(0x4FA8F0) },
            new CollarStyle { Name = "Mint", Band = C(0x5ED6A0) },
            new CollarStyle { Name = "Sunshine", Band = C(0xF5C63A) },
            new CollarStyle { Name = "Lavender", Band = C(0xA98BEA) },
            new CollarStyle { Name = "Black", Band = C(0x222226) },
            new CollarStyle { Name = "Rainbow", Rainbow = true },
        };

        /// <summary>
        /// Keyed by collar index rather than colour, so each style's material is built once.
        /// </summary>
        private static readonly Dictionary<int, Material> s_bandMats = new Dictionary<int, Material>();
        private static Mesh s_ring, s_ball, s_tag;
        private static Material s_gold, s_tagMat;

        /// <summary>Replace the collar on a rig: the old one goes, and a new one is
        /// built unless the skin is 0 (safe if the rig has no neck or head).</summary>
        public static void Apply(Transform rigRoot, int collar)
        {
            // Both bones are found by exact name, depth-first; the first match in child order
            // wins.
            Transform neck = FindDeep(rigRoot, "neck"), head = FindDeep(rigRoot, "head");
            if (neck == null || head == null) return;
            // Only a direct child of the neck is searched, which is where Apply puts the holder,
            // so a repeat call finds and replaces the earlier collar.
            Transform old = neck.Find("Collar");
            if (old != null) Object.Destroy(old.gameObject);
            if (collar <= 0) return;
            var style = Get(collar);

            EnsureMeshes();
            var holder = new GameObject("Collar").transform;
            holder.SetParent(neck, false);
            // The torus lies flat in its local XZ plane. Turning its local up onto the
            // neck-to-head direction makes the ring circle the neck, and the holder sits at the
            // bone's midpoint, nudged slightly down and forward.
            Vector3 fwd = head.localPosition.normalized;
            holder.localPosition = head.localPosition * 0.5f + new Vector3(0f, -0.004f, 0.004f);
            holder.localRotation = Quaternion.FromToRotation(Vector3.up, fwd);
            Piece("Band", holder, s_ring, BandMaterial(collar, style), Vector3.zero, Quaternion.identity, Vector3.one);
            // The ring radius is 0.055, so a z of 0.058 puts the bell and tag just outside the
            // ring's front edge.
            Vector3 dangle = new Vector3(0f, -0.006f, 0.058f);
            // The sphere and disc have unit radius, so these scales set their final sizes: a 0.014
            // bell and a 0.012 by 0.015 tag that is only 0.002 thick.
            Piece("Bell", holder, s_ball, Gold(), dangle + new Vector3(0f, -0.012f, 0.006f), Quaternion.identity, Vector3.one * 0.014f);
            Piece("Tag", holder, s_tag, TagMaterial(), dangle + new Vector3(0.013f, -0.013f, 0.003f),
                Quaternion.Euler(0f, 0f, 12f), new Vector3(0.012f, 0.015f, 0.002f));
        }

        /// <summary>
        /// Out-of-range numbers are clamped, so a negative number gives "No collar" and anything
        /// above 8 gives Rainbow.
        /// </summary>
        public static CollarStyle Get(int i) => All[Mathf.Clamp(i, 0, All.Length - 1)];

        private static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        private static void Piece(string name, Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// A 2x2 texture of one colour. Apply(false, true) skips mipmaps and drops the CPU-side
        /// pixel copy, so the texture cannot be written again.
        /// </summary>
        private static Material Solid(Color c, string name)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.SetPixels(new[] { c, c, c, c });
            tex.Apply(false, true);
            return CatModel.MakeMaterial(tex, name);
        }

        // One material and one texture per band colour, shared by every cat that
        // wears it (never destroyed).
        private static Material BandMaterial(int idx, CollarStyle s)
        {
            // Once cached, a style's material never picks up later edits to its entry in All.
            if (s_bandMats.TryGetValue(idx, out var cached)) return cached;
            Material m;
            if (s.Rainbow)
            {
                // Two rows of 64 hues each; Repeat wrapping is needed because the torus UVs run
                // from 0 to 3 along the band.
                var tex = new Texture2D(64, 2, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Repeat;  // hues repeat: the UV wraps past 1
                tex.filterMode = FilterMode.Bilinear;
                var px = new Color[128];
                for (int x = 0; x < 64; x++)
                {
                    // The hue steps by 1/64 per column, so column 16 has hue 0.25.
                    Color c = Color.HSVToRGB(x / 64f, 0.75f, 1f);
                    px[x] = c;          // the band faces up
                    px[64 + x] = c;     // and its underside
                }
                tex.SetPixels(px);
                tex.Apply(false, true);
                m = CatModel.MakeMaterial(tex, "PeakCats_CollarRainbow");
            }
            else m = Solid(s.Band, "PeakCats_Collar" + idx);
            s_bandMats[idx] = m;
            return m;
        }

        /// <summary>
        /// Both materials are built on first use and then shared by every collar.
        /// </summary>
        private static Material Gold() => s_gold != null ? s_gold : (s_gold = Solid(new Color(0.98f, 0.8f, 0.3f), "PeakCats_Bell"));
        private static Material TagMaterial() => s_tagMat != null ? s_tagMat : (s_tagMat = Solid(new Color(0.85f, 0.87f, 0.9f), "PeakCats_Tag"));

        // ---- tiny meshes, built once; the torus is smooth-shaded (tube normal =
        // outward direction) so the band shades like a rounded tube ----
        private static void EnsureMeshes()
        {
            if (s_ring != null) return;
            // R is the distance from the ring's centre to the tube's centre and r is the tube
            // radius, so the band is about 0.125 across its outer edge.
            const float R = 0.055f, r = 0.0075f;
            s_ring = Torus(R, r, 28, 8);
            s_ball = Sphere(12, 8);
            s_tag = Disc(12);
        }

        private static Mesh Torus(float R, float r, int seg, int side)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // The loops run to seg and side inclusive, so the seam vertices are duplicated. This
            // lets UVs reach 3 and 1 at the seam instead of snapping back to 0.
            for (int i = 0; i <= seg; i++)
            {
                float u = i * Mathf.PI * 2f / seg;
                Vector3 along = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u));
                for (int j = 0; j <= side; j++)
                {
                    float v = j * Mathf.PI * 2f / side;
                    Vector3 outward = along * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    verts.Add(along * R + outward * r);
                    normals.Add(outward);
                    // along the band: the rainbow's 64 hues wrap three times;
                    // around the cross-section: top faces (v = 0) sample px[x].
                    uvs.Add(new Vector2((float)i / seg * 3f, (float)j / side));
                }
            }
            for (int i = 0; i < seg; i++)
            for (int j = 0; j < side; j++)
            {
                // The row stride is side + 1. With side = 8 and i = 1, j = 2, a is 11 and b is 20,
                // the matching vertex in the next ring.
                int a = i * (side + 1) + j, b = a + side + 1;
                tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetNormals(normals);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            FixWinding(m);
            m.RecalculateBounds();
            return m;
        }

        private static Mesh Sphere(int seg, int rings)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= rings; i++)
            {
                // Theta runs from pole to pole over the rings and phi goes once around each ring,
                // with the closing column duplicated as in the torus.
                float theta = Mathf.PI * i / rings;
                for (int j = 0; j <= seg; j++)
                {
                    float phi = j * Mathf.PI * 2f / seg;
                    verts.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)));
                }
            }
            for (int i = 0; i < rings; i++)
            for (int j = 0; j < seg; j++)
            {
                int a = i * (seg + 1) + j, b = a + seg + 1;
                tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            FixWinding(m);
            m.RecalculateBounds();
            return m;
        }

        private static Mesh Disc(int seg)
        {
            // Vertex 0 is the centre; vertices 1 to seg + 1 form the rim, and the last one repeats
            // the first angle.
            var verts = new List<Vector3> { Vector3.zero };
            var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float u = i * Mathf.PI * 2f / seg;
                verts.Add(new Vector3(Mathf.Cos(u), Mathf.Sin(u), 0f));
            }
            // Each wedge is added in both windings, so the tag shows from either side under
            // back-face culling without FixWinding.
            for (int i = 1; i <= seg; i++) { tris.AddRange(new[] { 0, i + 1, i }); tris.AddRange(new[] { 0, i, i + 1 }); }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            var normals = new List<Vector3>();
            // Every normal faces local +z, the disc's flat face, whichever side is being drawn.
            for (int i = 0; i < verts.Count; i++) normals.Add(Vector3.forward);
            m.SetNormals(normals);
            return m;
        }

        // Mesh primitives built from index loops can come out wound inward; the game
        // culls back faces. Wherever a face's winding disagrees with its stored
        // normal, flip that triangle.
        private static void FixWinding(Mesh m)
        {
            // Mesh.triangles hands back a copy, so the flipped indices only take effect once they
            // are assigned back at the end.
            int[] tris = m.triangles;
            Vector3[] v = m.vertices, n = m.normals;
            for (int t = 0; t < tris.Length; t += 3)
            {
                Vector3 face = Vector3.Cross(v[tris[t + 1]] - v[tris[t]], v[tris[t + 2]] - v[tris[t]]);
                // The summed vertex normals stand in for the intended outward direction; a
                // negative dot product means the triangle faces inward.
                if (Vector3.Dot(face, n[tris[t]] + n[tris[t + 1]] + n[tris[t + 2]]) < 0f)
                {
                    // Swapping the second and third indices reverses the triangle's winding.
                    int tmp = tris[t + 1]; tris[t + 1] = tris[t + 2]; tris[t + 2] = tmp;
                }
            }
            m.triangles = tris;
        }
    }
}
