// Stand-in for the engine (UnityEngine): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Serializable]
    public partial struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public override string ToString() => m_Mask.ToString();
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
    }

    // World-space shape of a collider: a capsule (segment a-b, radius; a sphere when a == b) or an oriented box.
    internal struct Shape
    {
        public bool isBox;
        public Vector3 a, b;
        public float radius;
        public Vector3 center, half;
        public Quaternion rotation;
    }

    public partial class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal override bool StubEnabledState => m_Enabled;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        internal virtual Shape WorldShape()
        {
            var t = transform;
            return new Shape { isBox = true, center = t.position, rotation = t.rotation, half = Abs(t.lossyScale) * 0.5f };
        }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Bounds bounds
        {
            get
            {
                var s = WorldShape();
                if (!s.isBox)
                {
                    var r = new Vector3(s.radius, s.radius, s.radius);
                    var bb = new Bounds(s.a, r * 2f);
                    bb.Encapsulate(new Bounds(s.b, r * 2f));
                    return bb;
                }
                Vector3 ax = s.rotation * Vector3.right, ay = s.rotation * Vector3.up, az = s.rotation * Vector3.forward;
                Vector3 e = Abs(ax) * s.half.x + Abs(ay) * s.half.y + Abs(az) * s.half.z;
                return new Bounds(s.center, e * 2f);
            }
        }
        /// <summary>
        /// A MeshCollider answers here with a point on its bounds box, whether or not it is convex.
        /// Unity supports ClosestPoint only for convex mesh colliders.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => PhysicsMath.Closest(WorldShape(), position);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape WorldShape()
        {
            var t = transform;
            Vector3 s = Abs(t.lossyScale), c = t.TransformPoint(center);
            return new Shape { a = c, b = c, radius = radius * Math.Max(s.x, Math.Max(s.y, s.z)) };
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape WorldShape()
        {
            var t = transform;
            Vector3 s = Abs(t.lossyScale);
            int d = Mathf.Clamp(direction, 0, 2);
            float rs = d == 0 ? Math.Max(s.y, s.z) : d == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            float r = radius * rs;
            float halfSeg = Math.Max(0f, height * s[d] * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[d] = 1f;
            Vector3 worldAxis = (t.rotation * axis).normalized, c = t.TransformPoint(center);
            return new Shape { a = c - worldAxis * halfSeg, b = c + worldAxis * halfSeg, radius = r };
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape WorldShape()
        {
            var t = transform;
            return new Shape { isBox = true, center = t.TransformPoint(center), rotation = t.rotation, half = Vector3.Scale(Abs(size), Abs(t.lossyScale)) * 0.5f };
        }
    }

    public partial class MeshCollider : Collider
    {
        public bool convex { get; set; }
        // A mesh collider is treated as the box of its mesh bounds (read from a sharedMesh member if any), else a unit box.
        internal override Shape WorldShape()
        {
            Bounds local = new Bounds(Vector3.zero, Vector3.one);
            var prop = GetType().GetProperty("sharedMesh");
            object mesh = prop?.GetValue(this) ?? GetType().GetField("sharedMesh")?.GetValue(this);
            if (mesh is Object o && o != null && mesh.GetType().GetProperty("bounds")?.GetValue(mesh) is Bounds mb && mb.size != Vector3.zero) local = mb;
            var t = transform;
            return new Shape { isBox = true, center = t.TransformPoint(local.center), rotation = t.rotation, half = Vector3.Scale(local.extents, Abs(t.lossyScale)) };
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public int solverIterations { get; set; } = 6;
    }

    [Serializable]
    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enablePreprocessing { get; set; } = true;
    }

    public partial class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void StubReset()
        {
            s_Colliders.Clear();
            s_Ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var key = Key(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore) s_Ignored.Add(key); else s_Ignored.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && s_Ignored.Contains(Key(collider1.GetInstanceID(), collider2.GetInstanceID()));
        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        // Colliders that queries see: alive, enabled, active in the scene, on a layer of the mask, triggers as asked.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var r = new List<Collider>();
            int dead = 0;
            foreach (var c in s_Colliders)
            {
                if (c.m_Destroyed) { dead++; continue; }
                if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                r.Add(c);
            }
            if (dead > 64) s_Colliders.RemoveAll(c => c.m_Destroyed);
            return r;
        }

        // Every sweep of a sphere (radius 0: a ray) along the direction, nearest first.
        static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti, bool keepInitialOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Candidates(layerMask, qti))
            {
                var shape = c.WorldShape();
                if (PhysicsMath.Distance(shape, origin) <= radius)
                {
                    if (keepInitialOverlaps && radius > 0f) hits.Add(new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c });
                    continue;
                }
                if (PhysicsMath.Cast(shape, origin, dir, radius, maxDistance, out float t, out Vector3 p, out Vector3 n))
                    hits.Add(new RaycastHit { point = p, normal = n, distance = t, collider = c });
            }
            // Hits are sorted nearest first, so RaycastAll and SphereCastAll return them in
            // distance order here. Unity does not guarantee any order for these results.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        // ---- SphereCast ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (PhysicsMath.Distance(c.WorldShape(), position) <= radius) r.Add(c);
            return r.ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (PhysicsMath.SegmentDistance(c.WorldShape(), point0, point1) <= radius) r.Add(c);
            return r.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
    }

    internal static class PhysicsMath
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // Box helpers in the box's own space.
        static Vector3 ToLocal(Shape s, Vector3 p) => Quaternion.Inverse(s.rotation) * (p - s.center);
        static Vector3 ClampBox(Vector3 half, Vector3 q) => new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));

        // Distance from a point to the shape (0 inside).
        internal static float Distance(Shape s, Vector3 p)
        {
            if (!s.isBox) return Math.Max(0f, (p - ClosestOnSegment(s.a, s.b, p)).magnitude - s.radius);
            Vector3 q = ToLocal(s, p);
            return (q - ClampBox(s.half, q)).magnitude;
        }

        internal static Vector3 Closest(Shape s, Vector3 p)
        {
            if (s.isBox) return s.center + s.rotation * ClampBox(s.half, ToLocal(s, p));
            Vector3 c = ClosestOnSegment(s.a, s.b, p), d = p - c;
            float m = d.magnitude;
            return m <= s.radius ? p : c + d / m * s.radius;
        }

        // Smallest distance from the segment p0-p1 to the shape (convex, so a ternary search is exact enough).
        internal static float SegmentDistance(Shape s, Vector3 p0, Vector3 p1)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (RawDistance(s, Vector3.LerpUnclamped(p0, p1, m1)) <= RawDistance(s, Vector3.LerpUnclamped(p0, p1, m2))) hi = m2; else lo = m1;
            }
            float best = Math.Min(RawDistance(s, p0), Math.Min(RawDistance(s, p1), RawDistance(s, Vector3.LerpUnclamped(p0, p1, (lo + hi) / 2f))));
            return Math.Max(0f, best);
        }
        // Convex distance (core segment distance minus radius; can be negative inside).
        static float RawDistance(Shape s, Vector3 p) => s.isBox ? Distance(s, p) : (p - ClosestOnSegment(s.a, s.b, p)).magnitude - s.radius;

        // Ray-box slab test in box space; t is the entry distance (false when behind or missed).
        internal static bool RayBox(Vector3 origin, Vector3 dir, Vector3 center, Quaternion rotation, Vector3 half, out float t, out Vector3 normal)
        {
            var inv = Quaternion.Inverse(rotation);
            Vector3 o = inv * (origin - center), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half[i] || o[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f || axis < 0 || tmin < 0f) return false;
            t = tmin;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = rotation * n;
            return true;
        }

        // First contact of a sphere (radius r, 0 = ray) moving from origin along the unit direction within maxDistance.
        internal static bool Cast(Shape s, Vector3 origin, Vector3 dir, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = Vector3.zero; normal = Vector3.zero;
            if (!s.isBox)
            {
                float R = s.radius + r;
                float best = float.PositiveInfinity;
                if (RaySphere(origin, dir, s.a, R, out float ta)) best = Math.Min(best, ta);
                if (RaySphere(origin, dir, s.b, R, out float tb)) best = Math.Min(best, tb);
                if (RayCylinder(origin, dir, s.a, s.b, R, out float tc)) best = Math.Min(best, tc);
                if (float.IsInfinity(best) || best > maxDistance) return false;
                t = best;
                Vector3 c = origin + dir * t, q = ClosestOnSegment(s.a, s.b, c);
                normal = (c - q).normalized;
                point = c - normal * r;
                return true;
            }
            if (r <= 0f)
            {
                if (!RayBox(origin, dir, s.center, s.rotation, s.half, out t, out normal) || t > maxDistance) return false;
                point = origin + dir * t;
                return true;
            }
            // Sphere against box: enter the box grown by r, then march by exact distance to the rounded box.
            Vector3 grown = s.half + new Vector3(r, r, r), local = ToLocal(s, origin);
            bool inside = Math.Abs(local.x) <= grown.x && Math.Abs(local.y) <= grown.y && Math.Abs(local.z) <= grown.z;
            float t0 = 0f;
            if (!inside && !RayBox(origin, dir, s.center, s.rotation, grown, out t0, out _)) return false;
            float tt = t0;
            for (int i = 0; i < 64 && tt <= maxDistance; i++)
            {
                Vector3 c = origin + dir * tt;
                float d = Distance(s, c) - r;
                if (d <= 1e-4f)
                {
                    t = tt;
                    point = Closest(s, c);
                    Vector3 n = c - point;
                    normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
                    return true;
                }
                tt += d;
            }
            return false;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            t = 0f;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - R * R;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        static bool RayCylinder(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
        {
            t = 0f;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len < 1e-6f) return false;
            Vector3 u = ab / len, ao = o - a;
            Vector3 dp = d - u * Vector3.Dot(d, u), op = ao - u * Vector3.Dot(ao, u);
            float A = Vector3.Dot(dp, dp), B = Vector3.Dot(op, dp), C = Vector3.Dot(op, op) - R * R;
            if (A < 1e-12f) return false;
            float disc = B * B - A * C;
            if (disc < 0f) return false;
            t = (-B - (float)Math.Sqrt(disc)) / A;
            if (t < 0f) return false;
            float along = Vector3.Dot(o + d * t - a, u);
            return along >= 0f && along <= len;
        }
    }
}
