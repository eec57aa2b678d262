// Stand-in for the Unity engine's physics queries (PhysicsModule): rays, sphere casts and overlaps
// against sphere, capsule and box colliders by layer mask. Boxes are axis aligned. Nothing is
// simulated; bodies move through their own code (the game's CharacterMotor stand-in).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Vector3 ClosestPoint(Vector3 p);
        protected float Scale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c; float r = radius * Scale;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
    }
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            Vector3 a = transform.TransformPoint(center - axis * half), b = transform.TransformPoint(center + axis * half);
            Vector3 ab = b - a; float t = ab.sqrMagnitude < 1e-8f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            Vector3 q = a + ab * t, d = p - q; float r = radius * Scale;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), h = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            h = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z));
            return new Vector3(Mathf.Clamp(p.x, c.x - h.x, c.x + h.x), Mathf.Clamp(p.y, c.y - h.y, c.y + h.y), Mathf.Clamp(p.z, c.z - h.z, c.z + h.z));
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1;
        public bool useGravity = true, isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
    }

    public static class Physics
    {
        /// <summary>
        /// Thirty units down here; Unity's default gravity is 9.81 down.
        /// </summary>
        public static Vector3 gravity = new Vector3(0, -30f, 0);

        /// <summary>
        /// UseGlobal counts as Collide here; Unity reads Physics.queriesHitTriggers instead, which
        /// defaults to true.
        /// </summary>
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Engine.Colliders().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & mask) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static float Gap(Collider c, Vector3 p) => (p - c.ClosestPoint(p)).magnitude;

        /// <summary>First distance along the ray at which a sphere of the given radius touches the collider; the gap is convex along the ray.</summary>
        static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            float lo = 0, hi = max;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Gap(c, origin + dir * m1) <= Gap(c, origin + dir * m2)) hi = m2; else lo = m1;
            }
            float best = (lo + hi) * 0.5f;
            if (Gap(c, origin + dir * best) > radius + 1e-4f) return false;
            float a = 0, b = best;
            // A collider the sphere already touches at the origin is a hit at distance 0 with its
            // closest point, so SphereCast, Raycast and Linecast report it too; Unity's single
            // casts skip colliders they start inside, and its SphereCastAll gives such hits a zero
            // point.
            if (Gap(c, origin) <= radius) b = 0;
            else for (int i = 0; i < 40; i++) { float m = (a + b) * 0.5f; if (Gap(c, origin + dir * m) <= radius) b = m; else a = m; }
            Vector3 at = origin + dir * b, p = c.ClosestPoint(at);
            Vector3 n = (at - p).sqrMagnitude > 1e-10f ? (at - p).normalized : -dir;
            hit = new RaycastHit { point = p, normal = n, distance = b, collider = c };
            return true;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q)) if (Cast(c, origin, direction, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) => SphereCastAll(ray.origin, 0f, ray.direction, maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] all = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) => SphereCast(ray.origin, 0f, ray.direction, out hit, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) => Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] all = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(c => Gap(c, position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = b - a; float len = d.magnitude;
            if (len < 1e-5f) return OverlapSphere(a, radius, layerMask, q);
            return Candidates(layerMask, q).Where(c => Cast(c, a, d / len, radius, len, out _)).ToArray();
        }
    }
}
