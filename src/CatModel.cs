/*
 * Creates materials for the cat parts using the first shader from a preferred list that
 * Shader.Find resolves, and can read a material's texture back. The shader and its texture and
 * tint property names are looked up once, on the first MakeMaterial or TextureOf call, and kept in
 * static fields.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCats
{
    internal static class CatModel
    {
        static Shader s_shader;
        static string s_texProp, s_colorProp;

        /// <summary>Builds a material carrying the given texture, using the game's own shader.</summary>
        internal static Material MakeMaterial(Texture2D tex, string name)
        {
            // The shader is resolved lazily on first use.
            if (s_shader == null) FindShader();
            var m = new Material(s_shader) { name = name };
            if (s_texProp != null) m.SetTexture(s_texProp, tex);
            m.mainTexture = tex; // also fill _MainTex for any shader we didn't anticipate
            // A white tint leaves the texture colours unchanged.
            if (s_colorProp != null) m.SetColor(s_colorProp, Color.white);
            // These optional properties are set only when the chosen shader has them.
            if (m.HasProperty("_BaseTexAmount")) m.SetFloat("_BaseTexAmount", 1f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_BaseSmooth")) m.SetFloat("_BaseSmooth", 0.15f);
            return m;
        }

        internal static Texture2D TextureOf(Material m)
        {
            if (m == null) return null;
            if (s_shader == null) FindShader();
            // Prefers the detected property and falls back to mainTexture when it is absent or not
            // a Texture2D.
            if (s_texProp != null && m.HasProperty(s_texProp))
            {
                var t = m.GetTexture(s_texProp) as Texture2D;
                if (t != null) return t;
            }
            return m.mainTexture as Texture2D;
        }

        static void FindShader()
        {
            // Preferred shaders, in order.
            string[] candidates =
            {
                "W/Peak_Standard",
                "Universal Render Pipeline/Lit",
                "Universal Render Pipeline/Simple Lit",
                "Standard"
            };
            // Shader.Find returns null for unknown names, and the first hit wins.
            foreach (var c in candidates)
            {
                s_shader = Shader.Find(c);
                if (s_shader != null) break;
            }
            if (s_shader == null)
            {
                Plugin.Log.LogError("No usable shader found for cats!");
                // With the error shader the property names stay null, so MakeMaterial sets only
                // mainTexture; s_shader is then non-null, so the search is not repeated.
                s_shader = Shader.Find("Hidden/InternalErrorShader");
                return;
            }

            // Figure out the main-texture property and the tint property by type+name heuristics.
            var all = new System.Collections.Generic.List<string>();
            for (int i = 0; i < s_shader.GetPropertyCount(); i++)
            {
                string n = s_shader.GetPropertyName(i);
                var t = s_shader.GetPropertyType(i);
                all.Add(n + ":" + t);
                if (t == ShaderPropertyType.Texture && s_texProp == null)
                {
                    // The texture property is the first one whose name contains Base, Main or
                    // Albedo; the tint property needs an exact name match.
                    if (n.Contains("Base") || n.Contains("Main") || n.Contains("Albedo")) s_texProp = n;
                }
                if (t == ShaderPropertyType.Color && s_colorProp == null)
                {
                    if (n == "_BaseColor" || n == "_Color" || n == "_Tint") s_colorProp = n;
                }
            }
            if (s_texProp == null)
            {
                // Otherwise the first texture property of any name is used.
                for (int i = 0; i < s_shader.GetPropertyCount(); i++)
                    if (s_shader.GetPropertyType(i) == ShaderPropertyType.Texture) { s_texProp = s_shader.GetPropertyName(i); break; }
            }
            Plugin.Log.LogInfo($"Cat shader '{s_shader.name}', texture='{s_texProp}', color='{s_colorProp}'");
            Plugin.Log.LogInfo("Cat shader properties: " + string.Join(", ", all));
        }
    }
}
