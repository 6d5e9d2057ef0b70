/*
 * Loads every asset the locust needs when the plugin starts, searching the plugin folder and all
 * its subfolders by file name. Load runs as a coroutine: it builds the creature from its GLB, or
 * from primitives if that fails, then the crucifix, the circle sprite textures and finally the
 * sound pools. Both GLB readers first call Parse, which fills the shared _j and _bin fields;
 * Floats, LoadTexture and MakeMaterial read those fields, and each reader clears them when it
 * finishes. Every glTF value is mirrored into Unity's left-handed space: X is negated on positions
 * and normals, Y and Z on quaternions, V is flipped, and triangle winding is swapped.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TheLocust;

/// <summary>Loads the locust's model (from TheLocust.glb, found anywhere under
/// the plugin folder), its animation clips, and the sound pools. The GLB's
/// skeleton and skin are read from the file's own data; a procedural fallback
/// keeps the mod working if the file is missing.</summary>
internal static class LocustAssets
{
    /// <summary>
    /// Holds the hierarchy built from the GLB or the primitive fallback. It is inactive and
    /// survives scene loads.
    /// </summary>
    public static GameObject Template;
    /// <summary>
    /// Assigned before the crucifix GLB is parsed, so if parsing throws the field still holds the
    /// root, empty or partly filled.
    /// </summary>
    public static GameObject Crucifix;
    /// <summary>
    /// Keyed by the glTF animation name. A later animation with the same name replaces an earlier
    /// one.
    /// </summary>
    public static readonly Dictionary<string, LocustClip> Clips = new();
    /// <summary>
    /// Keyed by the short names in Load, such as "ring". A name is present only if its circle_ PNG
    /// was found.
    /// </summary>
    public static readonly Dictionary<string, Texture2D> CircleTex = new();

    /// <summary>
    /// The two try blocks hold no yield, because C# forbids yield inside a try that has a catch.
    /// The sound coroutine runs after them, outside their protection, so its exceptions are not
    /// caught here.
    /// </summary>
    public static IEnumerator Load()
    {
        // The assets are located recursively under the plugin folder.
        try
        {
            // Find returns every match in the tree. If several copies exist, the first one in
            // Directory.GetFiles order is used.
            var glb = Find("TheLocust.glb").FirstOrDefault();
            if (glb == null) throw new FileNotFoundException("TheLocust.glb not found under " + Plugin.Dir);
            LoadModel(glb);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Model load failed, using fallback silhouette: " + e);
            Template = FallbackModel();
        }

        // A failure here only logs the message. Crucifix may then be an empty or half-built root.
        try { LoadCrucifix(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Crucifix model: " + e.Message); }

        // Sprite textures loaded straight from the PNGs, so no Unity
        // import settings (padding, compression) can smudge them.
        foreach (var name in new[] { "ring", "runes", "inner", "flare", "beam" })
        {
            var p = Find("circle_" + name + ".png").FirstOrDefault();
            if (p == null) continue;
            // The 2x2 size only serves until LoadImage resizes the texture to the PNG's own
            // dimensions. The true flag requests a mip chain.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.LoadImage(File.ReadAllBytes(p)); // ImageConversion's built-in PNG decoder
            CircleTex[name] = t;
        }

        // Yielding a nested IEnumerator makes Unity's coroutine runner finish every sound request
        // before Load completes.
        yield return LoadSounds();
    }

    /// <summary>
    /// Builds one static child mesh per primitive of every node that has a mesh. Node translation,
    /// rotation and scale are not read, so each child sits at the root's origin.
    /// </summary>
    private static void LoadCrucifix()
    {
        var root = new GameObject("Crucifix");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        Crucifix = root;
        var path = Find("Crucifix.glb").FirstOrDefault();
        // With no file, primitives are used and Parse is never called, so _j and _bin are left as
        // they were.
        if (path == null) { FallbackCross(root); return; }
        Parse(path);
        foreach (JToken node in (JArray)_j["nodes"])
        {
            if (node["mesh"] == null) continue;
            foreach (JToken prim in (JArray)_j["meshes"][(int)node["mesh"]]["primitives"])
            {
                JToken attr = prim["attributes"];
                var p = Floats((int)attr["POSITION"], out _);
                var n = Floats((int)attr["NORMAL"], out _);
                var uv = attr["TEXCOORD_0"] != null ? Floats((int)attr["TEXCOORD_0"], out _) : null;
                int count = p.Length / 3;
                var v = new Vector3[count]; var nrm = new Vector3[count]; var st = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    v[i] = new Vector3(-p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                    nrm[i] = new Vector3(-n[i * 3], n[i * 3 + 1], n[i * 3 + 2]);
                    st[i] = uv != null ? new Vector2(uv[i * 2], 1 - uv[i * 2 + 1]) : Vector2.zero;
                }
                var tri = Floats((int)prim["indices"], out _);
                var t = new int[tri.Length];
                // Mirroring X reverses triangle facing, so the second and third indices are
                // swapped. For example, indices (0,1,2) become (0,2,1).
                for (int i = 0; i < tri.Length; i += 3) { t[i] = (int)tri[i]; t[i + 1] = (int)tri[i + 2]; t[i + 2] = (int)tri[i + 1]; }
                // The UInt32 index format lets a primitive exceed 65535 vertices.
                var mesh = new Mesh { name = "CrucifixMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                    vertices = v, normals = nrm, uv = st, triangles = t };
                mesh.RecalculateBounds();
                var holder = new GameObject("Mesh");
                holder.transform.SetParent(root.transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mat = new Material(FindShader()) { name = "CrucifixMat" };
                var pbr = prim["material"] != null ? _j["materials"][(int)prim["material"]]["pbrMetallicRoughness"] : null;
                if (pbr?["baseColorTexture"] != null)
                    mat.mainTexture = LoadTexture((int)pbr["baseColorTexture"]["index"]);
                // These metallic and glossiness values are fixed and ignore the file's own
                // roughness data. Only the base color texture is taken from the material.
                mat.SetFloat("_Metallic", 0.3f);
                mat.SetFloat("_Glossiness", 0.5f);
                holder.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }
        // Releases the parsed JSON and binary data. Any later Floats or LoadTexture call needs a
        // fresh Parse first.
        _j = null; _bin = null;
    }

    /// <summary>
    /// Builds a cross from three cubes: a 0.45-tall upright, a 0.27-wide crossbar at y 0.08, and a
    /// thin gold plate at z -0.022 that sits mostly in front of the crossing. DestroyImmediate
    /// removes each collider at once rather than at the end of the frame.
    /// </summary>
    private static void FallbackCross(GameObject root)
    {
        void Bar(Vector3 pos, Vector3 size, Material m)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(root.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = m;
        }
        Material wood = new Material(FindShader()) { color = new Color(0.16f, 0.08f, 0.04f) };
        Material gold = new Material(FindShader()) { color = new Color(1f, 0.75f, 0.25f) };
        gold.SetFloat("_Metallic", 0.9f);
        Bar(Vector3.zero, new Vector3(0.05f, 0.45f, 0.04f), wood);
        Bar(new Vector3(0, 0.08f, 0), new Vector3(0.27f, 0.05f, 0.04f), wood);
        Bar(new Vector3(0, 0.08f, -0.022f), new Vector3(0.06f, 0.06f, 0.01f), gold);
    }

    /// <summary>
    /// The JSON chunk and the BIN chunk of the GLB most recently given to Parse. They are shared by
    /// every accessor, texture and material reader below.
    /// </summary>
    private static JObject _j; private static byte[] _bin;
    /// <summary>
    /// Reads the GLB layout: a 12-byte header, then the JSON chunk's length at byte 12 and its data
    /// at byte 20. The BIN chunk is expected straight after it, with its length at 20 + jsonLen and
    /// its data 8 bytes later. For example, jsonLen 1000 puts the BIN length at byte 1020 and its
    /// data at 1028. Chunk type fields are not checked.
    /// </summary>
    private static void Parse(string path)
    {
        var raw = File.ReadAllBytes(path);
        // Only the four-byte magic at offset 0 is checked before the rest of the file is trusted
        // to follow the layout.
        if (System.BitConverter.ToUInt32(raw, 0) != 0x46546C67) throw new System.Exception("not a GLB");
        int jsonLen = System.BitConverter.ToInt32(raw, 12);
        _j = JObject.Parse(System.Text.Encoding.UTF8.GetString(raw, 20, jsonLen));
        int binAt = 20 + jsonLen;
        _bin = new byte[System.BitConverter.ToInt32(raw, binAt)];
        System.Buffer.BlockCopy(raw, binAt + 8, _bin, 0, _bin.Length);
    }

    /// <summary>
    /// Works in two passes over the nodes. The first creates every transform under the root, so
    /// child indices can be resolved in any order. The second reparents children and applies the
    /// local translation, rotation and scale. Skinned meshes and animation clips come after the
    /// hierarchy exists, and Template is assigned only once all of it has succeeded.
    /// </summary>
    private static void LoadModel(string path)
    {
        Parse(path);
        var nodes = (JArray)_j["nodes"];

        var root = new GameObject("TheLocust");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var t = new Transform[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            // ReadClip uses the same "node" + index rule for unnamed nodes, so track bone names
            // always match these transform names.
            t[i] = new GameObject((string)nodes[i]["name"] ?? "node" + i).transform;
            t[i].SetParent(root.transform, false);
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            JToken node = nodes[i];
            if (node["children"] != null)
                foreach (JToken c in node["children"]) t[(int)c].SetParent(t[i], false);
            if (node["translation"] is JArray tr) t[i].localPosition = new Vector3(-(float)tr[0], (float)tr[1], (float)tr[2]);
            if (node["rotation"] is JArray r) t[i].localRotation = new Quaternion((float)r[0], -(float)r[1], -(float)r[2], (float)r[3]);
            if (node["scale"] is JArray s) t[i].localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
        }

        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i]["mesh"] != null) BuildSkinnedMesh(nodes[i], t);

        // Casting a missing "animations" token to JArray gives null, so a file without animations
        // yields no clips instead of failing.
        foreach (JToken anim in (JArray)_j["animations"] ?? new JArray())
        {
            LocustClip c = ReadClip(anim, nodes);
            Clips[c.Name] = c;
        }
        Template = root;
        _j = null; _bin = null;
        Plugin.Log.LogInfo($"Model loaded: {Clips.Count} animation clips");
    }

    /// <summary>
    /// Merges all primitives of one mesh into a single vertex list, with one submesh and material
    /// per primitive. Each primitive is stored twice: a front copy with swapped winding and a back
    /// copy with negated normals and the file's original winding, so faces render from both sides.
    /// For example, a 100-vertex primitive at first 0 uses 0–99 and 100–199, and triangle (0,1,2)
    /// becomes (0,2,1) and (100,101,102).
    /// </summary>
    private static void BuildSkinnedMesh(JToken node, Transform[] t)
    {
        JArray prims = (JArray)_j["meshes"][(int)node["mesh"]]["primitives"];
        var verts = new List<Vector3>(); var normals = new List<Vector3>();
        var uvs = new List<Vector2>(); var skin = new List<BoneWeight>();
        var tris = new List<int[]>(); var mats = new List<Material>();
        foreach (JToken prim in prims)
        {
            JToken a = prim["attributes"];
            // first is where this primitive's vertices begin in the merged list. It offsets the
            // primitive's local indices.
            int first = verts.Count;
            float[] p = Floats((int)a["POSITION"], out _), n = Floats((int)a["NORMAL"], out _);
            float[] uv = a["TEXCOORD_0"] != null ? Floats((int)a["TEXCOORD_0"], out _) : null;
            float[] j = a["JOINTS_0"] != null ? Floats((int)a["JOINTS_0"], out _) : null;
            float[] w = a["WEIGHTS_0"] != null ? Floats((int)a["WEIGHTS_0"], out _) : null;
            int count = p.Length / 3;
            // A second copy with flipped normals, so the model stays solid whichever
            // way a face's Unity-side winding turns out to be.
            for (int i = 0; i < count; i++)
            {
                verts.Add(new Vector3(-p[i * 3], p[i * 3 + 1], p[i * 3 + 2]));
                normals.Add(new Vector3(-n[i * 3], n[i * 3 + 1], n[i * 3 + 2]));
                uvs.Add(uv != null ? new Vector2(uv[i * 2], 1 - uv[i * 2 + 1]) : Vector2.zero);
                // Without JOINTS_0 every vertex is bound fully to bone 0. Joint numbers index the
                // skin's joints array, which is the same order as bones below.
                skin.Add(j == null ? new BoneWeight { weight0 = 1 } : new BoneWeight {
                    boneIndex0 = (int)j[i * 4], weight0 = w[i * 4],
                    boneIndex1 = (int)j[i * 4 + 1], weight1 = w[i * 4 + 1],
                    boneIndex2 = (int)j[i * 4 + 2], weight2 = w[i * 4 + 2],
                    boneIndex3 = (int)j[i * 4 + 3], weight3 = w[i * 4 + 3] });
            }
            int back = verts.Count;
            for (int i = 0; i < count; i++)
            { verts.Add(verts[first + i]); normals.Add(-normals[first + i]); uvs.Add(uvs[first + i]); skin.Add(skin[first + i]); }
            var idx = Floats((int)prim["indices"], out _);
            // The first half holds front-facing triangles and the second half holds the back copy,
            // so the array is twice the index count.
            var tr = new int[idx.Length * 2];
            for (int i = 0; i < idx.Length; i += 3)
            {
                tr[i] = first + (int)idx[i]; tr[i + 1] = first + (int)idx[i + 2]; tr[i + 2] = first + (int)idx[i + 1];
                tr[idx.Length + i] = back + (int)idx[i]; tr[idx.Length + i + 1] = back + (int)idx[i + 1]; tr[idx.Length + i + 2] = back + (int)idx[i + 2];
            }
            tris.Add(tr);
            mats.Add(MakeMaterial(prim["material"] != null ? (int)prim["material"] : -1));
        }
        // The UInt32 index format is needed because duplicating the vertices can easily pass
        // 65535.
        var mesh = new Mesh { name = "TheLocustMesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
        mesh.subMeshCount = tris.Count;
        for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s);
        mesh.boneWeights = skin.ToArray();

        var body = new GameObject("Body");
        // Every node was parented under the TheLocust root, so t[0].root is that root. The body
        // hangs there, not under its mesh node.
        body.transform.SetParent(t[0].root, false);
        var smr = body.AddComponent<SkinnedMeshRenderer>();
        JToken skinData = _j["skins"][(int)node["skin"]];
        JArray joints = (JArray)skinData["joints"];
        // The inverse bind matrices hold 16 floats per joint, in the same order as the joints
        // array.
        float[] ibm = Floats((int)skinData["inverseBindMatrices"], out _);
        var bones = new Transform[joints.Count]; var bind = new Matrix4x4[joints.Count];
        for (int b = 0; b < joints.Count; b++)
        {
            bones[b] = t[(int)joints[b]];
            // glTF matrices are column-major: flip every element that reads across
            // the handedness flip.
            var m = new Matrix4x4();
            // Element (r, c) is read from column-major index c*4+r. Its sign is flipped when
            // exactly one of r and c is 0, which mirrors the matrix across X. For example, the X
            // translation at (0,3) is negated, while (0,0) and (1,1) are kept.
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++)
                m[r, c] = ibm[b * 16 + c * 4 + r] * ((c == 0) != (r == 0) ? -1 : 1);
            bind[b] = m;
        }
        mesh.bindposes = bind;
        mesh.RecalculateBounds();
        smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
        smr.sharedMaterials = mats.ToArray();
        // Bounds are recalculated every frame as the bones animate, so posed limbs outside the
        // bind-pose bounds are not culled.
        smr.updateWhenOffscreen = true;
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    }

    /// <summary>
    /// Index -1 means the primitive has no material and gets the near-black untextured look. When
    /// there is a texture, it is also used as a dim grey emission map so it shows in dark scenes.
    /// These property names come from the Standard shader and have no effect on shaders that lack
    /// them.
    /// </summary>
    private static Material MakeMaterial(int index)
    {
        var m = new Material(FindShader()) { name = "LocustSkin" };
        var pbr = index >= 0 ? _j["materials"][index]["pbrMetallicRoughness"] : null;
        Texture2D tex = pbr?["baseColorTexture"] != null ? LoadTexture((int)pbr["baseColorTexture"]["index"]) : null;
        if (tex != null)
        {
            m.mainTexture = tex;
            m.color = Color.white;
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            m.SetColor("_EmissionColor", new Color(0.16f, 0.15f, 0.15f));
            m.SetFloat("_Glossiness", 0.15f);
        }
        else
        {
            m.color = new Color(0.012f, 0.012f, 0.014f);
            m.SetFloat("_Glossiness", 0.42f); m.SetFloat("_Metallic", 0.0f);
        }
        return m;
    }

    /// <summary>
    /// This runs for every material created. When Standard is missing, the result depends on
    /// whatever renderers are loaded at that moment.
    /// </summary>
    private static Shader FindShader()
    {
        // Without Standard, borrow whatever the game's own props already use.
        var gameShader = Shader.Find("Standard");
        if (gameShader != null) return gameShader;
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            if (r.sharedMaterial != null && r.sharedMaterial.shader != null)
                return r.sharedMaterial.shader;
        return Shader.Find("Sprites/Default");
    }

    /// <summary>
    /// Reads only images stored in a bufferView of the BIN chunk. Each call decodes a new
    /// Texture2D, even for a texture index already loaded.
    /// </summary>
    private static Texture2D LoadTexture(int texIndex)
    {
        int imgIndex = (int)_j["textures"][texIndex]["source"];
        var bv = _j["bufferViews"][(int)_j["images"][imgIndex]["bufferView"]];
        int o = (int?)bv["byteOffset"] ?? 0, l = (int)bv["byteLength"];
        var bytes = new byte[l];
        System.Buffer.BlockCopy(_bin, o, bytes, 0, l);
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        tex.LoadImage(bytes);
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }

    // ---- GLB (JSON + BIN) binary reading ---------------------------------
    private static float[] Floats(int accessor, out int comps)
    {
        // Decodes an accessor into a flat array of count × comps floats. Integer data such as
        // joints and triangle indices is converted to float as it stands, unless the accessor is
        // marked normalized. The start is the bufferView offset plus the accessor offset, and with
        // no byteStride the elements are tightly packed. For example, a float VEC3 accessor has a
        // stride of 12, so element 1, component 2 starts at offset + 20.
        JToken acc = _j["accessors"][accessor];
        int count = (int)acc["count"];
        comps = TypeSize((string)acc["type"]);
        int comp = (int)acc["componentType"];
        // Element size comes from the component type: 4 bytes for the float and uint32 codes, 2
        // for the two 16-bit codes, and 1 for anything else.
        int csize = comp == 5126 || comp == 5125 ? 4 : comp == 5123 || comp == 5122 ? 2 : 1;
        JToken bv = _j["bufferViews"][(int)acc["bufferView"]];
        int at = (int?)bv["byteOffset"] ?? 0, offset = at + ((int?)acc["byteOffset"] ?? 0);
        int stride = (int?)bv["byteStride"] ?? comps * csize;
        bool norm = (bool?)acc["normalized"] == true;
        var result = new float[count * comps];
        for (int i = 0; i < count; i++)
            for (int c = 0; c < comps; c++)
            {
                int b = offset + i * stride + c * csize;
                float v = comp switch
                {
                    5126 => System.BitConverter.ToSingle(_bin, b),
                    5125 => System.BitConverter.ToUInt32(_bin, b),
                    5123 => norm ? System.BitConverter.ToUInt16(_bin, b) / 65535f : System.BitConverter.ToUInt16(_bin, b),
                    5122 => norm ? Mathf.Max(System.BitConverter.ToInt16(_bin, b) / 32767f, -1) : System.BitConverter.ToInt16(_bin, b),
                    5121 => norm ? _bin[b] / 255f : _bin[b],
                    _ => norm ? Mathf.Max((sbyte)_bin[b] / 127f, -1) : (sbyte)_bin[b]
                };
                result[i * comps + c] = v;
            }
        return result;
    }

    /// <summary>
    /// Any type other than SCALAR or VEC2–VEC4 counts as 16 components, the size of a 4x4 matrix
    /// such as the inverse bind matrices.
    /// </summary>
    private static int TypeSize(string t) => t switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 16 };

    /// <summary>
    /// Builds one track per rotation or translation channel. Scale and other channels are skipped.
    /// Bone names follow the same rule LoadModel uses for transform names, and values are mirrored
    /// the same way as node transforms.
    /// </summary>
    private static LocustClip ReadClip(JToken a, JArray nodes)
    {
        var clip = new LocustClip { Name = (string)a["name"] };
        // Only Jumpscare is a one-shot; every other clip loops.
        clip.Loop = !clip.Name.Contains("Jumpscare");
        JArray samplers = (JArray)a["samplers"];
        foreach (JToken ch in (JArray)a["channels"])
        {
            string path = (string)ch["target"]["path"];
            if (path != "rotation" && path != "translation") continue;
            JToken samp = samplers[(int)ch["sampler"]];
            float[] times = Floats((int)samp["input"], out _), output = Floats((int)samp["output"], out _);
            string bone = (string)nodes[(int)ch["target"]["node"]]["name"] ?? "node" + (int)ch["target"]["node"];
            var track = new LocustClip.Track { Bone = bone, Rotation = path == "rotation", Times = times };
            int n = times.Length;
            if (track.Rotation)
            {
                track.Rot = new Quaternion[n];
                for (int i = 0; i < n; i++)
                    track.Rot[i] = new Quaternion(output[i * 4], -output[i * 4 + 1], -output[i * 4 + 2], output[i * 4 + 3]);
            }
            else
            {
                bool still = true;
                track.Pos = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    track.Pos[i] = new Vector3(-output[i * 3], output[i * 3 + 1], output[i * 3 + 2]);
                    // A key counts as moving once it lies more than 1 mm from the first key, since
                    // 1e-6 is the square of 0.001.
                    if (i > 0 && (track.Pos[i] - track.Pos[0]).sqrMagnitude > 1e-6f) still = false;
                }
                // A translation track that never moves is left out.
                if (still) continue;
            }
            clip.Tracks.Add(track);
            // Length is the latest final key time among the kept tracks. It stays 0 if none are
            // kept, and skipped tracks never extend it.
            clip.Length = Mathf.Max(clip.Length, times[n - 1]);
        }
        return clip;
    }

    // ---- procedural fallback: same bone names, so the animation code is shared
    private static GameObject FallbackModel()
    {
        // Every shape shares one near-black material. The bones are placed relative to their
        // parents, so the head ends at 1.68 + 0.23 + 0.29 + 0.17 + 0.19 = 2.56 above the root.
        var root = new GameObject("TheLocust");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var mat = new Material(FindShader()) { color = new Color(0.01f, 0.01f, 0.01f) };

        Transform Bone(string name, Transform parent, Vector3 local, Vector3 scale, PrimitiveType? shape)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = local;
            if (shape.HasValue)
            {
                var part = GameObject.CreatePrimitive(shape.Value);
                // Destroy is deferred, so the collider still exists until the end of the frame.
                Object.Destroy(part.GetComponent<Collider>());
                part.GetComponent<Renderer>().sharedMaterial = mat;
                part.transform.SetParent(bone, false);
                part.transform.localScale = scale;
                // The part hangs below bones placed level with or downward from their parent and
                // stands above the others. For example, an arm part with scale.y 0.36 sits at -0.36.
                part.transform.localPosition = new Vector3(0, -scale.y, 0) * (local.y <= 0 ? 1 : -1);
            }
            return bone;
        }

        var legs = Bone("Root", root.transform, new Vector3(0, 1.68f, 0), new Vector3(0.22f, 0.12f, 0.12f), PrimitiveType.Cube);
        var torso = Bone("Spine", legs, new Vector3(0, 0.23f, 0), new Vector3(0.08f, 0.15f, 0.08f), PrimitiveType.Capsule);
        var chest = Bone("Chest", torso, new Vector3(0, 0.29f, 0), new Vector3(0.30f, 0.10f, 0.15f), PrimitiveType.Cube);
        var neck = Bone("Neck", chest, new Vector3(0, 0.17f, 0), new Vector3(0.06f, 0.10f, 0.06f), PrimitiveType.Capsule);
        var head = Bone("Head", neck, new Vector3(0, 0.19f, 0), new Vector3(0.26f, 0.30f, 0.24f), PrimitiveType.Sphere);
        // Jaw, Tendrils and the feet have no shape. They exist only so tracks that target those
        // bone names find a transform.
        Bone("Jaw", head, new Vector3(0, 0.09f, 0.03f), Vector3.zero, null);
        Bone("Tendrils", head, new Vector3(0, 0.04f, -0.05f), Vector3.zero, null);
        // Side 1 builds the Left limbs at +X and side -1 builds the Right limbs at -X. For
        // example, each foot ends 1.68 − 0.81 − 0.75 = 0.12 above the root's origin.
        foreach (float side in new[] { 1f, -1f })
        {
            string s = side > 0 ? "Left" : "Right";
            var arm = Bone(s + "Arm", chest, new Vector3(0.15f * side, -0.03f, 0), new Vector3(0.05f, 0.36f, 0.05f), PrimitiveType.Capsule);
            var fore = Bone(s + "ForeArm", arm, new Vector3(0.04f * side, -0.72f, 0), new Vector3(0.045f, 0.36f, 0.045f), PrimitiveType.Capsule);
            Bone(s + "Hand", fore, new Vector3(0.03f * side, -0.72f, 0), new Vector3(0.08f, 0.13f, 0.03f), PrimitiveType.Cube);
            var leg = Bone(s + "Leg", legs, new Vector3(0.07f * side, 0, 0), new Vector3(0.06f, 0.40f, 0.06f), PrimitiveType.Capsule);
            var shin = Bone(s + "Shin", leg, new Vector3(0, -0.81f, 0), new Vector3(0.05f, 0.38f, 0.05f), PrimitiveType.Capsule);
            Bone(s + "Foot", shin, new Vector3(0, -0.75f, 0), Vector3.zero, null);
        }
        return root;
    }

    // ---- sound pools -----------------------------------------------------
    public static readonly Dictionary<string, List<AudioClip>> Sounds = new();
    /// <summary>
    /// This array sets both the load order and the order of the summary log.
    /// </summary>
    public static readonly string[] SoundKeys = { "lurk", "tilt", "creak", "lure", "jumpscare", "banish", "holy" };

    /// <summary>
    /// For each key, finds key_*.wav and then key_*.ogg anywhere under the plugin folder. It loads
    /// them one request at a time, yielding on each, and logs and skips any failure. Assigning a
    /// new list resets the pool, and an empty pool gets one synthesized clip, so every key ends
    /// with at least one clip.
    /// </summary>
    private static IEnumerator LoadSounds()
    {
        foreach (string key in SoundKeys)
        {
            var list = Sounds[key] = new List<AudioClip>();
            foreach (string ext in new[] { "*.wav", "*.ogg" })
                foreach (string f in Find(key + "_" + ext))
                    using (var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + f.Replace('\\', '/'),
                        ext == "*.wav" ? AudioType.WAV : AudioType.OGGVORBIS))
                    {
                        yield return req.SendWebRequest();
                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            var clip = DownloadHandlerAudioClip.GetContent(req);
                            clip.name = Path.GetFileNameWithoutExtension(f);
                            list.Add(clip);
                        }
                        else Plugin.Log.LogWarning($"Sound {f}: {req.error}");
                    }
            if (list.Count == 0) list.Add(Synth(key));
        }
        Plugin.Log.LogInfo("Sounds: " + string.Join(", ", SoundKeys.Select(k => k + "=" + Sounds[k].Count)));
    }

    /// <summary>
    /// Searches all subdirectories of Plugin.Dir, and the pattern may use wildcards.
    /// Directory.GetFiles throws if the folder does not exist.
    /// </summary>
    private static string[] Find(string pattern) =>
        Directory.GetFiles(Plugin.Dir, pattern, SearchOption.AllDirectories);

    /// <summary>Synthesized stand-in for a channel with no file: the wing flutter
    /// for lurk and banish, a snap for tilt, and a short cue for each of the rest.</summary>
    public static AudioClip Synth(string key)
    {
        // Durations in seconds: banish and holy 3, jumpscare 1.8, tilt 0.4, lure 0.25, creak 1.6,
        // and 6 for any other key.
        float dur = key == "banish" ? 3f : key == "holy" ? 3f : key == "jumpscare" ? 1.8f : key == "tilt" ? 0.4f : key == "lure" ? 0.25f : key == "creak" ? 1.6f : 6f;
        // The clip is mono at 44100 Hz, so for example tilt has 0.4 × 44100 = 17640 samples.
        int n = (int)(44100 * dur);
        var data = new float[n];
        // The generator is seeded from the key's hash, so each key gets its own noise pattern.
        var rng = new System.Random(key.GetHashCode());
        float smooth = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / 44100f;
            float noise = (float)(rng.NextDouble() * 2 - 1);
            // smooth is a one-pole low-pass of the noise. Each sample moves it 8% of the way
            // toward the newest noise value.
            smooth += (noise - smooth) * 0.08f;
            // Creak and holy use Sin(PI*t/dur) as their envelope, which rises from 0 to its peak
            // at mid-clip and falls back to 0 at the end. Any key not listed, including lurk and
            // banish, takes the last branch.
            float v = key switch
            {
                // a tiny ripple
                "lure" => Mathf.Sin(6.2831855f * 2900 * t) * Mathf.Exp(-t * 45) * 0.6f + noise * Mathf.Exp(-t * 300) * 0.4f,
                // a faint board creak: slow chirped swell
                "creak" => Mathf.Sign(Mathf.Sin(6.2831855f * (60 + 35 * Mathf.Sin(t * 2.3f)) * t)) * smooth * 2 * Mathf.Sin(Mathf.PI * t / dur),
                // a golden wash: three high tones swelling and fading
                "holy" => (Mathf.Sin(6.2831855f * 523 * t) + Mathf.Sin(6.2831855f * 659 * t) + Mathf.Sin(6.2831855f * 784 * t)) * 0.15f * Mathf.Sin(Mathf.PI * t / dur),
                // a single snap with a second click
                "tilt" => (t < 0.01f ? noise : 0) + Mathf.Exp(-t * 60) * smooth * 3 + (t > 0.12f && t < 0.13f ? noise * 0.8f : 0),
                // raw warbling screech, fading out over its last quarter second
                "jumpscare" => Mathf.Clamp((Mathf.Sin(6.2831855f * 1180 * t + Mathf.Sin(t * 230) * 6) + noise) * 2.5f, -1, 1) * Mathf.Min(1, (dur - t) * 4),
                // wing flutter
                _ => Mathf.Sin(6.2831855f * 41 * t) * 0.3f + smooth * 0.5f * (0.5f + 0.5f * Mathf.Sin(t * 1.3f))
            };
            // Clamping keeps samples in [-1, 1]. The holy tones peak at 3 × 0.15 = 0.45, but the
            // creak and tilt noise terms can exceed that range.
            data[i] = Mathf.Clamp(v, -1, 1);
        }
        // The clip has one channel and is not streamed, so all samples are set at once.
        var clip = AudioClip.Create("locust_" + key, n, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Picks one clip from the pool at random, since Range with int arguments excludes the upper
    /// bound. Returns null for an unknown key or an empty pool, which includes any key whose pool
    /// has not been loaded yet.
    /// </summary>
    public static AudioClip Random(string key)
    {
        return Sounds.TryGetValue(key, out var list) && list.Count > 0
            ? list[UnityEngine.Random.Range(0, list.Count)]
            : null;
    }
}
