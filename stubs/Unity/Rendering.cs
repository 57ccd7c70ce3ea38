// Stand-in for UnityEngine's rendering data (Mesh, Material, Shader, textures, renderers, lights, sprites, Camera) and
// UnityEngine.Rendering: plain data holders, nothing is drawn; Camera.WorldToScreenPoint is a real perspective projection.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private int[] tris = new int[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] binds = new Matrix4x4[0];

        /// <summary>
        /// Nothing checks the 65535-vertex limit of IndexFormat.UInt16 in this stub; Unity refuses
        /// larger vertex arrays with that format and logs an error.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        // Like Unity, the arrays go in and come out as copies.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
        // Assigning triangles recalculates the bounds, as Unity does.
        public int[] triangles { get => (int[])tris.Clone(); set { tris = Copy(value); RecalculateBounds(); } }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        /// <summary>
        /// UVs for any channel but 0 are dropped in this stub; Unity keeps channels 0 to 7, so a
        /// second or later UV set set through here is lost.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUvs) { if (channel == 0) uvs = inUvs.ToArray(); }
        // One submesh is kept: the triangles of submesh 0.
        public void SetTriangles(int[] triangles, int submesh) { if (submesh == 0) this.triangles = triangles; }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted vertex normals from the triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // Tangents are only used for drawing; nothing is kept.
        public void RecalculateTangents() { }

        private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private readonly List<(string name, ShaderPropertyType type)> props = new List<(string, ShaderPropertyType)>();

        // Every name is found (the game has the shaders src/ asks for); the properties are those the callers look for.
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s)) return s;
            s = new Shader { name = name };
            s.props.Add(("_MainTex", ShaderPropertyType.Texture));
            s.props.Add(("_Color", ShaderPropertyType.Color));
            if (name.StartsWith("Universal Render Pipeline/"))
            {
                s.props.Add(("_BaseMap", ShaderPropertyType.Texture));
                s.props.Add(("_BaseColor", ShaderPropertyType.Color));
                s.props.Add(("_EmissionColor", ShaderPropertyType.Color));
                foreach (var f in new[] { "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite" })
                    s.props.Add((f, ShaderPropertyType.Float));
            }
            else if (name == "W/Peak_Standard")
            {
                s.props.Add(("_BaseTexture", ShaderPropertyType.Texture));
                s.props.Add(("_BaseColor", ShaderPropertyType.Color));
                s.props.Add(("_BaseTexAmount", ShaderPropertyType.Float));
                s.props.Add(("_BaseSmooth", ShaderPropertyType.Float));
            }
            found[name] = s;
            return s;
        }

        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].type;
        internal bool Has(string property) => props.Exists(p => p.name == property);
    }

    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // A property exists when the shader declares it or a value was set for it.
        public bool HasProperty(string name) =>
            (shader != null && shader.Has(name)) || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        // How many times Apply was called: the host can see that the pixels were uploaded.
        internal int applied;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored: every texture here holds one Color per
        /// pixel and no mip levels, whereas Unity stores the data in the given format and builds a
        /// mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                return white;
            }
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels");
            pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public Color GetPixel(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];

        public void Apply() => applied++;
        /// <summary>
        /// makeNoLongerReadable is ignored in this stub, so the pixels stay readable; in Unity,
        /// GetPixels and SetPixels throw after Apply(..., true).
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => applied++;

        // A new size; the pixels start white.
        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
        }

        private int Wrap(int v, int size) =>
            wrapMode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Mathf.Clamp(v, 0, size - 1);
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }
    }

    public static class ImageConversion
    {
        // Pixels are not decoded: a PNG gives its size (read from its header) and white pixels;
        // other data leaves the texture as it was. Returns whether the data looked like an image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            bool png = data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (png) tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return png || jpg;
        }

        private static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is stored as passed. Unity takes it as a fraction of the rect and reports
        /// sprite.pivot in pixels, so a (0.5, 0.5) pivot on a 64×64 rect reads back as (32, 32)
        /// there but as (0.5, 0.5) here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set => mats = new[] { value };
        }

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }

        // Like Unity: reading material gives the renderer its own copy of its shared material.
        public Material material
        {
            get
            {
                if (mats.Length == 0 || mats[0] == null) return null;
                if (!owned) { sharedMaterial = new Material(mats[0]) { name = mats[0].name + " (Instance)" }; owned = true; }
                return mats[0];
            }
            set { sharedMaterial = value; owned = true; }
        }
        private bool owned;

        // Nothing is drawn: a renderer is visible while it is enabled in an active object.
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.floats) block.floats[kv.Key] = kv.Value;
        }

        // World bounds: the local bounds (the mesh's, for most renderers) carried through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds(out Transform space);
                Matrix4x4 m = space.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    b.Encapsulate(m.MultiplyPoint3x4(c));
                }
                return b;
            }
        }

        internal virtual Bounds LocalBounds(out Transform space)
        {
            space = transform;
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// This renderer inherits the MeshFilter lookup, so without a MeshFilter its bounds are an
    /// empty box at the transform's position; Unity's particle renderer bounds enclose the live
    /// particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds LocalBounds(out Transform space)
        {
            space = rootBone != null ? rootBone : transform;
            return localBounds.size != Vector3.zero || sharedMesh == null ? localBounds : sharedMesh.bounds;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// The box is always centred on the transform, whatever the sprite's pivot; in Unity a
        /// sprite whose pivot is not its centre has bounds shifted off the transform. For example,
        /// a 100×50-pixel rect at 100 pixels per unit gives a 1×0.5 box around zero here.
        /// </summary>
        internal override Bounds LocalBounds(out Transform space)
        {
            space = transform;
            if (sprite == null || sprite.pixelsPerUnit <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
            var size = new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit, 0f);
            return new Bounds(Vector3.zero, size);
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        // Nothing renders, so the render callbacks are never raised.
        public static CameraCallback onPreCull;

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        // The first enabled camera in an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Perspective projection: x, y in pixels from the bottom left; z is the distance along the camera's forward
        // (negative behind the camera).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 d = position - t.position;
            float x = Vector3.Dot(d, t.right), y = Vector3.Dot(d, t.up), z = Vector3.Dot(d, t.forward);
            float w = pixelWidth, h = pixelHeight;
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Mathf.Abs(z) < 1e-6f ? 1e-6f : z;
            float nx = x * f / (w / h) / depth, ny = y * f / depth;
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // null: the built-in pipeline.
        public static RenderPipelineAsset currentRenderPipeline { get; internal set; }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        // Nothing renders, so this is never raised.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}
