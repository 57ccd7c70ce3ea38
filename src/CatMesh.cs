/*
 * Reads a binary cat model from the plugin's model folder into one shared skinned Mesh, a bone
 * table and named marker points, and then builds separate rigs from that shared data. Load must
 * run first. It fills the static bone arrays and sets the folder that coat textures are read from.
 * It also creates the procedural eyeball, lid, pupil, highlight and whisker meshes that Build
 * attaches under the head bone. Materials and textures are created lazily and cached per coat
 * index or per colour, so all rigs with the same coat share the same Material objects, and SetCoat
 * or SetCoatOnInstance swap those cached materials onto existing rigs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakCats
{
    /// <summary>
    /// Loads the skinned cat model (all mesh parts fused into one)
    /// and builds a live rig that can be driven by the animation system.
    /// </summary>
    internal static class CatMesh
    {
        /// <summary>
        /// Every SkinnedMeshRenderer built here points at this one Mesh, so any edit to it affects
        /// all cats.
        /// </summary>
        static Mesh s_mesh;
        /// <summary>
        /// One bind pose per bone, each a pure translation by minus the bone's head position (see
        /// Load).
        /// </summary>
        static Matrix4x4[] s_bind;
        static string[] s_boneNames;
        /// <summary>
        /// Parent index per bone; a negative value hangs the bone directly off the rig root.
        /// </summary>
        static int[] s_parents;
        /// <summary>
        /// Model-space bone head positions, used for the bind poses and to derive each bone's local
        /// offset in Build.
        /// </summary>
        static Vector3[] s_heads;
        /// <summary>
        /// Model-space points read from the file; HeadLocal converts them to head-bone space. Build
        /// indexes "eye_L", "eye_R", "whisk_L" and "whisk_R" directly, so a missing key throws.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Markers = new Dictionary<string, Vector3>();
        /// <summary>
        /// Load overwrites this with the value stored at the end of the model file; it scales every
        /// eye part.
        /// </summary>
        public static float EyeRadius = 0.0225f;

        /// <summary>
        /// Load returns early on a missing file or a bad header, which leaves this false.
        /// </summary>
        public static bool Loaded => s_mesh != null;

        /// <summary>Raw exported vertex data.</summary>
        internal static Vector3[] RawPos, RawNrm;
        /// <summary>
        /// These are the same arrays handed to the Mesh setters in Load.
        /// </summary>
        internal static Vector2[] RawUv;
        internal static int[] RawIdx;

        public static void Load(string pluginDir)
        {
            // CoatTexture reads coat_N.png from this folder, so coat textures must not be
            // requested before Load.
            s_dir = Path.Combine(pluginDir, "model");
            string path = Path.Combine(s_dir, "cat.catmesh");
            if (!File.Exists(path)) { Plugin.Log.LogError("Missing cat model: " + path); return; }

            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // Layout: a 4-char tag, an Int32 that is read and ignored, the vertex, index and
                // bone counts, then vertex records, indices, bones, markers and finally the eye
                // radius.
                if (new string(r.ReadChars(4)) != "CATM") { Plugin.Log.LogError("Bad cat.catmesh header"); return; }
                r.ReadInt32();
                // nt counts indices, not triangles, because nt Int32s go straight into the
                // triangle list; Mesh.triangles needs a multiple of three.
                int nv = r.ReadInt32(), nt = r.ReadInt32(), nb = r.ReadInt32();
                var verts = new Vector3[nv]; var norms = new Vector3[nv]; var uvs = new Vector2[nv]; var bw = new BoneWeight[nv];
                // Each vertex record is 52 bytes: position (3 floats), normal (3 floats), UV (2
                // floats), four one-byte bone indices and four float weights.
                for (int i = 0; i < nv; i++)
                {
                    verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // Bone indices are single bytes, so a vertex can only reference the first 256
                    // bones.
                    byte b0 = r.ReadByte(), b1 = r.ReadByte(), b2 = r.ReadByte(), b3 = r.ReadByte();
                    bw[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                var tris = new int[nt];
                for (int i = 0; i < nt; i++) tris[i] = r.ReadInt32();
                s_boneNames = new string[nb]; s_parents = new int[nb]; s_heads = new Vector3[nb];
                // Each bone record is a length byte, that many chars of name, an Int32 parent
                // index and a head position.
                for (int i = 0; i < nb; i++)
                {
                    s_boneNames[i] = new string(r.ReadChars(r.ReadByte()));
                    s_parents[i] = r.ReadInt32();
                    s_heads[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                // Markers use the same length-prefixed names; a repeated name keeps the last
                // position read.
                int nm = r.ReadInt32();
                for (int i = 0; i < nm; i++)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    Markers[name] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                EyeRadius = r.ReadSingle();
                RawPos = verts; RawNrm = norms; RawUv = uvs; RawIdx = tris;

                s_mesh = new Mesh { name = "PeakCat" };
                // 16-bit index buffers address at most 65,535 vertices, so larger models switch to
                // 32-bit indices.
                if (nv > 65000) s_mesh.indexFormat = IndexFormat.UInt32;
                s_mesh.vertices = verts; s_mesh.normals = norms; s_mesh.uv = uvs; s_mesh.boneWeights = bw;
                s_mesh.triangles = tris;
                s_bind = new Matrix4x4[nb];
                // Build places every bone at its head with identity rotation, and translating by
                // minus the head undoes that, so the rest pose reproduces the stored vertices. For
                // example, a bone headed at (0, 0.3, 0.1) maps the vertex (0, 0.35, 0.1) to (0,
                // 0.05, 0) in bone space.
                for (int i = 0; i < nb; i++) s_bind[i] = Matrix4x4.Translate(-s_heads[i]);
                s_mesh.bindposes = s_bind;
                s_mesh.RecalculateBounds();
                // RecalculateTangents uses the normals and UVs that were set just above.
                s_mesh.RecalculateTangents();
            }

            // The eye and whisker meshes and their fixed materials are built here, so Build needs
            // a successful Load beforehand.
            BuildEyeMeshes();
            Plugin.Log.LogInfo($"Cat model loaded: {s_mesh.vertexCount} verts, {s_boneNames.Length} bones, {Markers.Count} markers.");
        }

        static readonly Dictionary<int, Material> s_coatMats = new Dictionary<int, Material>();
        static readonly Dictionary<int, Texture2D> s_coatTex = new Dictionary<int, Texture2D>();

        /// <summary>
        /// There is one material per coat index, created on first request and reused by every rig
        /// with that coat; changing a property on it changes all of them.
        /// </summary>
        public static Material CoatMaterial(int coat)
        {
            if (s_coatMats.TryGetValue(coat, out var m)) return m;
            m = CatModel.MakeMaterial(CoatTexture(coat), "PeakCats_Coat" + coat);
            s_coatMats[coat] = m;
            return m;
        }

        public static Texture2D CoatTexture(int coat)
        {
            if (s_coatTex.TryGetValue(coat, out var t)) return t;
            // The 2x2 size is a placeholder because LoadImage resizes the texture to the PNG. If
            // the file is missing, the texture stays 2x2 and only a warning is logged.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PeakCats_Coat" + coat };
            string p = Path.Combine(s_dir, $"coat_{coat}.png");
            if (File.Exists(p)) t.LoadImage(File.ReadAllBytes(p));
            else Plugin.Log.LogWarning("Missing coat texture " + p);
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.wrapMode = TextureWrapMode.Clamp;
            s_coatTex[coat] = t;
            return t;
        }

        /// <summary>
        /// Builds a live rig under the model attach point <paramref name="parent"/>.
        /// </summary>
        public static Rig Build(Transform parent, int coat)
        {
            Rig rig = new Rig();
            var root = new GameObject("CatRig").transform;
            root.SetParent(parent, false);
            rig.root = root;

            // Two passes are used: all transforms exist before the second pass parents them, so a
            // parent may appear after its child in the file.
            var tfs = new Transform[s_boneNames.Length];
            for (int i = 0; i < s_boneNames.Length; i++)
            {
                tfs[i] = new GameObject(s_boneNames[i]).transform;
                // A duplicate bone name overwrites the earlier dictionary entry, but tfs still
                // keeps every transform for skinning.
                rig.bones[s_boneNames[i]] = tfs[i];
            }
            for (int i = 0; i < s_boneNames.Length; i++)
            {
                var par = s_parents[i] >= 0 ? tfs[s_parents[i]] : root;
                tfs[i].SetParent(par, false);
                // The local offset is the head minus the parent's head; with identity rotations
                // throughout, this puts each bone at its model-space head. For example, head (0,
                // 0.3, 0.1) under parent head (0, 0.2, 0) gives localPosition (0, 0.1, 0.1).
                tfs[i].localPosition = s_heads[i] - (s_parents[i] >= 0 ? s_heads[s_parents[i]] : Vector3.zero);
                tfs[i].localRotation = Quaternion.identity;
                // Every rest rotation is identity because the bind poses carry no rotation.
                rig.rest[s_boneNames[i]] = Quaternion.identity;
            }

            // Fused body mesh
            var bodyGo = new GameObject("CatBody");
            bodyGo.transform.SetParent(root, false);
            var smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = s_mesh;
            // tfs keeps the file's bone order, which is what the per-vertex bone indices refer to.
            smr.bones = tfs;
            // Requires a bone named "hips"; otherwise the dictionary indexer throws.
            smr.rootBone = rig.bones["hips"];
            smr.sharedMaterial = CoatMaterial(coat);
            smr.updateWhenOffscreen = false;
            // With updateWhenOffscreen off, culling uses these fixed bounds instead of the
            // animated bones, so a pose reaching outside this box can be culled while still partly
            // visible.
            smr.localBounds = new Bounds(new Vector3(0f, 0.2f, -0.05f), new Vector3(0.5f, 0.6f, 0.9f));
            rig.body = smr;

            // Requires a bone named "head".
            var head = rig.bones["head"];
            rig.eyeL = BuildEye(head, "eye_L", -1, coat);
            rig.eyeR = BuildEye(head, "eye_R", +1, coat);
            BuildWhiskers(head, "whisk_L", -1);
            BuildWhiskers(head, "whisk_R", +1);
            return rig;
        }

        /// <summary>Applies a coat colour in place.</summary>
        public static void SetCoat(Rig rig, int coat)
        {
            // Pupils, highlights and whiskers keep their fixed materials and are not touched.
            rig.body.sharedMaterial = CoatMaterial(coat);
            var lid = LidMaterial(coat);
            // Both eyes must be set; a null entry throws here.
            foreach (var eye in new[] { rig.eyeL, rig.eyeR })
            {
                eye.lidUpper.GetComponent<MeshRenderer>().sharedMaterial = lid;
                eye.lidLower.GetComponent<MeshRenderer>().sharedMaterial = lid;
                eye.ball.GetComponent<MeshRenderer>().sharedMaterial = IrisMaterial(coat);
            }
        }

        /// <summary>Applies a coat colour to an already-instantiated rig by walking its created renderers.</summary>
        public static void SetCoatOnInstance(Transform rigRoot, int coat)
        {
            // The fused body mesh.
            var body = rigRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Takes the first SkinnedMeshRenderer found, which in a rig from Build is the single
            // CatBody renderer.
            if (body != null) body.sharedMaterial = CoatMaterial(coat);

            var lid = LidMaterial(coat);
            var iris = IrisMaterial(coat);
            foreach (var mr in rigRoot.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Matches the child names given in BuildEye, so renaming those children there
                // stops this from recolouring them.
                if (mr.name == "LidUpper" || mr.name == "LidLower") mr.sharedMaterial = lid;
                else if (mr.name == "Ball") mr.sharedMaterial = iris;
            }
        }

        // -------------------------------------------------------------- Eyes & whiskers
        static Vector3 HeadLocal(Transform head, string marker)
        {
            // Marker positions are in rig space -> make them relative to the head bone's bind position.
            int hi = System.Array.IndexOf(s_boneNames, "head");
            // Subtracting the head bone's model-space head works because its rest transform is a
            // pure translation to that point. If no bone is named "head", IndexOf returns -1 and
            // the array access throws.
            return Markers[marker] - s_heads[hi];
        }

        static Eye BuildEye(Transform head, string marker, int side, int coat)
        {
            var eye = new Eye();
            var anchor = new GameObject("Eye_" + (side < 0 ? "L" : "R")).transform;
            anchor.SetParent(head, false);
            anchor.localPosition = HeadLocal(head, marker);
            // Each eye is yawed 9 degrees by side: -9 for the left and +9 for the right.
            anchor.localRotation = Quaternion.Euler(0f, 9f * side, 0f);

            // A unit sphere scaled to EyeRadius; its iris UVs put the coloured disc on local +Z,
            // the anchor's forward direction.
            eye.ball = MeshChild("Ball", anchor, s_eyeball, IrisMaterial(coat), Vector3.zero, Vector3.one * EyeRadius);
            // Because this is a child of the ball, the values are in unit-sphere space: z 1.004
            // sits just outside the surface, and 0.52 by 0.72 makes a vertical oval.
            eye.pupil = MeshChild("Pupil", eye.ball, s_pupil, s_pupilMat, new Vector3(0f, 0f, 1.004f), new Vector3(0.52f, 0.72f, 1f));

            // tiny fixed highlight dots
            MeshChild("Shine", anchor, s_disc, s_shine, new Vector3(0.28f * -side, 0.34f, 0.93f) * EyeRadius, Vector3.one * EyeRadius * 0.34f);
            // The highlights hang off the anchor rather than the ball, so they stay fixed when the
            // ball turns; -side mirrors their x offset between the two eyes.
            MeshChild("Shine2", anchor, s_disc, s_shine, new Vector3(-0.30f * -side, -0.30f, 0.95f) * EyeRadius, Vector3.one * EyeRadius * 0.15f);

            // eyelids
            var lidMat = LidMaterial(coat);
            // The lids are unit hemispheres scaled to 1.07 and 1.06 times the eye radius, so they
            // sit just outside the ball.
            eye.lidUpper = MeshChild("LidUpper", anchor, s_lid, lidMat, Vector3.zero, Vector3.one * EyeRadius * 1.07f);
            eye.lidLower = MeshChild("LidLower", anchor, s_lid, lidMat, Vector3.zero, Vector3.one * EyeRadius * 1.06f);
            // The lid mesh covers the +Y half; the lower lid is pitched -10 degrees about X and
            // then turned 180 degrees about Z so that it covers the bottom.
            eye.lidLower.localRotation = Quaternion.Euler(0f, 0f, 180f) * Quaternion.Euler(-10f, 0f, 0f);

            // This is collected after every child exists, so it includes the ball, pupil, both
            // highlights and both lids.
            eye.renderers = anchor.GetComponentsInChildren<Renderer>(true);
            return eye;
        }

        static void BuildWhiskers(Transform head, string marker, int side)
        {
            var anchor = new GameObject("Whiskers").transform;
            anchor.SetParent(head, false);
            anchor.localPosition = HeadLocal(head, marker);
            // The three whiskers on a side share one anchor and differ only in roll.
            for (int i = 0; i < 3; i++)
            {
                // The sliver is one unit long along +X, so an x scale of 0.075 gives whiskers
                // 0.075 units long.
                var w = MeshChild("Whisker" + i, anchor, s_whisker, s_whiskerMat, Vector3.zero, new Vector3(0.075f, 1f, 1f));
                // A yaw of 168 degrees points the left whiskers roughly toward -X and 12 degrees
                // points the right ones toward +X; the roll (i-1)*11-4 fans them at -15, -4 and 7
                // degrees.
                w.localRotation = Quaternion.Euler(0f, side < 0 ? 168f : 12f, (i - 1) * 11f - 4f);
            }
        }

        static Transform MeshChild(string name, Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 scale)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        // -------------------------------------------------------------- Materials & meshes
        static string s_dir;
        /// <summary>
        /// Eye materials are cached per coat, while s_irisByColor keys on the exact Color, so
        /// nearly equal colours each build their own texture.
        /// </summary>
        static readonly Dictionary<int, Material> s_iris = new Dictionary<int, Material>();
        static readonly Dictionary<int, Material> s_lids = new Dictionary<int, Material>();
        static readonly Dictionary<Color, Material> s_irisByColor = new Dictionary<Color, Material>();

        static Material IrisMaterial(int coat)
        {
            if (s_iris.TryGetValue(coat, out var m)) return m;
            // The iris colour comes from CatTypes.Get(coat).Eye.
            m = BuildIris(CatTypes.Get(coat).Eye, "PeakCats_Iris" + coat);
            s_iris[coat] = m;
            return m;
        }

        /// <summary>Iris material for an explicit colour.</summary>
        public static Material IrisMaterialFor(Color c)
        {
            if (s_irisByColor.TryGetValue(c, out var m)) return m;
            m = BuildIris(c, "PeakCats_IrisCos");
            s_irisByColor[c] = m;
            return m;
        }

        static Material BuildIris(Color eye, string name)
        {
            // A 128x64 equirectangular texture matching the lat/long UVs that Sphere generates for
            // the eyeball.
            var tex = new Texture2D(128, 64, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[128 * 64];
            Color inner = eye, rim = Color.Lerp(eye, Color.black, 0.65f), sclera = new Color(0.95f, 0.93f, 0.88f);
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 128; x++)
            {
                // Inverts Sphere's mapping u = (lon + PI) / 2PI and v = lat / PI + 0.5, so d is
                // the unit-sphere direction that samples this texel.
                float lon = (x + 0.5f) / 128f * Mathf.PI * 2f - Mathf.PI;
                float lat = ((y + 0.5f) / 64f - 0.5f) * Mathf.PI;
                Vector3 d = new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Cos(lon));
                float a = Vector3.Angle(d, Vector3.forward); // 0 at camera centre
                float grain = 0.85f + 0.15f * Mathf.Sin(Mathf.Atan2(d.y, d.x) * 23f); // subtle radial fibres
                // Between 38 and 50 degrees the grained colour fades toward the darker rim; at 44
                // degrees InverseLerp gives 0.5, halfway. Grain varies between 0.85 and 1 with 23
                // cycles around the centre.
                Color c = a < 50f ? Color.Lerp(inner * grain, rim, Mathf.InverseLerp(38f, 50f, a)) : sclera;
                c.a = 1f;
                px[y * 128 + x] = c;
            }
            tex.SetPixels(px);
            // Builds mipmaps and then drops the CPU copy, so these pixels cannot be read back
            // afterwards.
            tex.Apply(true, true);
            return CatModel.MakeMaterial(tex, tex.name);
        }

        static Material LidMaterial(int coat)
        {
            if (s_lids.TryGetValue(coat, out var m)) return m;
            // The lid colour comes from CatTypes.Get(coat).LidColor, baked into a 2x2 texture.
            m = CatModel.MakeMaterial(Solid(CatTypes.Get(coat).LidColor), "PeakCats_Lid" + coat);
            s_lids[coat] = m;
            return m;
        }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.SetPixels(new[] { c, c, c, c });
            // No mipmaps, and the texture is not readable after upload.
            t.Apply(false, true);
            return t;
        }

        static void BuildEyeMeshes()
        {
            // The eyeball is a full sphere (theta 0 to PI) with lat/long UVs for the iris; the lid
            // spans theta 0 to PI/2, the +Y half, with constant UVs because its texture is solid.
            s_eyeball = Sphere(24, 16, 0f, Mathf.PI, true);
            s_lid = Sphere(20, 8, 0f, Mathf.PI / 2f, false);
            s_pupil = Disc(20);
            s_disc = Disc(12);
            s_whisker = Sliver();
            s_eyeWhite = CatModel.MakeMaterial(Solid(Color.white), "PeakCats_EyeWhite");
            s_pupilMat = CatModel.MakeMaterial(Solid(new Color(0.03f, 0.025f, 0.03f)), "PeakCats_Pupil");
            s_shine = CatModel.MakeMaterial(Solid(Color.white), "PeakCats_Shine");
            s_whiskerMat = CatModel.MakeMaterial(Solid(new Color(0.96f, 0.95f, 0.92f)), "PeakCats_Whisker");
        }

        /// <summary>UV sphere, normals pointing outwards, triangles fixed to face outwards.</summary>
        static Mesh Sphere(int seg, int rings, float minTheta, float maxTheta, bool latLongUv)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Builds a grid of (rings+1)*(seg+1) vertices with theta starting at the +Y pole; the
            // first and last columns coincide so the UV seam gets its own vertices.
            for (int r = 0; r <= rings; r++)
            {
                float t = Mathf.Lerp(minTheta, maxTheta, r / (float)rings);
                for (int s = 0; s <= seg; s++)
                {
                    float p = s / (float)seg * Mathf.PI * 2f;
                    Vector3 n = new Vector3(Mathf.Sin(t) * Mathf.Sin(p), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Cos(p));
                    verts.Add(n);
                    if (latLongUv)
                    {
                        float lon = Mathf.Atan2(n.x, n.z);
                        float lat = Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f));
                        uvs.Add(new Vector2((lon + Mathf.PI) / (2f * Mathf.PI), lat / Mathf.PI + 0.5f));
                    }
                    else uvs.Add(new Vector2(0.5f, 0.5f));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    // The row stride is seg+1. With seg 24, the quad at a=0 uses b=25 and splits
                    // into (0,1,25) and (1,26,25).
                    int a = r * (seg + 1) + s, b = a + seg + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            var mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // Make sure every triangle faces outwards (normal points away from centre).
            var triangles = mesh.triangles;
            var v = mesh.vertices;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 faceN = Vector3.Cross(v[triangles[i + 1]] - v[triangles[i]], v[triangles[i + 2]] - v[triangles[i]]);
                Vector3 faceC = (v[triangles[i]] + v[triangles[i + 1]] + v[triangles[i + 2]]) / 3f;
                // On a sphere centred at the origin the centroid points outward, so a negative dot
                // means inward winding and two indices are swapped. Pole triangles collapse to a
                // point and give a zero cross product, so they are left alone.
                if (Vector3.Dot(faceN, faceC) < 0f) { int tmp = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = tmp; }
            }
            mesh.triangles = triangles;
            // Normals are recomputed because the swapped windings change the face normals.
            mesh.RecalculateNormals();
            return mesh;
        }

        static Mesh Disc(int seg)
        {
            // A centre vertex at index 0 plus seg+1 rim points; the last point repeats the first
            // at 2PI so the fan closes.
            var verts = new List<Vector3> { Vector3.zero };
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                verts.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
            }
            var tris = new List<int>();
            for (int i = 1; i <= seg; i++) { tris.AddRange(new[] { 0, i + 1, i }); tris.AddRange(new[] { 0, i, i + 1 }); } // both faces
            var mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Replaces the recalculated normals with +Z on every vertex, so both windings shade
            // the same.
            mesh.normals = System.Linq.Enumerable.Repeat(Vector3.forward, verts.Count).ToArray();
            return mesh;
        }

        /// <summary>Thin whisker: a flat sliver pointing +X with both faces drawn.</summary>
        static Mesh Sliver()
        {
            // The base is 0.0018 tall at the origin and tapers to a point at x = 1, slightly back
            // in z.
            var verts = new List<Vector3>
            {
                new Vector3(0f, -0.0009f, 0f), new Vector3(0f, 0.0009f, 0f), new Vector3(1f, 0f, -0.004f)
            };
            var mesh = new Mesh();
            mesh.SetVertices(verts);
            // The same triangle in both windings, so it is visible from either side.
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 1 }, 0);
            mesh.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up });
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh s_eyeball, s_lid, s_pupil, s_disc, s_whisker;
        static Material s_eyeWhite, s_pupilMat, s_shine, s_whiskerMat;

        /// <summary>
        /// Handles into one built rig, filled by Build.
        /// </summary>
        public class Rig
        {
            public Transform root;
            public SkinnedMeshRenderer body;
            public Eye eyeL, eyeR;
            public readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            /// <summary>
            /// The rest rotation per bone name; Build sets every entry to identity.
            /// </summary>
            public readonly Dictionary<string, Quaternion> rest = new Dictionary<string, Quaternion>();
            /// <summary>
            /// Returns null for an unknown name instead of throwing as the bones indexer does.
            /// </summary>
            public Transform B(string n) => bones.TryGetValue(n, out var t) ? t : null;
        }

        public class Eye
        {
            public Transform ball, pupil, lidUpper, lidLower;
            /// <summary>
            /// Every renderer under the eye's anchor, gathered by BuildEye.
            /// </summary>
            public Renderer[] renderers;
        }
    }
}
