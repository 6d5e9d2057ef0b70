// Stand-in for the engine's navigation: a navmesh made of horizontal walkable rectangles that the
// level registers, its queries, and an agent that walks straight over walkable ground.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum ObstacleAvoidanceType
{
    NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
    GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance
}

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public bool hit { get; set; }
}

public static class NavMesh
{
    public const int AllAreas = -1;
    // Rectangles within this height of each other form one floor for the edge search.
    const float SameFloor = 0.05f, Eps = 1e-3f;

    readonly struct Area(float minX, float maxX, float minZ, float maxZ, float y)
    {
        public readonly float MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ, Y = y;
        public Vector3 Nearest(Vector3 p) => new(Math.Clamp(p.x, MinX, MaxX), Y, Math.Clamp(p.z, MinZ, MaxZ));
    }

    static readonly List<Area> Areas = new();

    // Host side (the level builder): a horizontal walkable rectangle at height center.y.
    public static void AddArea(Vector3 center, float sizeX, float sizeZ) =>
        Areas.Add(new Area(center.x - sizeX / 2f, center.x + sizeX / 2f, center.z - sizeZ / 2f, center.z + sizeZ / 2f, center.y));

    internal static void Reset() => Areas.Clear();

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        var best = float.PositiveInfinity;
        foreach (var a in Areas)
        {
            var q = a.Nearest(sourcePosition);
            var d = (q - sourcePosition).magnitude;
            if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, hit = true }; }
        }
        return hit.hit;
    }

    // The nearest point on the boundary of the union of the rectangles on the sampled point's floor;
    // the normal points back into the walkable area.
    public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
    {
        hit = default;
        if (!SamplePosition(sourcePosition, out var at, float.PositiveInfinity, areaMask)) return false;
        var p = at.position;
        var floor = Areas.FindAll(a => Math.Abs(a.Y - p.y) <= SameFloor);
        // Nearest rectangles first: none farther than the best edge so far can hold a nearer one.
        floor.Sort((a, b) => (a.Nearest(p) - p).sqrMagnitude.CompareTo((b.Nearest(p) - p).sqrMagnitude));
        var best = float.PositiveInfinity;
        var found = default(NavMeshHit);   // a local function cannot write the out parameter
        foreach (var a in floor)
        {
            if ((a.Nearest(p) - p).magnitude >= best) break;
            // Each edge: fixed coordinate, its outward sign, whether it runs along Z, and its span.
            Edge(a.MaxX, 1f, true, a.MinZ, a.MaxZ);
            Edge(a.MinX, -1f, true, a.MinZ, a.MaxZ);
            Edge(a.MaxZ, 1f, false, a.MinX, a.MaxX);
            Edge(a.MinZ, -1f, false, a.MinX, a.MaxX);
        }
        hit = found;
        return found.hit;

        void Edge(float fixedAt, float outward, bool alongZ, float from, float to)
        {
            if (Math.Abs((alongZ ? p.x : p.z) - fixedAt) >= best) return;
            // Parts of the edge that a neighbour on the outer side covers are not boundary.
            var covered = new List<(float, float)>();
            foreach (var b in floor)
            {
                float bLo = alongZ ? b.MinX : b.MinZ, bHi = alongZ ? b.MaxX : b.MaxZ;
                float sLo = alongZ ? b.MinZ : b.MinX, sHi = alongZ ? b.MaxZ : b.MaxX;
                var reaches = outward > 0 ? bLo <= fixedAt + Eps && bHi > fixedAt + Eps : bHi >= fixedAt - Eps && bLo < fixedAt - Eps;
                if (reaches && sHi > from && sLo < to) covered.Add((Math.Max(sLo, from), Math.Min(sHi, to)));
            }
            covered.Sort();
            var start = from;
            foreach (var (lo, hi) in covered)
            {
                if (lo > start + Eps) Consider(start, lo);
                start = Math.Max(start, hi);
            }
            if (to > start + Eps) Consider(start, to);

            void Consider(float lo, float hi)
            {
                var s = Math.Clamp(alongZ ? p.z : p.x, lo, hi);
                var q = alongZ ? new Vector3(fixedAt, p.y, s) : new Vector3(s, p.y, fixedAt);
                var d = (q - p).magnitude;
                if (d >= best) return;
                best = d;
                var inward = alongZ ? new Vector3(-outward, 0f, 0f) : new Vector3(0f, 0f, -outward);
                found = new NavMeshHit { position = q, normal = inward, distance = d, hit = true };
            }
        }
    }
}

public class NavMeshAgent : Behaviour
{
    public int agentTypeID { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public float speed { get; set; } = 3.5f;
    public float acceleration { get; set; } = 8f;
    public float angularSpeed { get; set; } = 120f;
    public float stoppingDistance { get; set; }
    public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
    public bool updateRotation { get; set; } = true;
    public bool isStopped { get; set; }
    public bool pathPending => false;
    public Vector3 velocity { get; set; }

    const float Arrive = 0.03f;
    bool _hasDest;
    Vector3 _dest;

    public Vector3 destination { get => _hasDest ? _dest : transform.position; set => SetDestination(value); }

    public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, 0.6f, NavMesh.AllAreas);

    public float remainingDistance
    {
        get
        {
            if (!_hasDest) return 0f;
            var d = _dest - transform.position;
            return new Vector2(d.x, d.z).magnitude;
        }
    }

    // The target is projected onto the walkable ground when it is near it.
    public bool SetDestination(Vector3 target)
    {
        if (!isOnNavMesh) return false;
        _dest = NavMesh.SamplePosition(target, out var hit, 5f, NavMesh.AllAreas) ? hit.position : target;
        _hasDest = true;
        return true;
    }

    public bool Warp(Vector3 newPosition)
    {
        if (!NavMesh.SamplePosition(newPosition, out var hit, float.PositiveInfinity, NavMesh.AllAreas)) return false;
        transform.position = hit.position;
        _hasDest = false;
        velocity = Vector3.zero;
        return true;
    }

    // Walks straight at the destination; a step that leaves the walkable ground slides to the
    // nearest walkable point within the step instead.
    internal override void EngineUpdate(float dt)
    {
        velocity = Vector3.zero;
        if (!_hasDest || isStopped || dt <= 0f || !isOnNavMesh) return;
        var pos = transform.position;
        var to = _dest - pos;
        to.y = 0f;
        var dist = to.magnitude;
        if (dist <= Arrive) return;
        var step = Math.Min(speed * dt, dist);
        var next = pos + to / dist * step;
        if (!NavMesh.SamplePosition(next, out var hit, step, NavMesh.AllAreas)) return;
        var moved = hit.position - pos;
        transform.position = hit.position;
        velocity = moved / dt;
        var flat = new Vector3(moved.x, 0f, moved.z);
        if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
    }
}
