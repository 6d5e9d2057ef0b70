// Stand-in for the engine's rendering, as data only: meshes, shaders, materials, textures, lights,
// renderers, the camera's projection, the screen and immediate-mode GUI drawing (recorded per frame).
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { ARGB32, RGBA32 }
public enum TextureWrapMode { Repeat, Clamp }
public enum LineTextureMode { Stretch, Tile }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum LightType { Spot, Directional, Point, Area }

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}

public class Mesh : Object
{
    Vector3[] _vertices = [], _normals = [];
    Vector2[] _uv = [];
    List<int[]> _subMeshes = [[]];
    BoneWeight[] _boneWeights = [];
    Matrix4x4[] _bindposes = [];

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public Bounds bounds { get; set; }
    // Like the engine, array properties hand out and take copies.
    public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
    public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
    public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
    public BoneWeight[] boneWeights { get => Copy(_boneWeights); set => _boneWeights = Copy(value); }
    public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }

    public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
    public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
    // Only channel 0 (uv) is kept: no caller uses the others.
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }

    public int subMeshCount
    {
        get => _subMeshes.Count;
        set { while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1); while (_subMeshes.Count < value) _subMeshes.Add([]); }
    }

    // All submeshes joined; setting it makes a single submesh.
    public int[] triangles
    {
        get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
        set => _subMeshes = [Copy(value)];
    }

    public void SetTriangles(int[] tris, int submesh)
    {
        if (submesh < 0 || submesh >= _subMeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh), "Failed setting triangles. Submesh index is out of bounds.");
        _subMeshes[submesh] = Copy(tris);
    }


    public void RecalculateBounds()
    {
        if (_vertices.Length == 0) { bounds = default; return; }
        Vector3 min = _vertices[0], max = _vertices[0];
        foreach (var v in _vertices)
        {
            min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
            max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
        }
        bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // The per-object copy that MeshFilter.mesh hands out.
    internal Mesh Clone()
    {
        var m = new Mesh { name = name + " Instance", indexFormat = indexFormat, bounds = bounds,
            _vertices = _vertices, _normals = _normals, _uv = _uv, _boneWeights = _boneWeights, _bindposes = _bindposes };
        m._subMeshes = _subMeshes.ConvertAll(s => (int[])s.Clone());
        return m; // arrays are never written in place, so sharing them is safe
    }

    static T[] Copy<T>(T[] a) => a == null ? [] : (T[])a.Clone();
}

public class Shader : Object
{
    static readonly string[] BuiltIn = ["Standard", "Sprites/Default", "Legacy Shaders/Particles/Additive"];
    static readonly Dictionary<string, Shader> Found = new();

    Shader(string shaderName) { name = shaderName; }

    // The same object for the same name, like the engine; unknown names give null.
    public static Shader Find(string name)
    {
        if (Array.IndexOf(BuiltIn, name) < 0) return null;
        if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader(name);
        return s;
    }

    internal bool IsAdditive => name == "Legacy Shaders/Particles/Additive";
    internal int Queue => name == "Standard" ? 2000 : 3000; // opaque vs transparent
}

public class Material : Object
{
    readonly Dictionary<string, float> _floats = new();
    readonly Dictionary<string, Color> _colors = new();
    readonly Dictionary<string, Texture> _textures = new();
    readonly HashSet<string> _keywords = new();
    int _queue = -1; // -1: the shader's own queue

    public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }

    public Material(Material source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        shader = source.shader; name = source.name; _queue = source._queue;
        foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
        foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
        _keywords.UnionWith(source._keywords);
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public int renderQueue { get => _queue >= 0 ? _queue : shader.Queue; set => _queue = value; }

    public void SetFloat(string prop, float value) => _floats[prop] = value;
    public void SetColor(string prop, Color value) => _colors[prop] = value;
    public Color GetColor(string prop) =>
        _colors.TryGetValue(prop, out var c) ? c
        : prop == "_Color" ? Color.white
        : prop == "_TintColor" && shader.IsAdditive ? new Color(0.5f, 0.5f, 0.5f, 0.5f)
        : default;
    public void SetTexture(string prop, Texture value) => _textures[prop] = value;
    public Texture GetTexture(string prop) => _textures.TryGetValue(prop, out var t) ? t : null;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);

    public bool HasProperty(string prop) =>
        prop == "_Color" || prop == "_MainTex" || (prop == "_TintColor" && shader.IsAdditive)
        || _floats.ContainsKey(prop) || _colors.ContainsKey(prop) || _textures.ContainsKey(prop);
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    byte[] _px; // RGBA, 4 bytes a pixel, bottom row first like the engine
    static Texture2D _white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Alloc(width, height); }

    public static Texture2D whiteTexture
    {
        get
        {
            if (_white != null) return _white;
            _white = new Texture2D(4, 4) { name = "UnityWhite" };
            for (int i = 0; i < _white._px.Length; i++) _white._px[i] = 255;
            return _white;
        }
    }

    void Alloc(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); _px = new byte[width * height * 4]; }

    // Decodes a PNG or JPG and takes its size; false (texture unchanged) on bad data.
    public bool LoadImage(byte[] data)
    {
        ImageResult img;
        try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
        Alloc(img.Width, img.Height);
        int row = img.Width * 4;
        // The decoder gives the top row first; the engine stores the bottom row first.
        for (int y = 0; y < img.Height; y++) Buffer.BlockCopy(img.Data, (img.Height - 1 - y) * row, _px, y * row, row);
        return true;
    }

    // Out-of-range coordinates repeat or clamp by wrapMode, as in the engine.
    int Index(int x, int y) => (Wrap(y, height) * width + Wrap(x, width)) * 4;
    int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
    static byte B(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

    public void SetPixel(int x, int y, Color c)
    {
        int i = Index(x, y);
        _px[i] = B(c.r); _px[i + 1] = B(c.g); _px[i + 2] = B(c.b); _px[i + 3] = B(c.a);
    }

    public Color GetPixel(int x, int y)
    {
        int i = Index(x, y);
        return new Color(_px[i] / 255f, _px[i + 1] / 255f, _px[i + 2] / 255f, _px[i + 3] / 255f);
    }

    public void Apply() { } // pixels are stored at once; there is no GPU copy to update
}

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public float spotAngle { get; set; } = 30f;
}

public class Renderer : Component
{
    Material[] _shared = [];
    Material[] _own = []; // per slot, the material this renderer made or was given through material(s)

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public Material sharedMaterial
    {
        get => _shared.Length > 0 ? _shared[0] : null;
        set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
    }

    public Material[] sharedMaterials
    {
        get => (Material[])_shared.Clone();
        set => _shared = value == null ? [] : (Material[])value.Clone();
    }

    // Reading material(s) makes and keeps a copy of each shared material, so changing it
    // changes this renderer only; a material assigned here is used as it is.
    public Material material
    {
        get => Own(0);
        set { sharedMaterial = value; Mark(0, value); }
    }

    public Material[] materials
    {
        get { for (int i = 0; i < _shared.Length; i++) Own(i); return sharedMaterials; }
        set { sharedMaterials = value; for (int i = 0; i < _shared.Length; i++) Mark(i, _shared[i]); }
    }

    void Mark(int i, Material m) { if (_own.Length < _shared.Length) Array.Resize(ref _own, _shared.Length); _own[i] = m; }

    Material Own(int i)
    {
        if (i >= _shared.Length || _shared[i] == null) return null;
        if (i >= _own.Length || !ReferenceEquals(_own[i], _shared[i]))
            Mark(i, _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" });
        return _shared[i];
    }

    // A clone shares the original's materials as shared ones and makes its own copies when asked.
    internal override void OnCloned() { base.OnCloned(); _shared = (Material[])_shared.Clone(); _own = []; }
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    Mesh _own;
    public Mesh sharedMesh { get; set; }

    // Like material: the first read makes this filter's own copy of the shared mesh.
    public Mesh mesh
    {
        get { if (sharedMesh != null && !ReferenceEquals(_own, sharedMesh)) _own = sharedMesh = sharedMesh.Clone(); return sharedMesh; }
        set => _own = sharedMesh = value;
    }

    internal override void OnCloned() { base.OnCloned(); _own = null; }
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = [];
    public Transform rootBone { get; set; }
    public bool updateWhenOffscreen { get; set; }
}

public class LineRenderer : Renderer
{
    Vector3[] _positions = [Vector3.zero, new Vector3(0, 0, 1)]; // the engine's default line

    public float widthMultiplier { get; set; } = 1f;
    public LineTextureMode textureMode { get; set; }
    public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => _positions[index] = position;

    internal override void OnCloned() { base.OnCloned(); _positions = (Vector3[])_positions.Clone(); }
}

public class Canvas : Behaviour { }

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public class Camera : Behaviour
{
    float? _aspect;

    public float fieldOfView { get; set; } = 60f; // vertical, degrees
    public float aspect { get => _aspect ?? (float)Screen.width / Screen.height; set => _aspect = value; }

    public static Camera main
    {
        get
        {
            foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
            return null;
        }
    }

    // x, y: 0..1 across the view (0.5 at the centre), z: depth along the camera's forward in metres.
    // Points behind the camera come out mirrored, as with the engine's perspective divide.
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float half = (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0) * l.z; // half the view height at that depth
        if (Math.Abs(half) < 1e-7f) half = half < 0 ? -1e-7f : 1e-7f;
        return new Vector3(0.5f + l.x / (2f * half * aspect), 0.5f + l.y / (2f * half), l.z);
    }

}

public record struct GUIDraw(Rect Rect, Texture Texture, Color Color);

public static class GUI
{
    // What OnGUI drew this frame, in order; the frame loop clears it before OnGUI.
    public static readonly List<GUIDraw> Draws = [];
    public static Color color { get; set; } = Color.white;

    public static void DrawTexture(Rect position, Texture image)
    {
        if (image != null) Draws.Add(new GUIDraw(position, image, color));
    }

    internal static void BeginFrame() { Draws.Clear(); color = Color.white; }
}
