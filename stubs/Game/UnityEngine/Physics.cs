// Stand-in for Unity's physics queries: Collider, BoxCollider, MeshCollider, Ray, RaycastHit and the
// Physics ray and box queries. There is no simulation; the queries test the scene's enabled colliders
// on active objects where they stand now: a box collider is an oriented box (through its transform's
// full matrix), a mesh collider is hit by rays on its front-facing triangles and overlaps by its
// mesh's box. Layer masks and trigger filtering work as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
        public override string ToString() => "Origin: " + origin + ", Dir: " + _direction;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider?.transform;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The world-space box round the collider.</summary>
        public Bounds bounds => LocalBox(out Bounds b) ? new Affine(transform.localToWorldMatrix).Box(b) : new Bounds(transform.position, Vector3.zero);

        /// <summary>The box the shape fills in the transform's own space; false when it has no shape.</summary>
        internal virtual bool LocalBox(out Bounds box) { box = default; return false; }

        /// <summary>Where a ray, given in the transform's own space, first enters the shape from outside: its t and local normal.</summary>
        internal virtual bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            if (!LocalBox(out Bounds b)) return false;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    float s = d[i] > 0f ? -1f : 1f;
                    normal = i == 0 ? new Vector3(s, 0f, 0f) : i == 1 ? new Vector3(0f, s, 0f) : new Vector3(0f, 0f, s);
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A ray that starts inside the shape does not hit it, as in Unity.
            if (near < 0f) return false;
            t = near;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>Added to an object with a mesh, the box fits the mesh, as in Unity.</summary>
        internal override void Awake()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            if (m != null) { center = m.bounds.center; size = m.bounds.size; }
        }

        internal override bool LocalBox(out Bounds box) { box = new Bounds(center, size); return true; }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>Added to an object with a mesh, the collider takes that mesh, as in Unity.</summary>
        internal override void Awake() => sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;

        internal override bool LocalBox(out Bounds box)
        {
            box = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null && sharedMesh.vertexCount > 0;
        }

        /// <summary>The nearest front-facing triangle the ray crosses (the mesh's box when convex).</summary>
        internal override bool LocalRay(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = default;
            if (convex || sharedMesh == null) return base.LocalRay(o, d, out t, out normal);
            Vector3[] v = sharedMesh.m_Vertices;
            foreach (int[] tris in sharedMesh.m_Subs)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                    Vector3 n = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(n, d) >= 0f) continue;
                    Vector3 p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    if (Math.Abs(det) < 1e-12f) continue;
                    Vector3 s = o - a;
                    float u = Vector3.Dot(s, p) / det;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(s, e1);
                    float w = Vector3.Dot(d, q) / det;
                    if (w < 0f || u + w > 1f) continue;
                    float at = Vector3.Dot(e2, q) / det;
                    if (at >= 0f && at < t) { t = at; normal = n; }
                }
            return !float.IsPositiveInfinity(t);
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (Collider c in Object.Find<Collider>(false))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        /// <summary>Every collider the ray enters within maxDistance, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Matrix4x4 m = c.transform.localToWorldMatrix;
                var local = new Affine(m.inverse);
                if (!c.LocalRay(local.Point(ray.origin), local.Vector(ray.direction), out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, point = ray.GetPoint(t), normal = new Affine(m).Normal(n) });
            }
            return hits.ToArray();
        }

        /// <summary>Every collider that overlaps the oriented box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] qa = { orientation * new Vector3(halfExtents.x, 0f, 0f), orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z) };
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!c.LocalBox(out Bounds b)) continue;
                var a = new Affine(c.transform.localToWorldMatrix);
                Vector3 e = b.extents;
                Vector3[] ca = { a.X * e.x, a.Y * e.y, a.Z * e.z };
                if (Overlap(center, qa, a.Point(b.center), ca)) found.Add(c);
            }
            return found.ToArray();
        }

        /// <summary>Separating-axis test of two boxes, each a centre and three half-edge vectors (which may be skewed).</summary>
        static bool Overlap(Vector3 c1, Vector3[] h1, Vector3 c2, Vector3[] h2)
        {
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++)
            {
                axes.Add(Vector3.Cross(h1[(i + 1) % 3], h1[(i + 2) % 3]));
                axes.Add(Vector3.Cross(h2[(i + 1) % 3], h2[(i + 2) % 3]));
                for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(h1[i], h2[j]));
            }
            axes.Add(Vector3.right); axes.Add(Vector3.up); axes.Add(Vector3.forward);
            Vector3 d = c2 - c1;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-12f) continue;
                Vector3 l = axis.normalized;
                float r1 = 0f, r2 = 0f;
                for (int i = 0; i < 3; i++) { r1 += Math.Abs(Vector3.Dot(h1[i], l)); r2 += Math.Abs(Vector3.Dot(h2[i], l)); }
                if (Math.Abs(Vector3.Dot(d, l)) > r1 + r2 + 1e-6f) return false;
            }
            return true;
        }
    }
}
