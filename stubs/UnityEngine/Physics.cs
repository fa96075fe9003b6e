// Stand-in for Unity's physics queries: Box/Sphere/Capsule colliders (MeshCollider as its mesh bounds) in their
// transforms' space, rays, sphere casts, capsule overlap and penetration. Nothing moves bodies; contacts come from the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, sphere-cast, overlap and penetration queries. Each query tests every usable
    /// collider in the live object list that passes the layer mask and the trigger setting. Box,
    /// sphere and capsule shapes are solved in the collider's local space and mapped back through
    /// its transform. Sphere casts and capsule checks search numerically along the path, using the
    /// distance to each collider's closest point. Nothing moves rigidbodies; collisions are built
    /// by the host.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; internal Collider m_Collider;
        public Collider collider => m_Collider;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 velocity;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal abstract bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 n);
        internal abstract Vector3 LocalClosest(Vector3 p);
        internal abstract Bounds LocalBounds { get; }
        internal bool Usable => enabled && !destroyed && gameObject.activeInHierarchy && gameObject.scene.isLoaded;
        public Bounds bounds => transform.WorldBounds(LocalBounds);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Transform t = transform;
            Vector3 lo = t.InverseTransformPoint(ray.origin), ld = t.InverseTransformPoint(ray.origin + ray.direction) - lo;
            float scale = ld.magnitude; if (scale < 1e-9f) return false;
            float lt; Vector3 ln;
            if (!LocalRay(lo, ld / scale, out lt, out ln) || lt < 0) return false;
            float d = lt / scale; if (d > maxDistance) return false;
            Vector3 s = t.lossyScale;
            hit.distance = d; hit.point = ray.origin + ray.direction * d; hit.m_Collider = this;
            hit.normal = t.TransformDirection(new Vector3(ln.x / Nz(s.x), ln.y / Nz(s.y), ln.z / Nz(s.z))).normalized;
            return true;
        }
        static float Nz(float v) => Math.Abs(v) < 1e-9f ? 1e-9f : v;
        public Vector3 ClosestPoint(Vector3 position) => transform.TransformPoint(LocalClosest(transform.InverseTransformPoint(position)));
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
        internal override Vector3 LocalClosest(Vector3 p) => LocalBounds.ClosestPoint(p);
        internal override bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 n) => BoxRay(LocalBounds, o, d, out t, out n);
        internal static bool BoxRay(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; n = Vector3.zero; t = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0 || axis < 0) return false;
            t = tmin; n[axis] = d[axis] > 0 ? -1 : 1; return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
        internal override Vector3 LocalClosest(Vector3 p) { Vector3 v = p - center; return v.magnitude <= radius ? p : center + v.normalized * radius; }
        internal override bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 oc = o - center; float b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - radius * radius, h = b * b - c;
            t = 0; n = Vector3.zero; if (c < 0 || h < 0) return false;
            t = -b - (float)Math.Sqrt(h); if (t < 0) return false;
            n = (o + d * t - center).normalized; return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = Vector3.zero; axis[direction] = 1;
            float half = Math.Max(0, height * 0.5f - radius);
            a = center - axis * half; b = center + axis * half;
        }
        internal override Bounds LocalBounds { get { Vector3 s = Vector3.one * radius * 2; s[direction] = Math.Max(height, radius * 2); return new Bounds(center, s); } }
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { Vector3 ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        internal override Vector3 LocalClosest(Vector3 p) { Segment(out Vector3 a, out Vector3 b); Vector3 q = OnSegment(a, b, p), v = p - q; return v.magnitude <= radius ? p : q + v.normalized * radius; }
        internal override bool LocalRay(Vector3 ro, Vector3 rd, out float t, out Vector3 n)
        {
            Segment(out Vector3 pa, out Vector3 pb); t = 0; n = Vector3.zero;
            if ((OnSegment(pa, pb, ro) - ro).sqrMagnitude < radius * radius) return false;
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - radius * radius * baba, h = b * b - a * c;
            t = -1;
            if (h >= 0 && Math.Abs(a) > 1e-12f)
            {
                float tc = (-b - (float)Math.Sqrt(h)) / a, y = baoa + tc * bard;
                if (y > 0 && y < baba) t = tc;
            }
            if (t < 0)
            {
                float best = -1;
                foreach (Vector3 cap in new[] { pa, pb })
                {
                    Vector3 oc = ro - cap; float bb = Vector3.Dot(rd, oc), cc = oc.sqrMagnitude - radius * radius, hh = bb * bb - cc;
                    if (hh < 0) continue; float tt = -bb - (float)Math.Sqrt(hh);
                    if (tt >= 0 && (best < 0 || tt < best)) best = tt;
                }
                t = best;
            }
            if (t < 0) return false;
            Vector3 p = ro + rd * t; n = (p - OnSegment(pa, pb, p)).normalized; return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : new Bounds();
        internal override Vector3 LocalClosest(Vector3 p) => LocalBounds.ClosestPoint(p);
        /// <summary>
        /// Rays here test only the mesh's bounding box, so a MeshCollider is hit, overlapped and
        /// measured as that box. Unity tests the mesh's triangles instead.
        /// </summary>
        internal override bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0; n = Vector3.zero; return sharedMesh && BoxCollider.BoxRay(LocalBounds, o, d, out t, out n); }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal; public float separation;
        public Collider thisCollider, otherCollider;
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider) { this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider; separation = 0; }
    }

    /// <summary>A contact as the physics engine reports it to OnCollisionEnter/Stay; the host builds it when bodies touch.</summary>
    public class Collision
    {
        readonly ContactPoint[] m_Contacts;
        public Collision(Collider collider, ContactPoint[] contacts, Vector3 relativeVelocity, Vector3 impulse) { this.collider = collider; m_Contacts = contacts ?? new ContactPoint[0]; this.relativeVelocity = relativeVelocity; this.impulse = impulse; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int i) => m_Contacts[i];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers = true;
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (Object o in Object.Live.ToArray())
                if (o is Collider c && c.Usable && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0) yield return c;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>(); Ray ray = new Ray(origin, direction);
            if (ray.direction.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, q)) if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default(RaycastHit); bool any = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, q)) if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) => Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) => Raycast(origin, direction, out hit, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit) => Raycast(origin, direction, out hit, float.PositiveInfinity);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Raycast(ray.origin, ray.direction, out hit, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray.origin, ray.direction, out hit);

        // Distance from a segment to a convex collider is convex along the segment, so a ternary search finds its minimum.
        internal static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (c.Distance(Vector3.Lerp(a, b, m1)) <= c.Distance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            onSegment = Vector3.Lerp(a, b, (lo + hi) / 2); return c.Distance(onSegment);
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidates(layerMask, q)) if (SegmentDistance(c, start, end, out Vector3 _) <= radius) return true;
            return false;
        }
        public static Collider[] OverlapSphere(Vector3 p, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>(); foreach (Collider c in Candidates(layerMask, q)) if (c.Distance(p) <= radius) r.Add(c); return r.ToArray();
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default(RaycastHit); Vector3 d = direction.normalized; bool any = false;
            // An infinite maxDistance is cut to 1000 units in this stub, whereas Unity sweeps
            // without that limit.
            if (float.IsInfinity(maxDistance)) maxDistance = 1000f;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (c.Distance(origin) <= radius) continue;
                float lo = 0, hi = maxDistance;
                if (c.Distance(origin + d * hi) > radius && SegmentDistance(c, origin, origin + d * hi, out Vector3 near) > radius) continue;
                for (float s = 0; s <= maxDistance; s += radius * 0.5f) if (c.Distance(origin + d * s) <= radius) { hi = s; break; } else lo = s;
                for (int i = 0; i < 40; i++) { float m = (lo + hi) / 2; if (c.Distance(origin + d * m) <= radius) hi = m; else lo = m; }
                if (any && hi >= hit.distance) continue;
                Vector3 centre = origin + d * hi, p = c.ClosestPoint(centre);
                hit = new RaycastHit { distance = hi, point = p, normal = (centre - p).normalized, m_Collider = c }; any = true;
            }
            return any;
        }
        /// <summary>
        /// This stub ignores positionA, rotationA, positionB and rotationB and uses both colliders'
        /// current transforms, whereas Unity places the colliders at the given poses. A first
        /// collider other than a capsule or sphere throws here, where Unity accepts any collider.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            Vector3 a, b; float radius;
            if (colliderA is CapsuleCollider cap) { cap.Segment(out a, out b); a = cap.transform.TransformPoint(a); b = cap.transform.TransformPoint(b); radius = cap.radius * Math.Max(Math.Abs(cap.transform.lossyScale.x), Math.Abs(cap.transform.lossyScale.z)); }
            else if (colliderA is SphereCollider sph) { a = b = sph.transform.TransformPoint(sph.center); radius = sph.radius * Math.Abs(sph.transform.lossyScale.x); }
            else throw new NotSupportedException("ComputePenetration stand-in: the first collider must be a capsule or sphere.");
            float d = SegmentDistance(colliderB, a, b, out Vector3 onSegment);
            if (d >= radius) return false;
            Vector3 surface = colliderB.ClosestPoint(onSegment);
            direction = d > 1e-5f ? (onSegment - surface).normalized : (onSegment - colliderB.bounds.center).normalized;
            distance = radius - d; return true;
        }
    }
}
