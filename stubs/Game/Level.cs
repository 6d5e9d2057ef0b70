// Stand-in for the host game's level: SemiFunc queries, level points, doors, enemies, valuables,
// and LevelGenerator, which builds a playable level from a text map.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public static class SemiFunc
{
    static LevelGenerator Level => LevelGenerator.Instance;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() =>
        Level != null ? Level.Players.FindAll(p => p != null) : new List<PlayerAvatar>();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().Find(p => p.isLocal);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList().Find(p => p.photonView != null && p.photonView.ViewID == id);

    public static Camera MainCamera() => Camera.main;

    // Negative margins shrink the accepted part of the screen.
    public static bool OnScreen(Vector3 pos, float marginX, float marginY)
    {
        var cam = Camera.main;
        if (cam == null) return false;
        var v = cam.WorldToViewportPoint(pos);
        return v.z > 0f && v.x > -marginX && v.x < 1f + marginX && v.y > -marginY && v.y < 1f + marginY;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject");

    public static List<LevelPoint> LevelPointsGetAll() =>
        Level != null ? Level.Points.FindAll(p => p != null) : new List<LevelPoint>();

    public static bool RunIsLevel() => Level != null;
    public static bool LevelGenDone() => Level != null && Level.Generated;
    public static bool RunIsShop() => false;
    public static bool RunIsArena() => false;
    public static bool RunIsTutorial() => false;
    public static bool RunIsLobby() => false;
    public static bool RunIsLobbyMenu() => false;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    private bool inStartRoom;

    internal void Init(bool truck, bool startRoom) { Truck = truck; inStartRoom = startRoom; }
}

// A hinged door; the joint is found on the same object when it wakes.
public class PhysGrabHinge : MonoBehaviour
{
    private HingeJoint joint;
    private bool broken;

    void Awake() => joint = GetComponent<HingeJoint>();
}

public enum EnemyState { Spawn, Idle, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, Stunned, Despawn }

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public PlayerAvatar TargetPlayerAvatar;
}

public class ValuableObject : MonoBehaviour { }

public class Trap : MonoBehaviour { }

// A set of clips one object can play.
public class Sound
{
    public AudioClip[] Sounds;
}

// Map legend, one character per 2 m cell (text row 0 is the far +z edge, column 0 is x = 0):
//   '#' wall 4 m high   '.' floor   ' ' outside   'T' table (top at 0.78 m, walkable under)
//   'D' hinged door in a 1-cell gap between walls   'L' ceiling light   'p' level point
//   't' truck level point   's' start-room level point   '1'..'9' player starts (face +z)
// Every cell but '#' and ' ' is walkable; one floor slab (top y = 0) and one ceiling slab (bottom y = 4) cover the map.
public class LevelGenerator : MonoBehaviour
{
    const float Cell = 2f, Height = 4f;

    public static LevelGenerator Instance;
    public bool Generated;
    public readonly List<PlayerAvatar> Players = new();
    public readonly List<LevelPoint> Points = new();
    public readonly List<PhysGrabHinge> Doors = new();
    public readonly List<Light> Lights = new();

    static int Layer(string name) => LayerMask.NameToLayer(name);

    // What each simple cell character adds at the cell's floor centre.
    static readonly Dictionary<char, Action<LevelGenerator, Vector3>> Cells = new()
    {
        ['T'] = (lg, p) => lg.Box("Table", p + Vector3.up * 0.74f, new Vector3(2.4f, 0.08f, 1.6f)),
        ['L'] = (lg, p) => lg.Lights.Add(MakeLight("Ceiling Light", lg.transform, p + Vector3.up * 3.6f, LightType.Point, 9f, 1.2f)),
        ['p'] = (lg, p) => lg.Point(p, false, false),
        ['t'] = (lg, p) => lg.Point(p, true, false),
        ['s'] = (lg, p) => lg.Point(p, false, true),
    };

    public static LevelGenerator Build(string map, int localPlayer = 0)
    {
        if (Instance != null) Leave();
        NavMesh.Reset();
        var rows = new List<string>(map.Replace("\r", "").Split('\n'));
        while (rows.Count > 0 && rows[rows.Count - 1].Trim().Length == 0) rows.RemoveAt(rows.Count - 1);
        var width = 0;
        foreach (var r in rows) width = Math.Max(width, r.Length);

        var lg = new GameObject("Level").AddComponent<LevelGenerator>();
        Instance = lg;
        char At(int r, int c) => r >= 0 && r < rows.Count && c >= 0 && c < rows[r].Length ? rows[r][c] : ' ';
        Vector3 Centre(int r, int c) => new((c + 0.5f) * Cell, 0f, (rows.Count - r - 0.5f) * Cell);

        var w = width * Cell;
        var d = rows.Count * Cell;
        lg.Box("Floor", new Vector3(w / 2, -0.05f, d / 2), new Vector3(w, 0.1f, d));
        lg.Box("Ceiling", new Vector3(w / 2, Height + 0.05f, d / 2), new Vector3(w, 0.1f, d));

        var starts = new SortedDictionary<char, Vector3>();
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < width; c++)
            {
                var ch = At(r, c);
                var p = Centre(r, c);
                if (ch == '#')
                {
                    // One box per run of wall cells along the row.
                    var end = c;
                    while (At(r, end + 1) == '#') end++;
                    lg.Box("Wall", (p + Centre(r, end)) / 2 + Vector3.up * Height / 2, new Vector3((end - c + 1) * Cell, Height, Cell));
                    c = end;
                    continue;
                }
                if (ch == ' ') continue;
                NavMesh.AddArea(p, Cell, Cell);
                if (ch == 'D') lg.Door(p, At(r, c - 1) == '#' && At(r, c + 1) == '#');
                else if (ch >= '1' && ch <= '9') starts[ch] = p;
                else if (Cells.TryGetValue(ch, out var add)) add(lg, p);
            }

        var prefab = TtsPrefab(lg.transform);
        var mixer = new AudioMixerGroup { name = "TTS Sound" };
        foreach (var s in starts)
        {
            var n = s.Key - '0';
            lg.Players.Add(MakePlayer(n, s.Value, n - 1 == localPlayer, prefab, mixer));
        }
        lg.Generated = true;
        return lg;
    }

    // Unloads the level: every root not kept with DontDestroyOnLoad goes, and the navmesh with it.
    public static void Leave()
    {
        Host.LoadScene();
        Instance = null;
        NavMesh.Reset();
    }

    internal static void Reset() => Instance = null;

    GameObject Box(string name, Vector3 centre, Vector3 size, string layer = "Default")
    {
        var go = Child(name, transform, centre);
        go.layer = Layer(layer);
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    void Point(Vector3 p, bool truck, bool startRoom)
    {
        var lp = Child(truck ? "Truck Point" : startRoom ? "Start Point" : "Level Point", transform, p).AddComponent<LevelPoint>();
        lp.Init(truck, startRoom);
        Points.Add(lp);
    }

    // The panel spans x when the walls are left and right of the gap, else z; it turns about its left edge.
    void Door(Vector3 p, bool spansX)
    {
        var go = Child("Door " + (Doors.Count + 1), transform, p);
        go.transform.rotation = Quaternion.Euler(0f, spansX ? 0f : 90f, 0f);
        go.layer = Layer("PhysGrabObject");
        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = false;
        rb.useGravity = false;
        var j = go.AddComponent<HingeJoint>();
        j.axis = Vector3.up;
        j.anchor = new Vector3(-0.95f, 1.22f, 0f);
        j.useLimits = true;
        j.limits = new JointLimits { min = -100f, max = 100f };
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.22f, 0f);
        box.size = new Vector3(1.9f, 2.4f, 0.1f);
        Doors.Add(go.AddComponent<PhysGrabHinge>());
    }

    static Light MakeLight(string name, Transform parent, Vector3 localPos, LightType type, float range, float intensity)
    {
        var l = Child(name, parent, localPos).AddComponent<Light>();
        l.type = type;
        l.range = range;
        l.intensity = intensity;
        return l;
    }

    static GameObject Child(string name, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    // The voice prefab players clone from: inactive, so nothing on it wakes until a clone is switched on.
    static GameObject TtsPrefab(Transform parent)
    {
        var go = Child("TTS Prefab", parent, Vector3.zero);
        go.SetActive(false);
        go.AddComponent<TTSVoice>();
        go.AddComponent<AudioSource>();
        go.AddComponent<PhotonView>();
        return go;
    }

    // "Player n": capsule body, PhotonView n*1000+1, voice chat with its own voice number n,
    // torch at head height (in the camera for the local player), facing +z.
    static PlayerAvatar MakePlayer(int n, Vector3 pos, bool local, GameObject prefab, AudioMixerGroup mixer)
    {
        var go = Child("Player " + n, null, pos);
        go.tag = "Player";
        go.layer = Layer("Player");
        var body = go.AddComponent<CapsuleCollider>();
        body.height = 1.8f;
        body.radius = 0.3f;
        body.center = Vector3.up * 0.9f;
        go.AddComponent<PhotonView>().ViewID = n * 1000 + 1;

        var tts = Child("TTS Voice", go.transform, Vector3.up * 1.5f);
        tts.AddComponent<AudioSource>();
        var voice = tts.AddComponent<TTSVoice>();
        voice.setVoice(n);
        go.AddComponent<PlayerVoiceChat>().Init(prefab, voice, mixer);

        var head = Child(local ? "Camera" : "Head", go.transform, Vector3.up * 1.5f);
        if (local)
        {
            head.tag = "MainCamera";
            head.AddComponent<Camera>();
        }
        var torch = MakeLight("Torch", head.transform, Vector3.zero, LightType.Spot, 14f, 2f);
        torch.spotAngle = 60f;
        torch.enabled = false;
        go.AddComponent<FlashlightController>().spotlight = torch;

        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerName = "Player " + n;
        return avatar;
    }
}
