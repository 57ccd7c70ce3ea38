using System.Collections.Generic;
using UnityEngine;

namespace PeakCats
{
    /// <summary>
    /// Coat markings: four layers painted over the coat, one int each. 0 is no marking;
    /// otherwise the low byte is the pattern and the next byte the colour.
    /// </summary>
    internal static class CatMarkings
    {
        /// <summary>
        /// Indices are the stored values, and Covers has one case per index, so append new entries
        /// rather than reorder them.
        /// </summary>
        public static readonly string[] Patterns = { "None", "Stripes", "Spots", "Socks", "Blaze", "Belly", "Tail tip" };
        public static readonly string[] ColourNames = { "White", "Black", "Ginger", "Grey", "Cream", "Brown" };
        /// <summary>
        /// This list runs parallel to ColourNames, and Sanitize bounds the colour by its length.
        /// </summary>
        public static readonly Color[] Colours =
        {
            new Color(0.96f, 0.95f, 0.92f), new Color(0.08f, 0.07f, 0.07f), new Color(0.85f, 0.45f, 0.15f),
            new Color(0.5f, 0.5f, 0.52f), new Color(0.93f, 0.84f, 0.66f), new Color(0.4f, 0.26f, 0.15f),
        };

        /// <summary>
        /// Example: Make(2, 3) is 2 | 768 = 770, Spots in Grey. A pattern above 255 would spill
        /// into the colour byte.
        /// </summary>
        public static int Make(int pattern, int colour) => pattern | (colour << 8);
        public static int PatternOf(int v) => v & 0xFF;
        public static int ColourOf(int v) => v >> 8;

        /// <summary>A valid marking, or 0 for anything this version does not know.</summary>
        public static int Sanitize(int v)
        {
            int p = PatternOf(v), c = ColourOf(v);
            // Pattern 0 is not a layer, so a "None" layer reads as 0. A negative value gives a
            // negative colour and is dropped too.
            return p >= 1 && p < Patterns.Length && c >= 0 && c < Colours.Length ? v : 0;
        }

        public static bool AnyLayer(int[] markings)
        {
            if (markings == null) return false;
            foreach (int v in markings) if (v != 0) return true;
            return false;
        }

        // Painted coats, by coat material and markings; and the coat each painted one came from.
        static readonly Dictionary<string, Material> s_painted = new Dictionary<string, Material>();
        static readonly Dictionary<Material, Material> s_coatOf = new Dictionary<Material, Material>();

        /// <summary>Shows the markings on the cat's body: the coat texture with each layer painted over it,
        /// or the plain coat when no layer is set.</summary>
        public static void Apply(Transform catRig, int[] markings)
        {
            var body = catRig != null ? catRig.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (body == null || body.sharedMaterial == null) return;
            Material coat = body.sharedMaterial;
            // Painted materials map back to their plain coat, so applying again paints over the
            // plain coat and layers never stack.
            if (s_coatOf.TryGetValue(coat, out var plain)) coat = plain;
            if (!AnyLayer(markings)) { body.sharedMaterial = coat; return; }

            var marks = new int[4];
            // Only the first four layers count, and a shorter array leaves the rest at 0.
            for (int i = 0; i < marks.Length && i < markings.Length; i++) marks[i] = Sanitize(markings[i]);
            // Example key: "<coat id>:770,0,0,0". Equal layer sets on one coat share a single
            // material.
            string key = coat.GetInstanceID() + ":" + string.Join(",", marks);
            // A destroyed material compares equal to null, so it is built again.
            if (!s_painted.TryGetValue(key, out var mat) || mat == null)
            {
                mat = CatModel.MakeMaterial(Paint(CatModel.TextureOf(coat), marks), coat.name + "_Marked");
                s_painted[key] = mat;
                s_coatOf[mat] = coat;
            }
            body.sharedMaterial = mat;
        }

        const int Size = 64;

        static Texture2D Paint(Texture2D coat, int[] marks)
        {
            var px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
                    // A null coat gives a white base. The result is always 64x64, whatever the
                    // coat's size.
                    Color c = coat != null ? coat.GetPixel((int)(u * coat.width), (int)(v * coat.height)) : Color.white;
                    foreach (int m in marks)
                        if (m != 0 && Covers(PatternOf(m), u, v)) c = Color.Lerp(c, Colours[ColourOf(m)], 0.85f);
                    px[y * Size + x] = c;
                }
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "PeakCats_Markings", wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // Each pattern as an area of the coat's texture space.
        static bool Covers(int pattern, float u, float v)
        {
            switch (pattern)
            {
                case 1: return Mathf.Repeat(u * 8f, 1f) < 0.35f;
                case 2: return Vector2.Distance(new Vector2(Mathf.Repeat(u * 6f, 1f), Mathf.Repeat(v * 6f, 1f)), new Vector2(0.5f, 0.5f)) < 0.22f;
                case 3: return v < 0.18f;
                case 4: return Mathf.Abs(u - 0.5f) < 0.08f && v > 0.6f;
                case 5: return Mathf.Abs(u - 0.5f) < 0.2f && v < 0.5f;
                case 6: return u > 0.88f;
                default: return false;
            }
        }
    }
}
