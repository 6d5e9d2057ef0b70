// Stand-in for the engine's physics: layers, colliders, rigidbodies, hinge joints and scene queries,
// computed on plain shapes (oriented boxes and capsules) with a simple fixed-step integrator.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

public struct LayerMask
{
    // The host's layer table; the unnamed slots have no name.
    static readonly string[] Names = new string[32];
    static LayerMask()
    {
        Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water";
        Names[5] = "UI"; Names[8] = "Player"; Names[9] = "PhysGrabObject"; Names[10] = "HideTriggers"; Names[11] = "Enemy";
    }

    public int value { get; set; }
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };

    public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
    public static int GetMask(params string[] names)
    {
        var m = 0;
        foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }
}

/// <summary>
/// The material carries no friction or bounciness in this stub and the simulation never reads it,
/// unlike the engine, where a collider's physics material sets its friction and bounce.
/// </summary>
public class PhysicsMaterial : Object { }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    // The body's transform when the collider belongs to one, as in the engine.
    public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
}

// A collider's shape in world space: an oriented box, or a capsule (a sphere when A == B).
internal struct Shape
{
    public bool Box;
    public Vector3 C, H;       // box centre and half extents
    public Quaternion R;       // box rotation
    public Vector3 A, B;       // capsule segment
    public float Rad;
    public Quaternion Inv;     // inverse box rotation
    public Vector3 SC;         // bounding sphere, for a quick miss
    public float SR;

    public static Shape MakeBox(Vector3 c, Quaternion r, Vector3 h) =>
        new() { Box = true, C = c, R = r, H = h, Inv = Quaternion.Inverse(r), SC = c, SR = h.magnitude };
    public static Shape MakeCapsule(Vector3 a, Vector3 b, float rad) =>
        new() { A = a, B = b, Rad = rad, SC = (a + b) * 0.5f, SR = (b - a).magnitude * 0.5f + rad };

    public void Aabb(out Vector3 min, out Vector3 max)
    {
        Vector3 e;
        if (Box)
        {
            e = Abs(R * Vector3.right) * H.x + Abs(R * Vector3.up) * H.y + Abs(R * Vector3.forward) * H.z;
            min = C - e; max = C + e;
            return;
        }
        e = new Vector3(Rad, Rad, Rad);
        min = Min(A, B) - e; max = Max(A, B) + e;
    }

    // Distance from p to the solid (0 inside).
    public float Dist(Vector3 p)
    {
        if (!Box) return Math.Max(0f, (p - OnSegment(p, A, B)).magnitude - Rad);
        var l = Inv * (p - C);
        var q = new Vector3(Math.Clamp(l.x, -H.x, H.x), Math.Clamp(l.y, -H.y, H.y), Math.Clamp(l.z, -H.z, H.z));
        return (l - q).magnitude;
    }

    // Entry distance along a unit ray; a ray that starts inside never hits, as in the engine.
    public bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        t = 0f; n = Vector3.zero;
        var toC = SC - o;
        var along = Math.Clamp(Vector3.Dot(toC, d), 0f, max);
        if ((toC - d * along).sqrMagnitude > SR * SR) return false;
        if (Box)
        {
            var lo = Inv * (o - C);
            var ld = Inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], hi = H[i];
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; sign = di > 0 ? -1f : 1f; }
                tmax = Math.Min(tmax, t2);
            }
            if (axis < 0 || tmin > tmax || tmin < 0f || tmin > max) return false;
            var ln = Vector3.zero;
            ln[axis] = sign;
            t = tmin; n = R * ln;
            return true;
        }
        if ((o - OnSegment(o, A, B)).sqrMagnitude < Rad * Rad) return false;
        var best = float.PositiveInfinity;
        var ab = B - A;
        var len = ab.magnitude;
        if (len > 1e-6f)
        {
            // The side of the cylinder between the two end spheres.
            var u = ab / len;
            var ao = o - A;
            var dp = d - u * Vector3.Dot(d, u);
            var op = ao - u * Vector3.Dot(ao, u);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - Rad * Rad;
            var disc = qb * qb - 4f * qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                var tc = (-qb - MathF.Sqrt(disc)) / (2f * qa);
                var s = Vector3.Dot(ao + d * tc, u);
                if (tc >= 0f && s >= 0f && s <= len) { best = tc; n = (o + d * tc - (A + u * s)).normalized; }
            }
        }
        SphereEntry(o, d, A, Rad, ref best, ref n);
        if (len > 1e-6f) SphereEntry(o, d, B, Rad, ref best, ref n);
        if (best > max) return false;
        t = best;
        return true;
    }

    static void SphereEntry(Vector3 o, Vector3 d, Vector3 e, float rad, ref float best, ref Vector3 n)
    {
        var oc = o - e;
        float b = Vector3.Dot(oc, d), disc = b * b - (Vector3.Dot(oc, oc) - rad * rad);
        if (disc < 0f) return;
        var t = -b - MathF.Sqrt(disc);
        if (t >= 0f && t < best) { best = t; n = (o + d * t - e).normalized; }
    }

    // Whether the segment a-b comes within r of the solid. The distance along a line to a convex
    // solid is convex, so a ternary search finds its minimum.
    public bool SegmentWithin(Vector3 a, Vector3 b, float r)
    {
        if (Dist(a) <= r || Dist(b) <= r) return true;
        float lo = 0f, hi = 1f;
        for (var i = 0; i < 32; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            float f1 = Dist(a + (b - a) * m1), f2 = Dist(a + (b - a) * m2);
            if (f1 <= r || f2 <= r) return true;
            if (f1 < f2) hi = m2; else lo = m1;
        }
        return false;
    }

    internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        var l2 = ab.sqrMagnitude;
        return l2 < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l2, 0f, 1f);
    }
    internal static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    internal static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    internal static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
}

public abstract class Collider : Component
{
    // Registered on creation and on cloning (a clone runs no constructor); dead ones are pruned.
    protected Collider() => Physics.Colliders.Add(this);
    internal override void OnCloned() { base.OnCloned(); Physics.Colliders.Add(this); _chain = new(); valid = false; }

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicsMaterial sharedMaterial { get; set; }

    public Bounds bounds
    {
        // This stub computes the world box even for a disabled collider or one on an inactive
        // object, unlike the engine, which returns empty bounds for those.
        get { World().Aabb(out var min, out var max); return new Bounds((min + max) * 0.5f, max - min); }
    }

    public Rigidbody attachedRigidbody
    {
        get
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<Rigidbody>() is Rigidbody rb && rb != null) return rb;
            return null;
        }
    }

    internal bool Active => this != null && enabled && gameObject.activeInHierarchy;

    // The world shape is cached while no pose along the transform chain changes (queries run by
    // the thousand); a shape setter clears it.
    internal bool valid;
    Shape _shape;
    List<(Transform t, Vector3 p, Quaternion r, Vector3 s)> _chain = new();

    internal Shape World()
    {
        if (valid && Unmoved()) return _shape;
        _shape = Compute();
        _chain.Clear();
        for (var t = transform; t != null; t = t.parent_) _chain.Add((t, t.localPosition, t.localRotation, t.localScale));
        valid = !(this is MeshCollider);
        return _shape;
    }

    bool Unmoved()
    {
        var t = transform;
        foreach (var k in _chain)
        {
            if (!ReferenceEquals(t, k.t)) return false;
            Vector3 p = t.localPosition, s = t.localScale;
            var r = t.localRotation;
            if (p.x != k.p.x || p.y != k.p.y || p.z != k.p.z || s.x != k.s.x || s.y != k.s.y || s.z != k.s.z
                || r.x != k.r.x || r.y != k.r.y || r.z != k.r.z || r.w != k.r.w) return false;
            t = t.parent_;
        }
        return t is null;
    }

    internal abstract Shape Compute();

    // Centre, rotation and scale from the collider's transform.
    internal Shape BoxShape(Vector3 center, Vector3 size)
    {
        var t = transform;
        var s = t.lossyScale;
        return Shape.MakeBox(t.TransformPoint(center), t.rotation, Shape.Abs(new Vector3(size.x * s.x, size.y * s.y, size.z * s.z)) * 0.5f);
    }
}

public class BoxCollider : Collider
{
    Vector3 _center, _size = Vector3.one;
    public Vector3 center { get => _center; set { _center = value; valid = false; } }
    public Vector3 size { get => _size; set { _size = value; valid = false; } }
    internal override Shape Compute() => BoxShape(center, size);
}

// A mesh collider is treated as the box of its mesh's bounds, or a unit quad without one.
public class MeshCollider : Collider
{
    internal override Shape Compute()
    {
        var mesh = GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh != null && mesh.bounds.size.sqrMagnitude > 0f) return BoxShape(mesh.bounds.center, mesh.bounds.size);
        return BoxShape(Vector3.zero, new Vector3(1f, 1f, 0f));
    }
}

public class SphereCollider : Collider
{
    Vector3 _center;
    float _radius = 0.5f;
    public Vector3 center { get => _center; set { _center = value; valid = false; } }
    public float radius { get => _radius; set { _radius = value; valid = false; } }
    internal override Shape Compute()
    {
        var s = Shape.Abs(transform.lossyScale);
        var c = transform.TransformPoint(center);
        return Shape.MakeCapsule(c, c, radius * Math.Max(s.x, Math.Max(s.y, s.z)));
    }
}

public class CapsuleCollider : Collider
{
    Vector3 _center;
    float _radius = 0.5f, _height = 2f;
    int _direction = 1;
    public Vector3 center { get => _center; set { _center = value; valid = false; } }
    public float radius { get => _radius; set { _radius = value; valid = false; } }
    public float height { get => _height; set { _height = value; valid = false; } }
    public int direction { get => _direction; set { _direction = value; valid = false; } }   // 0 X, 1 Y, 2 Z
    internal override Shape Compute()
    {
        var t = transform;
        var s = Shape.Abs(t.lossyScale);
        var dir = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        // The radius scales with the larger of the two cross axes, the length with its own axis.
        var r = radius * (direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z));
        var half = Math.Max(height * s[direction] * 0.5f - r, 0f);
        var c = t.TransformPoint(center);
        var u = t.rotation * dir;
        return Shape.MakeCapsule(c - u * half, c + u * half, r);
    }
}

public class Rigidbody : Component
{
    public Rigidbody() => Physics.Bodies.Add(this);
    internal override void OnCloned() { base.OnCloned(); Physics.Bodies.Add(this); }

    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public float mass { get; set; } = 1f;
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }

    // Velocity changes apply at once; Force and Acceleration act over one fixed step.
    static Vector3 Change(Vector3 v, ForceMode mode, float mass) => mode switch
    {
        ForceMode.Force => v * (Time.fixedDeltaTime / mass),
        ForceMode.Acceleration => v * Time.fixedDeltaTime,
        ForceMode.Impulse => v / mass,
        _ => v
    };

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        var dv = Change(force, mode, mass);
        var j = GetComponent<HingeJoint>();
        if (j != null) angularVelocity += j.SpinFrom(this, dv);
        else linearVelocity += dv;
    }

    // The inertia is taken as the mass (a 1 m radius of gyration).
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        var dw = Change(torque, mode, mass);
        var j = GetComponent<HingeJoint>();
        if (j != null) { var ax = j.WorldAxis; dw = ax * Vector3.Dot(dw, ax); }
        angularVelocity += dw;
    }

    // Centre of the body's own solid colliders, or its position without any.
    internal Vector3 Centre()
    {
        Vector3 sum = Vector3.zero;
        var n = 0;
        foreach (var c in GetComponentsInChildren<Collider>())
            if (!c.isTrigger && c.enabled && c.attachedRigidbody == this) { sum += c.bounds.center; n++; }
        return n > 0 ? sum / n : transform.position;
    }
}

public struct JointLimits
{
    public float min { get; set; }
    public float max { get; set; }
}

public class HingeJoint : Component
{
    public Vector3 axis { get; set; } = Vector3.right;
    public Vector3 anchor { get; set; }
    public bool useLimits { get; set; }
    public JointLimits limits { get; set; }
    public float angle => _angle;

    // The pose when the joint was first simulated; the body is placed from it each step.
    bool _init;
    Vector3 _pivot, _axis, _restPos;
    Quaternion _restRot;
    float _angle;

    internal override void OnCloned() { base.OnCloned(); _init = false; _angle = 0f; }

    internal Vector3 WorldAxis => _init ? _axis : transform.TransformDirection(axis).normalized;
    Vector3 Pivot => _init ? _pivot : transform.TransformPoint(anchor);

    // The spin about the axis that a velocity change at the body's centre gives: r × Δv / |r|².
    internal Vector3 SpinFrom(Rigidbody rb, Vector3 dv)
    {
        var ax = WorldAxis;
        var r = rb.Centre() - Pivot;
        r -= ax * Vector3.Dot(r, ax);
        var r2 = r.sqrMagnitude;
        return r2 < 1e-6f ? Vector3.zero : ax * (Vector3.Dot(Vector3.Cross(r, dv), ax) / r2);
    }

    internal void Step(Rigidbody rb, float dt)
    {
        var t = transform;
        if (!_init)
        {
            _pivot = Pivot; _axis = WorldAxis;
            _restPos = t.position; _restRot = t.rotation;
            _init = true;
        }
        if (rb.useGravity) rb.angularVelocity += SpinFrom(rb, Physics.Gravity * dt);
        var spin = Vector3.Dot(rb.angularVelocity, _axis);
        // The engine's hinge joint adds no friction of its own. In this stub every simulated hinge
        // loses spin each step, so a pushed body settles without any spring, motor or drag.
        spin *= Math.Max(0f, 1f - 1.5f * dt);   // hinge friction, so a pushed door settles
        if (Math.Abs(spin) < 1e-4f) spin = 0f;
        _angle += spin * dt * Mathf.Rad2Deg;
        if (useLimits)
        {
            if (_angle < limits.min) { _angle = limits.min; if (spin < 0f) spin = 0f; }
            if (_angle > limits.max) { _angle = limits.max; if (spin > 0f) spin = 0f; }
        }
        else if (_angle > 180f) _angle -= 360f;
        else if (_angle < -180f) _angle += 360f;
        var q = Quaternion.AngleAxis(_angle, _axis);
        t.rotation = q * _restRot;
        t.position = _pivot + q * (_restPos - _pivot);
        rb.angularVelocity = _axis * spin;
        var r = rb.Centre() - _pivot;
        rb.linearVelocity = Vector3.Cross(_axis * spin, r - _axis * Vector3.Dot(r, _axis));
    }
}

public static class Physics
{
    // Queries without a mask skip layer 2, Ignore Raycast; OverlapSphere's default is every layer.
    const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;
    internal static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

    internal static readonly List<Collider> Colliders = new();
    internal static readonly List<Rigidbody> Bodies = new();
    // Trigger/other pairs that overlapped on the last step.
    static HashSet<(Collider, Collider)> _pairs = new();

    // Between runs: drops the dead and the remembered trigger overlaps.
    internal static void Reset()
    {
        Colliders.RemoveAll(c => c == null);
        Bodies.RemoveAll(b => b == null);
        _pairs.Clear();
    }

    // UseGlobal counts as Collide: queries hit triggers unless told to ignore them.
    static bool Passes(Collider c, int mask, QueryTriggerInteraction q) =>
        (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.Active;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var len = direction.magnitude;
        if (len < 1e-9f || maxDistance < 0f) return false;
        var d = direction / len;
        var best = maxDistance;
        var found = false;
        foreach (var c in Colliders)
        {
            if (!Passes(c, layerMask, queryTriggerInteraction) || !c.World().Ray(origin, d, best, out var t, out var n)) continue;
            best = t;
            found = true;
            hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
        }
        return found;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var list = new List<Collider>();
        foreach (var c in Colliders)
            if (Passes(c, layerMask, queryTriggerInteraction) && c.World().Dist(position) <= radius) list.Add(c);
        return list.ToArray();
    }

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var pad = new Vector3(radius, radius, radius);
        Vector3 lo = Shape.Min(start, end) - pad, hi = Shape.Max(start, end) + pad;
        foreach (var c in Colliders)
        {
            if (!Passes(c, layerMask, queryTriggerInteraction)) continue;
            var s = c.World();
            s.Aabb(out var min, out var max);
            if (Overlap(lo, hi, min, max) && s.SegmentWithin(start, end, radius)) return true;
        }
        return false;
    }

    static bool Overlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax, float eps = 0f) =>
        amin.x < bmax.x - eps && amax.x > bmin.x + eps && amin.y < bmax.y - eps && amax.y > bmin.y + eps
        && amin.z < bmax.z - eps && amax.z > bmin.z + eps;

    static bool Overlap(Bounds a, Bounds b, Vector3 shift) => Overlap(a.min + shift, a.max + shift, b.min, b.max, 1e-4f);

    static bool Within(Transform t, Transform root)
    {
        for (; t != null; t = t.parent) if (t == root) return true;
        return false;
    }

    // One fixed step: bodies, hinges, then trigger entries.
    internal static void Simulate(float dt)
    {
        Colliders.RemoveAll(c => c == null);
        Bodies.RemoveAll(b => b == null);
        foreach (var rb in Bodies.ToArray())
        {
            if (rb == null || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
            var joint = rb.GetComponent<HingeJoint>();
            if (joint != null) { joint.Step(rb, dt); continue; }
            Integrate(rb, dt);
        }
        Triggers();
    }

    /// <summary>
    /// Bodies are tested against the axis-aligned bounds of nearby colliders, not their true
    /// shapes. This stub has no restitution, friction or sliding, unlike the engine, which resolves
    /// contacts with all three.
    /// </summary>
    static void Integrate(Rigidbody rb, float dt)
    {
        var t = rb.transform;
        var v = rb.linearVelocity;
        if (rb.useGravity) v += Gravity * dt;
        var delta = v * dt;
        if (delta.sqrMagnitude > 0f)
        {
            // Moved in steps of at most 5 cm so a fast body cannot pass through a thin floor.
            var n = Math.Min(40, (int)Math.Ceiling(delta.magnitude / 0.05f));
            var free = n;
            var blockers = Blockers(rb, delta, out var own);
            for (var k = 1; k <= n && free == n; k++)
                if (Blocked(own, blockers, delta * ((float)k / n))) free = k - 1;
            t.position += delta * ((float)free / n);
            // On contact the body stops at the last free sub-step and loses all its linear and
            // angular velocity, so it neither bounces nor slides along the surface as it would in
            // the engine.
            if (free < n) { v = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
        rb.linearVelocity = v;
        var w = rb.angularVelocity;
        // No angular drag is applied here, so spin persists until a contact stops it, whereas an
        // engine body slows by its angular drag.
        if (w.sqrMagnitude > 1e-10f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;
    }

    // The solid colliders near the body's path that are not its own, with the body's own bounds.
    static List<Bounds> Blockers(Rigidbody rb, Vector3 delta, out List<Bounds> own)
    {
        own = new List<Bounds>();
        var list = new List<Bounds>();
        foreach (var c in rb.GetComponentsInChildren<Collider>())
            if (!c.isTrigger && c.enabled && c.attachedRigidbody == rb) own.Add(c.bounds);
        if (own.Count == 0) return list;
        Vector3 lo = own[0].min, hi = own[0].max;
        foreach (var b in own) { lo = Shape.Min(lo, Shape.Min(b.min, b.min + delta)); hi = Shape.Max(hi, Shape.Max(b.max, b.max + delta)); }
        foreach (var o in Colliders)
        {
            if (o.isTrigger || !o.Active || Within(o.transform, rb.transform) || o.attachedRigidbody == rb) continue;
            var ob = o.bounds;
            if (Overlap(lo, hi, ob.min, ob.max)) list.Add(ob);
        }
        return list;
    }

    // Whether a shift puts one of the body's colliders into a blocker that it does not already
    // touch (so a body that starts overlapping something can get free).
    static bool Blocked(List<Bounds> own, List<Bounds> blockers, Vector3 shift)
    {
        foreach (var ob in blockers)
            foreach (var b in own)
                if (Overlap(b, ob, shift) && !Overlap(b, ob, Vector3.zero)) return true;
        return false;
    }

    // OnTriggerEnter on a trigger's object when a solid collider of a moving body first overlaps it.
    static void Triggers()
    {
        // Only kinematic-free bodies count as movers in this stub. The engine also raises trigger
        // events for a trigger touched by a collider on a kinematic body.
        var triggers = new List<(Collider, Bounds)>();
        var movers = new List<(Collider, Bounds)>();
        foreach (var c in Colliders)
        {
            if (!c.Active) continue;
            if (c.isTrigger) triggers.Add((c, c.bounds));
            else if (c.attachedRigidbody is Rigidbody rb && rb != null && !rb.isKinematic) movers.Add((c, c.bounds));
        }
        var now = new HashSet<(Collider, Collider)>();
        var entered = new List<(Collider, Collider)>();
        foreach (var (tr, tb) in triggers)
            foreach (var (m, mb) in movers)
            {
                if (m.gameObject == tr.gameObject || !Overlap(tb.min, tb.max, mb.min, mb.max)) continue;
                now.Add((tr, m));
                if (!_pairs.Contains((tr, m))) entered.Add((tr, m));
            }
        _pairs = now;
        // Only OnTriggerEnter reaches the trigger's own object here. The engine also sends
        // OnTriggerStay and OnTriggerExit, and sends each message to the other collider's object
        // as well.
        foreach (var (tr, m) in entered)
            if (tr.Active && m.Active) tr.gameObject.SendMessage("OnTriggerEnter", m);
    }
}
