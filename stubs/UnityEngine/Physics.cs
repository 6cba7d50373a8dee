// Stand-in for Unity's physics queries: no simulation. Rays, lines and spheres are tested against the
// enabled colliders of active objects with simple real geometry: a box (BoxCollider; a MeshCollider uses
// its mesh's bounds as a box), a sphere, a capsule, or a terrain's height field, all in world space through
// the collider's transform. Layer masks and trigger rules are honoured; a ray starting inside a shape
// does not hit it (as in Unity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>Layers by a fixed table: Unity's built-in ones and the game's Interactable layer.</summary>
    public partial struct LayerMask
    {
        private static readonly string[] Names = BuildNames();
        private static string[] BuildNames()
        {
            var names = new string[32];
            // Layer names come from this fixed table, unlike Unity, which reads them from the
            // project's layer settings; an index left unfilled here gets "" from LayerToName, and
            // a name not in the table gets -1 from NameToLayer.
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[6] = "Interactable";
            return names;
        }

        private int _mask;
        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal bool Live => enabled && !Destroyed && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>Distance along the (unit) ray to where it enters this shape; false when it misses or starts inside.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal) { distance = 0f; normal = Vector3.zero; return false; }
        /// <summary>The point of this shape nearest to p (p itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        internal virtual Bounds WorldBounds => new Bounds(transform.position, Vector3.zero);


        // A box in the transform's local space (scale included).
        internal bool CastBox(Vector3 center, Vector3 size, Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformVector(dir);
            Vector3 s = Abs(t.lossyScale);
            // For a sphere cast the box is grown by the radius along each local axis, so near its
            // edges and corners the hit comes earlier than in Unity, which sweeps a true sphere
            // and so rounds those corners.
            Vector3 half = size * 0.5f + new Vector3(Div(inflate, s.x), Div(inflate, s.y), Div(inflate, s.z));
            Vector3 lo = center - half, hi = center + half;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float n1 = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; n1 = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; side = n1; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || axis < 0) return false; // missed, or started inside
            distance = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = side;
            normal = t.rotation * new Vector3(Div(ln.x, s.x), Div(ln.y, s.y), Div(ln.z, s.z)).normalized;
            normal = normal.normalized;
            return true;
        }
        internal Vector3 ClosestOnBox(Vector3 center, Vector3 size, Vector3 p)
        {
            Transform t = transform;
            Vector3 l = t.InverseTransformPoint(p), half = size * 0.5f;
            Vector3 c = Vector3.Max(center - half, Vector3.Min(center + half, l));
            return t.TransformPoint(c);
        }
        internal Bounds BoxBounds(Vector3 center, Vector3 size) => Renderer.TransformBounds(transform, new Bounds(center, size));

        internal static bool CastSphere(Vector3 c, float r, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false; // inside
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            normal = (origin + dir * distance - c).normalized;
            return true;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void OnAttached()
        {
            // Fits the object's mesh, as Unity does when the collider is added.
            MeshFilter f = gameObject.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) { center = f.sharedMesh.bounds.center; size = f.sharedMesh.bounds.size; }
        }
        internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal) => CastBox(center, size, origin, dir, inflate, out distance, out normal);
        public override Vector3 ClosestPoint(Vector3 position) => ClosestOnBox(center, size, position);
        internal override Bounds WorldBounds => BoxBounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void OnAttached()
        {
            MeshFilter f = gameObject.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) { Bounds b = f.sharedMesh.bounds; center = b.center; radius = Mathf.Max(b.extents.x, b.extents.y, b.extents.z); }
        }
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = Abs(transform.lossyScale); return radius * Mathf.Max(s.x, s.y, s.z); } }
        internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal) => CastSphere(WorldCenter, WorldRadius + inflate, origin, dir, out distance, out normal);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
        internal override Bounds WorldBounds { get { float r = WorldRadius; return new Bounds(WorldCenter, Vector3.one * 2f * r); } }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0: X, 1: Y, 2: Z.</summary>
        public int direction { get; set; } = 1;
        internal override void OnAttached()
        {
            MeshFilter f = gameObject.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null)
            {
                Bounds b = f.sharedMesh.bounds;
                center = b.center; height = b.size.y; radius = Mathf.Max(b.extents.x, b.extents.z);
            }
        }

        /// <summary>The capsule's inner segment and radius in world space.</summary>
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            r = radius * across;
            float half = Mathf.Max(0f, height * 0.5f * along - r);
            Vector3 c = transform.TransformPoint(center), w = (transform.rotation * axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Segment(out Vector3 a, out Vector3 b, out float r);
            r += inflate;
            if ((origin - ClosestOnSegment(a, b, origin)).sqrMagnitude <= r * r) return false; // inside
            bool found = false;
            float best = float.PositiveInfinity;
            // The body: a cylinder around the segment.
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1E-6f)
            {
                Vector3 w = axis / len, m = origin - a;
                Vector3 dp = dir - w * Vector3.Dot(dir, w), mp = m - w * Vector3.Dot(m, w);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1E-12f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + dir * t, w);
                    if (t >= 0f && along >= 0f && along <= len) { best = t; found = true; }
                }
            }
            // The two end caps.
            foreach (Vector3 end in new[] { a, b })
                if (CastSphere(end, r, origin, dir, out float t, out _) && t < best) { best = t; found = true; }
            if (!found) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 c = ClosestOnSegment(a, b, position), d = position - c;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
        internal override Bounds WorldBounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var bounds = new Bounds(a, Vector3.one * 2f * r);
                bounds.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
                return bounds;
            }
        }
    }

    /// <summary>Tested as the box of its mesh's bounds.</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override void OnAttached()
        {
            MeshFilter f = gameObject.GetComponent<MeshFilter>();
            if (f != null) sharedMesh = f.sharedMesh;
        }
        internal override bool Cast(Vector3 origin, Vector3 dir, float inflate, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            // Only the mesh's bounding box is tested, unlike Unity, which tests the mesh's
            // triangles; a ray through an empty corner of the bounds still hits here.
            return sharedMesh != null && CastBox(sharedMesh.bounds.center, sharedMesh.bounds.size, origin, dir, inflate, out distance, out normal);
        }
        public override Vector3 ClosestPoint(Vector3 position) => sharedMesh != null ? ClosestOnBox(sharedMesh.bounds.center, sharedMesh.bounds.size, position) : position;
        internal override Bounds WorldBounds => sharedMesh != null ? BoxBounds(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds;
    }

    /// <summary>Nothing is simulated.</summary>
    public partial class Rigidbody : Component { }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            // Each query reads the current transforms and colliders directly, so a moved object is
            // hit at its new place at once, unlike Unity, where transform changes reach queries
            // only after a simulation step or a transform sync unless auto-sync is on.
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.Destroyed || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.Components.ToArray())
                    if (c is Collider col && col.Live && (triggers || !col.isTrigger)) yield return col;
            }
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Candidates(layerMask, query))
                if (c.Cast(origin, dir, radius, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * d - n * radius, normal = n, distance = d, collider = c });
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>Nothing is simulated; kept for the calls that ask for a sync.</summary>
    }
}
