using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace TheLocust;

/// <summary>
/// Scans the level once and classifies every reachable navmesh point into lurk nodes.
/// The level is finite and known, so we know exactly where the Locust *could* stand and
/// can later mask that down to where lurking is true: dark, unoccupied, not in line of sight.
/// </summary>
internal static class LocustMapAnalyzer
{
    /// <summary>
    /// Nodes is cleared and refilled by Scan; Ready stays false from the start of a scan until
    /// Harvest has run, so readers should check Ready before using Nodes or MimicPool.
    /// </summary>
    public static readonly List<LurkNode> Nodes = [];
    public static bool Ready;

    /// <summary>
    /// Grid spacing of the scan, also the voxel size for de-duplication and the base of the navmesh
    /// snap radius (0.6 × 1.5 = 0.9).
    /// </summary>
    private const float Step = 1.5f;
    private static readonly Vector3[] Dirs = new Vector3[8];
    /// <summary>
    /// Eight horizontal unit vectors 45° apart, starting at forward; even indices are the four
    /// cardinal directions the pit-wall check walks.
    /// </summary>
    static LocustMapAnalyzer()
    {
        for (var i = 0; i < 8; i++)
            Dirs[i] = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
    }

    public static IEnumerator Scan(List<Vector3> levelPoints)
    {
        Nodes.Clear();
        Ready = false;
        // With no level points, Ready stays false and Harvest never runs, so MimicPool keeps
        // whatever the previous scan left.
        if (levelPoints.Count == 0) yield break;

        var t0 = Time.realtimeSinceStartup;

        // Precompute lights once — the per-node probe is the expensive part.
        var lights = Lights();

        var bounds = new Bounds(levelPoints[0], Vector3.zero);
        var floors = new List<float>();
        foreach (var p in levelPoints)
        {
            bounds.Encapsulate(p);
            // A height opens a new floor only if no earlier floor lies within 2 units, so the
            // first-seen height wins: points at 0, 1.5 and 3 give floors 0 and 3.
            if (!floors.Exists(y => Mathf.Abs(y - p.y) < 2f)) floors.Add(p.y);
        }
        // Widens x and z only; probes sit at the floor heights, so y needs no margin.
        bounds.Expand(new Vector3(16, 0, 16));

        var mask = SemiFunc.LayerMaskGetVisionObstruct();
        var seen = new HashSet<Vector3Int>(); // voxel-dedupe
        var budget = 0;
        var doors = new List<Vector3>();
        foreach (var h in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            if (h != null) doors.Add(h.transform.position);

        foreach (var fy in floors)
            for (var x = bounds.min.x; x <= bounds.max.x; x += Step)
                for (var z = bounds.min.z; z <= bounds.max.z; z += Step)
                {
                    // Yields a frame every 120 grid probes, misses included, so a large level is
                    // scanned over many frames.
                    if (++budget % 120 == 0) yield return null;
                    var probe = new Vector3(x, fy, z);
                    if (!NavMesh.SamplePosition(probe, out var hit, Step * 0.6f, NavMesh.AllAreas)) continue;

                    var p = hit.position;
                    // Rounding p / Step to a voxel means two probes that snap to the same navmesh
                    // spot are classified once, even if they came from different floors.
                    var key = Vector3Int.RoundToInt(p / Step);
                    if (!seen.Add(key)) continue;

                    Classify(p, mask, lights, doors);
                }

        // Harvest runs before Ready is set, so MimicPool is already filled when Ready turns true.
        Harvest();
        Ready = true;
        Plugin.Log.LogInfo($"Map scan: {Nodes.Count} lurk nodes "
                           + $"({Count(LurkNodeType.DeepCover)} cover, {Count(LurkNodeType.DoorframePeek)} door, "
                           + $"{Count(LurkNodeType.CeilingAnchor)} ceiling, {Count(LurkNodeType.WallPerch)} perch, "
                           + $"{Count(LurkNodeType.PitWall)} pit, {Count(LurkNodeType.Balcony)} balcony) in {Time.realtimeSinceStartup - t0:0.0} s");
    }

    // Clips harvested from the level's valuables and traps, scored by how attention-grabbing they sound.
    public static readonly List<AudioClip> MimicPool = [];
    private static readonly string[] Skip =
        ["impact", "break", "hit", "step", "grab", "release", "discover", "destroy", "land", "hurt", "explo", "death", "throw", "roll", "slide"];
    private static readonly string[] Good =
    [
        "honk", "squeak", "sqeak", "nose", "clown", "music", "chime", "bell", "clock", "beep", "radio",
        "giggle", "laugh", "ring", "whistle", "horn", "toy", "piano", "box", "potion", "bubbl", "crystal",
        "wand", "magic", "static", "ping", "valve", "hiss", "monkey", "cymbal", "rattle", "song", "tune", "voice",
    ];
    private static readonly HashSet<string> SkipTypes =
        ["PhysGrabObject", "PhysGrabObjectImpactDetector", "PhysGrabObjectCollider", "ValuableObject", "PhysAudio", "LocustEntity"];

    /// After the scan: walk everything in the level that makes sound and collect the clips.
    private static void Harvest()
    {
        MimicPool.Clear();
        var score = new Dictionary<AudioClip, float>();
        void Take(AudioClip c, string where)
        {
            // Clips shorter than 0.15 s or longer than 8 s are never taken.
            if (c == null || c.length < 0.15f || c.length > 8f) return;
            // The id joins the source (Type.field or GameObject name) with the clip name, so a
            // keyword in either one counts.
            var id = (where + " " + c.name).ToLowerInvariant();
            // Any Skip match rejects the clip outright, however many Good words it also contains.
            foreach (var s in Skip) if (id.Contains(s)) return;
            float worth = 1f;
            // Each Good word adds 3: an id containing both "clown" and "horn" scores 1 + 3 + 3 =
            // 7.
            foreach (var g in Good) if (id.Contains(g)) worth += 3f;
            // A clip reached from several places keeps its highest score.
            score[c] = Mathf.Max(score.TryGetValue(c, out var o) ? o : 0f, worth);
        }

        // Candidate objects: every valuable in the level, plus anything Trap-ish, and the valuables' children.
        var objs = new List<Component>();
        foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if (v != null) objs.Add(v);
        // Looked up by name; when no such type exists only valuables are searched.
        var trap = AccessTools.TypeByName("Trap");
        if (trap != null)
            foreach (var t in Object.FindObjectsByType(trap, FindObjectsSortMode.None))
                if (t is Component tc) objs.Add(tc);

        // A Sound keeps its clips in its own field, so read the structs directly as well.
        var soundType = AccessTools.TypeByName("Sound");
        foreach (var o in objs)
        {
            foreach (var mb in o.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                var type = mb.GetType();
                // Compared by exact type name, so a subclass of a skipped type is still read.
                if (SkipTypes.Contains(type.Name)) continue;

                // DeclaredOnly plus walking BaseType reads each inherited field exactly once,
                // stopping before MonoBehaviour's own fields.
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        object v;
                        // A field that throws on read is skipped rather than aborting the harvest.
                        try { v = f.GetValue(mb); } catch { continue; }
                        var where = type.Name + "." + f.Name;

                        if (v is AudioClip ac) { Take(ac, where); continue; }
                        if (v is AudioClip[] arr) { foreach (var ac2 in arr) Take(ac2, where); continue; }

                        // Sound struct → .Sounds : AudioClip[]
                        if (soundType != null && v != null && soundType.IsInstanceOfType(v))
                        {
                            // Nothing is taken if the Sounds field is absent or not an AudioClip
                            // array.
                            var clips = Traverse.Create(v).Field("Sounds").GetValue() as AudioClip[];
                            if (clips != null) foreach (var ac2 in clips) Take(ac2, where);
                        }
                    }
            }
        }

        foreach (var o in objs)
            foreach (var src in o.GetComponentsInChildren<AudioSource>(true))
                Take(src.clip, src.gameObject.name);

        var list = new List<KeyValuePair<AudioClip, float>>(score);
        // Highest score first; equal scores come out in no defined order.
        list.Sort((a, b) => b.Value.CompareTo(a.Value));
        // At most 12 clips are kept.
        for (var i = 0; i < list.Count && MimicPool.Count < 12; i++)
            MimicPool.Add(list[i].Key);

        // Top up with synthesised lures when the level offers too few clips.
        for (var i = 0; MimicPool.Count < 4 && i < 4; i++)
            MimicPool.Add(LocustFX.SynthLure(i));

        Plugin.Log.LogInfo("Mimic sounds: " + string.Join(", ", MimicPool.ConvertAll(c => c.name)));
    }

    private static int Count(LurkNodeType t)
    {
        var n = 0;
        foreach (var nd in Nodes) if (nd.Type == t) n++;
        return n;
    }

    /// The enabled spot and point lights with a range, the only ones Dark models.
    internal static List<Light> Lights()
    {
        var lights = new List<Light>();
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.enabled && (l.type == LightType.Spot || l.type == LightType.Point) && l.range > 0) lights.Add(l);
        return lights;
    }

    /// 1 = hard dark, 0 = fully lit. Spot lights only count inside their cone.
    internal static float Dark(Vector3 p, List<Light> lights, int mask)
    {
        // Each visible light adds intensity × linear falloff: intensity 1 at three quarters of its
        // range adds 0.25, giving darkness 0.75; intensity 2 at half range already gives 0.
        var lit = 0f;
        foreach (var l in lights)
        {
            if (l == null) continue;
            var lp = l.transform.position;
            var d = Vector3.Distance(lp, p);
            if (d >= l.range) continue;
            if (l.type == LightType.Spot && Vector3.Angle(l.transform.forward, p - lp) > l.spotAngle * 0.5f) continue;
            // A light blocked by vision-obstructing geometry contributes nothing.
            if (Physics.Linecast(lp, p, mask, QueryTriggerInteraction.Ignore)) continue;
            lit += l.intensity * (1f - d / l.range);
        }
        return Mathf.Clamp01(1f - lit);
    }

    private static void Classify(Vector3 p, int mask, List<Light> lights, List<Vector3> doors)
    {
        // How much the body would be exposed standing here?
        var eye = p + Vector3.up * 1.2f;
        // walled[i] is set for each direction where a near-vertical surface (|normal.y| < 0.4) lies
        // within 1.3 units of eye height; walls counts them.
        var walls = 0;
        var wallNormal = Vector3.zero;
        Vector3 firstWall = default;
        var walled = new bool[8];
        for (var i = 0; i < 8; i++)
        {
            if (Physics.Raycast(eye, Dirs[i], out var h, 1.3f, mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(h.normal.y) < 0.4f)
            {
                walled[i] = true;
                walls++;
                // wallNormal and firstWall come from the first wall hit only.
                if (wallNormal == Vector3.zero) { wallNormal = h.normal; firstWall = h.point; }
            }
        }

        // Headroom to a ceiling/beam above.
        var hitUp = Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, out var up, 7.5f, mask, QueryTriggerInteraction.Ignore);
        // No ceiling within 7.5 units of a point 0.5 above the floor yields headroom 99.
        var headroom = hitUp ? up.point.y - p.y : 99f;

        // -1 marks "not yet sampled"; Darkness() fills it on first use.
        var dark = -1f; // computed once, lazily, and reused for every node kept at this spot
        float Darkness() => dark >= 0f ? dark : dark = Dark(eye, lights, mask);

        // --- Ceiling anchor: flat ceiling well overhead ---
        if (hitUp && headroom >= 3.2f && up.normal.y < -0.9f)
        {
            // Thinned out by a cheap spatial hash; the light is sampled just below the ceiling.
            if ((int)(p.x * 7f + p.z * 3f) % 3 == 0)
                Add(up.point, p, up.normal, LurkNodeType.CeilingAnchor, Dark(up.point + Vector3.down * 0.5f, lights, mask));
        }

        // --- Doorframe peek: a wall or two around the body, next to a level door ---
        if (walls > 0 && walls < 4)
        {
            // Close to a level door = doorframe peek.
            foreach (var d in doors)
                if (Mathf.Abs(d.y - p.y) < 2f && Vector3.Distance(Flat(d), Flat(p)) is > 0.8f and < 2f)
                {
                    // The node faces horizontally toward the door; doors count only within 2 units
                    // in height and 0.8–2 units horizontally.
                    Add(p, p, Flat(d - p).normalized, LurkNodeType.DoorframePeek, Darkness());
                    break;
                }
        }

        // --- Deep cover: 3+ walls, facing the open side ---
        if (walls is >= 3 and <= 6)
        {
            // walls ≤ 6 leaves at least two directions with no hit; their sum gives the facing.
            var sum = Vector3.zero;
            for (var i = 0; i < 8; i++) if (!walled[i]) sum += Dirs[i];
            Add(p, p, sum.normalized, LurkNodeType.DeepCover, Darkness());
        }

        // --- Pit wall: ground drops away in some direction ---
        for (var i = 0; i < 8; i += 2)
        {
            // Only cardinal directions without a wall are tried; no floor within 4 units down from
            // 0.5 above the edge counts as a drop.
            var offEdge = p + Dirs[i] * 1.2f;
            if (walled[i]) continue;
            if (!Physics.Raycast(offEdge + Vector3.up * 0.5f, Vector3.down, 4f, mask, QueryTriggerInteraction.Ignore))
            {
                // Cling to the pit's own wall below the edge.
                if (Physics.Raycast(offEdge + Vector3.down * 2.2f, -Dirs[i], out var wall, 1.6f, mask, QueryTriggerInteraction.Ignore)
                    && Vector3.Dot(wall.normal, Dirs[i]) > 0.6f)
                    Add(wall.point + wall.normal * 0.05f, p, wall.normal, LurkNodeType.PitWall, Dark(wall.point, lights, mask));
                // The floor-edge node is always added once a drop is found, and break limits each
                // spot to one pit direction.
                Add(p, p, Dirs[i], LurkNodeType.PitWall, Darkness());
                break;
            }
        }

        // --- Wall perch: a wall face below a level ceiling, full standing clearance ---
        if (walls >= 1 && headroom > 3.4f && (int)(p.x * 3f + p.z * 7f) % 4 == 0)
        {
            // firstWall is at eye height (floor + 1.2), so the perch sits min(headroom − 0.4, 3.4)
            // above the floor: headroom 3.6 puts it at 3.2, anything from 3.8 up at 3.4.
            var perchPos = firstWall + Vector3.up * (Mathf.Min(headroom - 0.4f, 3.4f) - 1.2f) + wallNormal * 0.05f;
            // A surface within 0.5 above a point 0.4 out from the wall rejects the perch.
            if (!Physics.Raycast(perchPos + wallNormal * 0.4f, Vector3.up, 0.5f, mask, QueryTriggerInteraction.Ignore))
                Add(perchPos, p, wallNormal, LurkNodeType.WallPerch, Dark(perchPos, lights, mask));
        }
    }

    /// <summary>
    /// Pos is where the body goes; Floor is the navmesh point the node was classified from.
    /// </summary>
    private static void Add(Vector3 pos, Vector3 floor, Vector3 n, LurkNodeType t, float dark) =>
        Nodes.Add(new LurkNode { Pos = pos, Floor = floor, Normal = n, Type = t, Dark = dark });

    private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
}
