// Stand-in for the Unity engine (UnityEngine): plain physics. Queries (raycasts, sphere/capsule casts, overlaps,
// checks) answer from the live colliders (sphere, capsule) and the terrain height field; Rigidbody integrates
// its velocity in the fixed step and rests on the ground. Layers come from one fixed name table (LayerMask).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[9] = "character";
            n[10] = "piece";
            n[11] = "terrain";
            n[12] = "item";
            n[13] = "ghost";
            n[14] = "character_trigger";
            n[15] = "static_solid";
            n[16] = "piece_nonsolid";
            n[17] = "character_ghost";
            n[18] = "hitbox";
            n[19] = "skybox";
            n[20] = "Default_small";
            n[21] = "WaterVolume";
            n[22] = "weapon";
            n[23] = "blocker";
            n[24] = "pathblocker";
            n[25] = "viewblock";
            n[26] = "character_net";
            n[27] = "character_noenv";
            n[28] = "vehicle";
            n[29] = "smoke";
            return n;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_names.Length; i++)
            {
                if (s_names[i] != null && s_names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= s_names.Length)
            {
                return "";
            }
            return s_names[layer] ?? "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null)
            {
                return 0;
            }
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 min
        {
            get { return m_Center - m_Extents; }
        }

        public Vector3 max
        {
            get { return m_Center + m_Extents; }
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return new Vector3(Math.Clamp(point.x, lo.x, hi.x), Math.Clamp(point.y, lo.y, hi.y), Math.Clamp(point.z, lo.z, hi.z));
        }

        internal static Bounds FromMinMax(Vector3 lo, Vector3 hi)
        {
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        private bool m_enabledFlag = true;

        public bool enabled
        {
            get { return m_enabledFlag; }
            set { m_enabledFlag = value; }
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return ReferenceEquals(m_gameObject, null) ? null : m_gameObject.GetComponentInParent<Rigidbody>(true); }
        }

        public virtual Bounds bounds
        {
            get
            {
                Vector3 p = transform.position;
                return new Bounds(p, Vector3.zero);
            }
        }

        internal override void OnAttached()
        {
            Physics.s_colliders.Add(this);
        }

        internal override void OnDetached()
        {
            Physics.s_colliders.Remove(this);
        }

        // ---- geometry (world space), overridden per shape ----

        // Distance from a point to the solid shape (0 inside) and the closest point on it.
        internal virtual float Distance(Vector3 p, out Vector3 closest)
        {
            closest = transform.position;
            return (p - closest).magnitude;
        }

        // Does a capsule with core segment [a, b] and radius r touch the shape?
        internal virtual bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Vector3 pa;
            Vector3 pb;
            return Geo.SegmentDistance(a, b, this, out pa, out pb) <= r;
        }

        internal virtual bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        // Contact point and normal for a capsule core [a, b] that just touches the shape.
        internal virtual void Contact(Vector3 a, Vector3 b, Vector3 sweepDir, out Vector3 point, out Vector3 normal)
        {
            Vector3 onSeg;
            Geo.SegmentDistance(a, b, this, out onSeg, out point);
            Vector3 n = onSeg - point;
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -sweepDir;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            c = t.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 c;
                float r;
                World(out c, out r);
                return new Bounds(c, new Vector3(2f * r, 2f * r, 2f * r));
            }
        }

        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            Vector3 c;
            float r;
            World(out c, out r);
            return Geo.RoundDistance(p, c, c, r, out closest);
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Vector3 c;
            float rr;
            World(out c, out rr);
            return Geo.PointSegmentDistance(c, a, b) <= r + rr;
        }

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            Vector3 c;
            float r;
            World(out c, out r);
            return Geo.RayCapsule(origin, dir, c, c, r, maxDistance, out t, out normal);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float sx = Math.Abs(s.x);
            float sy = Math.Abs(s.y);
            float sz = Math.Abs(s.z);
            Vector3 axis;
            float along;
            float across;
            if (direction == 0)
            {
                axis = Vector3.right;
                along = sx;
                across = Math.Max(sy, sz);
            }
            else if (direction == 2)
            {
                axis = Vector3.forward;
                along = sz;
                across = Math.Max(sx, sy);
            }
            else
            {
                axis = Vector3.up;
                along = sy;
                across = Math.Max(sx, sz);
            }
            r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 w = t.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 a;
                Vector3 b;
                float r;
                World(out a, out b, out r);
                Vector3 e = new Vector3(r, r, r);
                return Bounds.FromMinMax(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e);
            }
        }

        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            Vector3 a;
            Vector3 b;
            float r;
            World(out a, out b, out r);
            return Geo.RoundDistance(p, a, b, r, out closest);
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            Vector3 ca;
            Vector3 cb;
            float rr;
            World(out ca, out cb, out rr);
            Vector3 p;
            Vector3 q;
            return Geo.SegmentSegment(a, b, ca, cb, out p, out q) <= r + rr;
        }

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            Vector3 a;
            Vector3 b;
            float r;
            World(out a, out b, out r);
            return Geo.RayCapsule(origin, dir, a, b, r, maxDistance, out t, out normal);
        }
    }

    // The ground: an infinite height field given by heightAt(x, z) (non-Unity member set by the game stand-in).
    public class TerrainCollider : Collider
    {
        public Func<float, float, float> heightAt;

        internal float Height(float x, float z)
        {
            return heightAt != null ? heightAt(x, z) : float.NegativeInfinity;
        }

        internal Vector3 NormalAt(float x, float z)
        {
            const float e = 0.1f;
            float dx = Height(x + e, z) - Height(x - e, z);
            float dz = Height(x, z + e) - Height(x, z - e);
            return new Vector3(-dx, 2f * e, -dz).normalized;
        }

        /// <summary>
        /// This stub's bounds are a flat box 100000 units wide, centred on the origin at the height
        /// sampled there, with zero height. Unity's TerrainCollider bounds instead cover the
        /// terrain's real size and height range.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                const float span = 100000f;
                float h = heightAt != null ? heightAt(0f, 0f) : 0f;
                return new Bounds(new Vector3(0f, h, 0f), new Vector3(span, 0f, span));
            }
        }

        internal override float Distance(Vector3 p, out Vector3 closest)
        {
            float h = Height(p.x, p.z);
            closest = new Vector3(p.x, Math.Min(p.y, h), p.z);
            return Math.Max(0f, p.y - h);
        }

        // Gap between a sphere and the ground, sampled under its centre and around it.
        internal float SphereGap(Vector3 c, float r)
        {
            float gap = c.y - r - Height(c.x, c.z);
            if (r > 0f)
            {
                float d = r * 0.7f;
                float drop = (float)Math.Sqrt(Math.Max(0f, r * r - d * d));
                gap = Math.Min(gap, c.y - drop - Height(c.x + d, c.z));
                gap = Math.Min(gap, c.y - drop - Height(c.x - d, c.z));
                gap = Math.Min(gap, c.y - drop - Height(c.x, c.z + d));
                gap = Math.Min(gap, c.y - drop - Height(c.x, c.z - d));
            }
            return gap;
        }

        internal override bool Overlaps(Vector3 a, Vector3 b, float r)
        {
            return SphereGap(a, r) <= 0f || SphereGap(b, r) <= 0f || SphereGap((a + b) * 0.5f, r) <= 0f;
        }

        internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float f0 = origin.y - Height(origin.x, origin.z);
            if (float.IsNaN(f0) || f0 < 0f)
            {
                return false; // from below the surface the ground is not hit
            }
            float prevT = 0f;
            float cur = 0f;
            float f = f0;
            for (int i = 0; i < 4000; i++)
            {
                float step = Math.Max(0.02f, f * 0.5f);
                cur = Math.Min(prevT + step, maxDistance);
                Vector3 p = origin + dir * cur;
                f = p.y - Height(p.x, p.z);
                if (f <= 0f)
                {
                    float lo = prevT;
                    float hi = cur;
                    for (int k = 0; k < 24; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 q = origin + dir * mid;
                        if (q.y - Height(q.x, q.z) > 0f)
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    t = hi;
                    Vector3 hit = origin + dir * t;
                    normal = NormalAt(hit.x, hit.z);
                    return true;
                }
                if (cur >= maxDistance)
                {
                    return false;
                }
                prevT = cur;
            }
            return false;
        }

        internal override void Contact(Vector3 a, Vector3 b, Vector3 sweepDir, out Vector3 point, out Vector3 normal)
        {
            Vector3 low = SphereGap(a, 0f) <= SphereGap(b, 0f) ? a : b;
            point = new Vector3(low.x, Height(low.x, low.z), low.z);
            normal = NormalAt(low.x, low.z);
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_force;
        internal Vector3 m_acceleration;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// This stub stores interpolation and collisionDetectionMode but never reads them, so
        /// setting them changes nothing. In Unity they change how the body's transform is smoothed
        /// and how fast-moving bodies are checked for contacts.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        /// <summary>
        /// The setter writes transform.position at once. In Unity, setting Rigidbody.position moves
        /// the body in the physics scene, and the Transform follows only after the next physics
        /// step.
        /// </summary>
        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    m_force += force;
                    break;
                case ForceMode.Acceleration:
                    m_acceleration += force;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / m;
                    break;
                case ForceMode.VelocityChange:
                    linearVelocity += force;
                    break;
            }
        }

        /// <summary>
        /// This stub sets the rotation at once, with no interpolation. In Unity, MoveRotation moves
        /// the body to the new rotation during the next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        /// <summary>
        /// Always false in this stub: bodies never go to sleep. Unity returns true while a body is
        /// asleep.
        /// </summary>
        public bool IsSleeping()
        {
            return false;
        }

        /// <summary>
        /// Empty in this stub, since no body ever sleeps. In Unity this call wakes a sleeping body.
        /// </summary>
        public void WakeUp()
        {
        }

        internal override void OnAttached()
        {
            Physics.s_bodies.Add(this);
        }

        internal override void OnDetached()
        {
            Physics.s_bodies.Remove(this);
        }

        internal void Integrate(float dt)
        {
            Vector3 v = linearVelocity;
            float m = mass > 0f ? mass : 1f;
            if (!isKinematic)
            {
                if (useGravity)
                {
                    v += Physics.gravity * dt;
                }
                v += (m_force / m + m_acceleration) * dt;
                v *= 1f / (1f + linearDamping * dt);
                RigidbodyConstraints c = constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                Transform t = transform;
                t.position = t.position + v * dt;

                Vector3 w = angularVelocity * (1f / (1f + angularDamping * dt));
                if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                angularVelocity = w;
                float speed = w.magnitude;
                if (speed > 1e-6f)
                {
                    t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * t.rotation;
                }
                // Terrain is the only thing a body touches in this stub. The body is lifted so its
                // lowest collider sits on the highest terrain under its position, and only its
                // downward velocity is zeroed. In Unity, bodies collide with every non-trigger
                // collider, and contact also changes their sideways and angular motion.
                RestOnGround(ref v);
                linearVelocity = v;
            }
            m_force = Vector3.zero;
            m_acceleration = Vector3.zero;
        }

        private void RestOnGround(ref Vector3 v)
        {
            Transform t = transform;
            Vector3 p = t.position;
            float ground = float.NegativeInfinity;
            foreach (Collider col in Physics.s_colliders)
            {
                TerrainCollider tc = col as TerrainCollider;
                if (tc != null && Physics.Usable(tc))
                {
                    ground = Math.Max(ground, tc.Height(p.x, p.z));
                }
            }
            if (float.IsNegativeInfinity(ground) || float.IsNaN(ground))
            {
                return;
            }
            float lowest = p.y;
            foreach (Collider col in m_gameObject.GetComponentsInChildren<Collider>())
            {
                if (col.enabled && !col.isTrigger && !(col is TerrainCollider) && ReferenceEquals(col.attachedRigidbody, this))
                {
                    lowest = Math.Min(lowest, col.bounds.min.y);
                }
            }
            float lift = ground - lowest;
            if (lift > 0f)
            {
                t.position = new Vector3(p.x, p.y + lift, p.z);
                if (v.y < 0f)
                {
                    v.y = 0f;
                }
            }
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        private static readonly HashSet<long> s_ignored = new HashSet<long>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void ResetState()
        {
            s_colliders.Clear();
            s_bodies.Clear();
            s_ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in s_bodies.ToArray())
            {
                if (!rb.m_destroyed && rb.m_gameObject.activeInHierarchy)
                {
                    rb.Integrate(dt);
                }
            }
        }

        internal static bool Usable(Collider c)
        {
            return !c.m_destroyed && c.enabled && c.m_gameObject.activeInHierarchy;
        }

        private static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!Usable(c))
            {
                return false;
            }
            if ((layerMask & (1 << c.m_gameObject.m_layer)) == 0)
            {
                return false;
            }
            return !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        }

        // Transforms are always current: nothing to sync.
        public static void SyncTransforms()
        {
        }

        // Bodies do not collide with each other here; the pair is only remembered.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null))
            {
                return;
            }
            int a = Math.Min(collider1.GetInstanceID(), collider2.GetInstanceID());
            int b = Math.Max(collider1.GetInstanceID(), collider2.GetInstanceID());
            long key = ((long)a << 32) ^ (uint)b;
            if (ignore)
            {
                s_ignored.Add(key);
            }
            else
            {
                s_ignored.Remove(key);
            }
        }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default(RaycastHit);
            if (hits.Count == 0)
            {
                return false;
            }
            int best = 0;
            for (int i = 1; i < hits.Count; i++)
            {
                if (hits[i].distance < hits[best].distance)
                {
                    best = i;
                }
            }
            hitInfo = hits[best];
            return true;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || !(maxDistance > 0f))
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in s_colliders.ToArray())
            {
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                float t;
                Vector3 n;
                if (c.Raycast(origin, dir, maxDistance, out t, out n) && t <= maxDistance)
                {
                    RaycastHit h = new RaycastHit();
                    h.collider = c;
                    h.distance = t;
                    h.point = origin + dir * t;
                    h.normal = n;
                    hits.Add(h);
                }
            }
            return hits;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = found[i];
            }
            return n;
        }

        // ---- sweeps ----

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // A capsule (core [a, b], radius r) moved along dir, sampled every r/2 (at most 300 samples), the first touch
        // refined by bisection. Colliders touched at the start report distance 0, point zero, normal against the sweep.
        private static List<RaycastHit> Sweep(Vector3 a, Vector3 b, float r, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            // An infinite maxDistance is cut to 1000 units here, so nothing farther away is found.
            // In Unity an infinite sweep reaches colliders at any distance.
            float dist = float.IsInfinity(maxDistance) ? 1000f : maxDistance;
            r = Math.Max(r, 0f);
            float step = Math.Max(Math.Max(r * 0.5f, 0.02f), dist / 300f);
            Vector3 mid = (a + b) * 0.5f + dir * (dist * 0.5f);
            float reach = (b - a).magnitude * 0.5f + dist * 0.5f + r;
            foreach (Collider c in s_colliders.ToArray())
            {
                if (!Passes(c, layerMask, q))
                {
                    continue;
                }
                if (!(c is TerrainCollider))
                {
                    // Coarse cull with the collider's bounds.
                    Bounds bb = c.bounds;
                    if ((bb.ClosestPoint(mid) - mid).magnitude > reach)
                    {
                        continue;
                    }
                }
                if (c.Overlaps(a, b, r))
                {
                    RaycastHit start = new RaycastHit();
                    start.collider = c;
                    start.distance = 0f;
                    start.point = Vector3.zero;
                    start.normal = -dir;
                    hits.Add(start);
                    continue;
                }
                float prev = 0f;
                for (int i = 1; i <= 300; i++)
                {
                    float t = Math.Min(i * step, dist);
                    if (c.Overlaps(a + dir * t, b + dir * t, r))
                    {
                        float lo = prev;
                        float hi = t;
                        for (int k = 0; k < 16; k++)
                        {
                            float m = (lo + hi) * 0.5f;
                            if (c.Overlaps(a + dir * m, b + dir * m, r))
                            {
                                hi = m;
                            }
                            else
                            {
                                lo = m;
                            }
                        }
                        Vector3 point;
                        Vector3 normal;
                        c.Contact(a + dir * hi, b + dir * hi, dir, out point, out normal);
                        RaycastHit h = new RaycastHit();
                        h.collider = c;
                        h.distance = hi;
                        h.point = point;
                        h.normal = normal;
                        hits.Add(h);
                        break;
                    }
                    if (t >= dist)
                    {
                        break;
                    }
                    prev = t;
                }
            }
            return hits;
        }

        // ---- overlaps and checks ----

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(OverlapAll(position, position, radius, layerMask, queryTriggerInteraction, false), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(OverlapAll(point0, point1, radius, layerMask, queryTriggerInteraction, false), results);
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapAll(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;
        }

        private static List<Collider> OverlapAll(Vector3 a, Vector3 b, float r, int layerMask, QueryTriggerInteraction q,
            bool firstOnly)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in s_colliders.ToArray())
            {
                if (Passes(c, layerMask, q) && c.Overlaps(a, b, r))
                {
                    found.Add(c);
                    if (firstOnly)
                    {
                        break;
                    }
                }
            }
            return found;
        }
    }

    // Closest-point geometry for the queries.
    internal static class Geo
    {
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f)
            {
                return a;
            }
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * t;
        }

        internal static float PointSegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            return (p - ClosestOnSegment(p, a, b)).magnitude;
        }

        // Distance from p to a rounded segment (sphere when a == b), 0 inside; closest point on its surface or p.
        internal static float RoundDistance(Vector3 p, Vector3 a, Vector3 b, float r, out Vector3 closest)
        {
            Vector3 q = ClosestOnSegment(p, a, b);
            Vector3 d = p - q;
            float len = d.magnitude;
            if (len <= r)
            {
                closest = p;
                return 0f;
            }
            closest = q + d * (r / len);
            return len - r;
        }

        // Closest points between segments [p1, q1] and [p2, q2]; returns their distance.
        internal static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            float s;
            float t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                c1 = p1;
                c2 = p2;
                return (c1 - c2).magnitude;
            }
            if (a <= 1e-12f)
            {
                s = 0f;
                t = Math.Clamp(f / e, 0f, 1f);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > 1e-12f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Math.Clamp(-c / a, 0f, 1f);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Math.Clamp((b - c) / a, 0f, 1f);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).magnitude;
        }

        // Distance from segment [a, b] to a collider's solid, by alternating closest points (converges: both are convex).
        internal static float SegmentDistance(Vector3 a, Vector3 b, Collider c, out Vector3 onSegment, out Vector3 onCollider)
        {
            Vector3 p = (a + b) * 0.5f;
            float d = c.Distance(p, out onCollider);
            for (int i = 0; i < 12 && d > 0f; i++)
            {
                Vector3 next = ClosestOnSegment(onCollider, a, b);
                if ((next - p).sqrMagnitude < 1e-10f)
                {
                    break;
                }
                p = next;
                d = c.Distance(p, out onCollider);
            }
            onSegment = p;
            return d;
        }

        // Ray against a rounded segment (capsule; sphere when a == b). Hits only from outside, 0 <= t <= maxDistance.
        internal static bool RayCapsule(Vector3 ro, Vector3 rd, Vector3 pa, Vector3 pb, float r, float maxDistance,
            out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 ba = pb - pa;
            Vector3 oa = ro - pa;
            float baba = Vector3.Dot(ba, ba);
            float best = float.PositiveInfinity;
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, rd);
                float baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(rd, oa);
                float oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float tt = (-qb - (float)Math.Sqrt(h)) / qa;
                    float y = baoa + tt * bard;
                    if (y > 0f && y < baba && tt >= 0f)
                    {
                        best = tt;
                    }
                }
            }
            float ts;
            if (RaySphere(ro, rd, pa, r, out ts) && ts < best)
            {
                best = ts;
            }
            if (baba > 1e-12f && RaySphere(ro, rd, pb, r, out ts) && ts < best)
            {
                best = ts;
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance)
            {
                return false;
            }
            // From inside the capsule nothing is hit.
            if (PointSegmentDistance(ro, pa, pb) < r)
            {
                return false;
            }
            t = best;
            Vector3 p = ro + rd * t;
            Vector3 n = p - ClosestOnSegment(p, pa, pb);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -rd;
            return true;
        }

        private static bool RaySphere(Vector3 ro, Vector3 rd, Vector3 c, float r, out float t)
        {
            Vector3 oc = ro - c;
            float b = Vector3.Dot(oc, rd);
            float cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            t = 0f;
            if (h < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(h);
            return t >= 0f;
        }
    }
}
