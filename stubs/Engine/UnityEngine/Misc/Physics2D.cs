// Stand-in for Unity's 2D physics: collider shapes, rigidbodies moved by velocity, queries and trigger/collision messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }
    public enum ForceMode2D { Force, Impulse }

    public struct LayerMask
    {
        /// <summary>
        /// Only these names are known at start, whereas Unity reads layer names from the project's
        /// tag manager settings.
        /// </summary>
        static readonly Dictionary<string, int> named = new Dictionary<string, int> { { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "Player", 9 }, { "Enemies", 13 } };
        [SerializeField] int m_Bits;
        public int value { get => m_Bits; set => m_Bits = value; }
        public static implicit operator int(LayerMask m) => m.m_Bits;
        public static implicit operator LayerMask(int v) => new LayerMask { m_Bits = v };
        public static int NameToLayer(string n)
        {
            if (string.IsNullOrEmpty(n)) return -1;
            if (named.TryGetValue(n, out int l)) return l;
            // An unknown name is given the first free layer from 6 upward and remembered, unlike
            // Unity, which returns -1 for any name not defined.
            for (l = 6; l < 32; l++) if (!named.ContainsValue(l)) { named[n] = l; return l; }
            return -1;
        }
        public static string LayerToName(int layer) => named.FirstOrDefault(kv => kv.Value == layer).Key ?? "";
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    sealed class Shape
    {
        public bool circle, closed; public Vector2 c; public float r; public Vector2[] v;
        static Vector2 OnSeg(Vector2 a, Vector2 b, Vector2 p) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / l); }
        int Segs => v.Length < 2 ? v.Length : closed ? v.Length : v.Length - 1;
        Vector2 A(int i) => v[i]; Vector2 B(int i) => v[(i + 1) % v.Length];
        public float Dist(Vector2 p, out Vector2 q)
        {
            if (circle) { q = c; return (p - c).magnitude; }
            float best = float.MaxValue; q = v.Length > 0 ? v[0] : c;
            if (v.Length == 1) return (p - q).magnitude;
            for (int i = 0; i < Segs; i++) { var s = OnSeg(A(i), B(i), p); float d = (p - s).magnitude; if (d < best) { best = d; q = s; } }
            return best;
        }
        bool Inside(Vector2 p)
        {
            if (!closed || v.Length < 3) return false;
            bool inside = false;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
                if ((v[i].y > p.y) != (v[j].y > p.y) && p.x < (v[j].x - v[i].x) * (p.y - v[i].y) / (v[j].y - v[i].y) + v[i].x) inside = !inside;
            return inside;
        }
        public bool Contains(Vector2 p, float extra = 0f) => Inside(p) || Dist(p, out _) <= r + extra;
        public Vector2 Closest(Vector2 p) { if (Contains(p)) return p; Dist(p, out var q); return q + (p - q).normalized * r; }
        public Bounds Aabb(float z)
        {
            Vector2 mn, mx; if (circle) { mn = mx = c; } else { mn = mx = v.Length > 0 ? v[0] : c; foreach (var p in v) { mn = Vector2.Min(mn, p); mx = Vector2.Max(mx, p); } }
            var b = new Bounds(); b.SetMinMax(new Vector3(mn.x - r, mn.y - r, z), new Vector3(mx.x + r, mx.y + r, z)); return b;
        }
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        static bool Cut(Vector2 a, Vector2 b, Vector2 p, Vector2 q)
        {
            float d1 = Cross(b - a, p - a), d2 = Cross(b - a, q - a), d3 = Cross(q - p, a - p), d4 = Cross(q - p, b - p);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }
        public bool Overlaps(Shape o)
        {
            if (circle && o.circle) return (c - o.c).magnitude <= r + o.r;
            if (circle) return o.Inside(c) || o.Dist(c, out _) <= r + o.r;
            if (o.circle) return o.Overlaps(this);
            if (v.Length > 0 && o.Inside(v[0]) || o.v.Length > 0 && Inside(o.v[0])) return true;
            float lim = r + o.r;
            if (Segs == 0 || o.Segs == 0) return v.Length > 0 ? o.Dist(v[0], out _) <= lim : o.v.Length > 0 && Dist(o.v[0], out _) <= lim;
            for (int i = 0; i < Segs; i++)
                for (int j = 0; j < o.Segs; j++)
                {
                    Vector2 a = A(i), b = B(i), p = o.A(j), q = o.B(j);
                    if (Cut(a, b, p, q) || (OnSeg(p, q, a) - a).magnitude <= lim || (OnSeg(p, q, b) - b).magnitude <= lim || (OnSeg(a, b, p) - p).magnitude <= lim || (OnSeg(a, b, q) - q).magnitude <= lim) return true;
                }
            return false;
        }
        static bool RayCircle(Vector2 o, Vector2 d, Vector2 c, float r, ref float t, ref Vector2 n)
        {
            var m = o - c; float b = Vector2.Dot(m, d), k = m.sqrMagnitude - r * r, disc = b * b - k;
            if (disc < 0f) return false;
            float h = -b - Mathf.Sqrt(disc); if (h < 0f || h >= t) return false;
            t = h; n = (o + d * h - c).normalized; return true;
        }
        static bool RaySeg(Vector2 o, Vector2 d, Vector2 a, Vector2 b, ref float t, ref Vector2 n)
        {
            var e = b - a; float den = Cross(d, e); if (Mathf.Abs(den) < 1E-9f) return false;
            float h = Cross(a - o, e) / den, u = Cross(a - o, d) / den;
            if (h < 0f || h >= t || u < 0f || u > 1f) return false;
            t = h; n = new Vector2(-e.y, e.x).normalized; if (Vector2.Dot(n, d) > 0f) n = -n; return true;
        }
        public bool Ray(Vector2 o, Vector2 d, float extra, out float t, out Vector2 n)
        {
            t = float.MaxValue; n = -d;
            if (Contains(o, extra)) { t = 0f; return true; }
            float rr = r + extra; bool hit = false;
            if (circle) return RayCircle(o, d, c, rr, ref t, ref n);
            if (v.Length == 1) return RayCircle(o, d, v[0], rr, ref t, ref n);
            for (int i = 0; i < Segs; i++)
            {
                Vector2 a = A(i), b = B(i);
                if (rr <= 0f) { hit |= RaySeg(o, d, a, b, ref t, ref n); continue; }
                var p = new Vector2(-(b - a).y, (b - a).x).normalized * rr;
                hit |= RayCircle(o, d, a, rr, ref t, ref n) | RayCircle(o, d, b, rr, ref t, ref n) | RaySeg(o, d, a + p, b + p, ref t, ref n) | RaySeg(o, d, a - p, b - p, ref t, ref n);
            }
            return hit;
        }
        public Shape Moved(Vector2 by) => new Shape { circle = circle, closed = closed, c = c + by, r = r, v = v?.Select(p => p + by).ToArray() };
        public static Shape Box(Vector2 center, Vector2 size, float angle)
        {
            var q = Quaternion.Euler(0, 0, angle); Vector2 h = size * 0.5f;
            return new Shape { closed = true, c = center, v = new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }.Select(p => center + (Vector2)(q * p)).ToArray() };
        }
    }

    public class Rigidbody2D : Component
    {
        Vector2? moveTo;
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public Vector2 position { get => transform.position; set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); } }
        public void MovePosition(Vector2 p) => moveTo = p;
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType == RigidbodyType2D.Dynamic) linearVelocity += force / Mathf.Max(mass, 1E-04f) * (mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime);
        }
        /// <summary>
        /// Only integrates velocity, damping, constraints and spin: gravityScale is never applied
        /// and overlapping colliders are not pushed apart, whereas Unity applies gravity to dynamic
        /// bodies and resolves contacts.
        /// </summary>
        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static) return;
            if (moveTo.HasValue) { position = moveTo.Value; moveTo = null; return; }
            var v = linearVelocity;
            if (bodyType == RigidbodyType2D.Dynamic) v *= 1f / (1f + dt * linearDamping);
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
            linearVelocity = v;
            if (v != Vector2.zero) position += v * dt;
            if (angularVelocity != 0f && (constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
            { var e = transform.eulerAngles; transform.eulerAngles = new Vector3(e.x, e.y, e.z + angularVelocity * dt); }
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => gameObject == null ? null : GetComponentInParent<Rigidbody2D>();
        internal abstract Shape Shape();
        internal Vector2 World(Vector2 local) => transform.TransformPoint(local);
        internal float Scale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); } }
        internal Vector2[] WorldPoints(IEnumerable<Vector2> pts) => pts.Select(p => World(p + offset)).ToArray();
        public Bounds bounds => Shape().Aabb(transform.position.z);
        internal bool Live => !destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;
        public bool OverlapPoint(Vector2 p) => Live && Shape().Contains(p);
        public Vector2 ClosestPoint(Vector2 p) => Shape().Closest(p);
        public int Overlap(ContactFilter2D f, Collider2D[] results) => Physics2D.Fill(OverlapList(f), results);
        List<Collider2D> OverlapList(ContactFilter2D f) { var s = Shape(); var rb = attachedRigidbody; return Physics2D.Live().Where(o => o != this && (rb == null || o.attachedRigidbody != rb) && f.Pass(o) && o.Shape().Overlaps(s)).ToList(); }
        public int Cast(Vector2 direction, ContactFilter2D f, RaycastHit2D[] results, float distance = Mathf.Infinity)
        {
            var rb = attachedRigidbody;
            return Physics2D.Fill(Physics2D.Sweep(Shape(), direction, distance, o => o != this && (rb == null || o.attachedRigidbody != rb) && f.Pass(o)), results);
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        internal override Shape Shape()
        {
            var h = size * 0.5f;
            return new Shape { closed = true, c = World(offset), r = edgeRadius * Scale, v = WorldPoints(new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }) };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Shape Shape() => new Shape { circle = true, c = World(offset), r = radius * Scale };
    }

    public class EdgeCollider2D : Collider2D
    {
        Vector2[] pts = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        public Vector2[] points { get => (Vector2[])pts.Clone(); set => pts = value ?? new Vector2[0]; }
        public float edgeRadius { get; set; }
        internal override Shape Shape() => new Shape { c = World(offset), r = edgeRadius * Scale, v = WorldPoints(pts) };
    }

    public class Collider : Component
    {
        /// <summary>
        /// A zero-size box at the transform's position, whereas Unity returns the world-space
        /// bounding box of the 3D collider's shape.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
        public LayerMask layerMask;
        public void SetLayerMask(LayerMask m) { layerMask = m; useLayerMask = true; }
        internal bool Pass(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
    }

    public struct PhysicsScene2D
    {
        /// <summary>
        /// Always valid here, and scene handles from GetPhysicsScene2D are default, so every query
        /// goes to the one shared world; Unity can keep a separate physics scene per loaded scene.
        /// </summary>
        public bool IsValid() => true;
        public int OverlapCircle(Vector2 point, float radius, ContactFilter2D f, Collider2D[] results) => Physics2D.OverlapCircle(point, radius, f, results);
    }

    public static class PhysicsSceneExtensions2D
    {
        public static PhysicsScene2D GetPhysicsScene2D(this SceneManagement.Scene scene) => default;
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static Dictionary<(int, int), (Collider2D a, Collider2D b)> touching = new Dictionary<(int, int), (Collider2D, Collider2D)>();
        static Physics2D() { EngineRuntime.OnReset += () => { ignoredPairs.Clear(); touching.Clear(); }; }

        static (int, int) Key(Collider2D a, Collider2D b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        internal static IEnumerable<Collider2D> Live()
        {
            foreach (var g in GameObject.All.ToArray())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.components) if (c is Collider2D k && k.Live) yield return k;
        }
        internal static int Fill<T>(List<T> hits, T[] results) { int n = Math.Min(hits.Count, results.Length); for (int i = 0; i < n; i++) results[i] = hits[i]; return n; }
        internal static int Fill<T>(List<T> hits, List<T> results) { results.Clear(); results.AddRange(hits); return hits.Count; }
        static ContactFilter2D Mask(int mask) => new ContactFilter2D { useTriggers = true, useLayerMask = true, layerMask = mask };
        static List<Collider2D> Overlap(Shape s, ContactFilter2D f) => Live().Where(c => f.Pass(c) && c.Shape().Overlaps(s)).ToList();
        static Shape Circle(Vector2 p, float r) => new Shape { circle = true, c = p, r = r };

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Overlap(Circle(point, radius), Mask(layerMask)).FirstOrDefault();
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D f, Collider2D[] results) => Fill(Overlap(Circle(point, radius), f), results);
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Overlap(Circle(point, radius), Mask(layerMask)).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) => Fill(Overlap(Circle(point, radius), Mask(layerMask)), results);
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D f, Collider2D[] results) => Fill(Overlap(Shape.Box(point, size, angle), f), results);
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) => Overlap(Shape.Box(point, size, angle), Mask(layerMask)).ToArray();
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) { var f = Mask(layerMask); return Live().FirstOrDefault(c => f.Pass(c) && c.Shape().Contains(point)); }

        static List<RaycastHit2D> Cast(Vector2 o, Vector2 dir, float dist, float extra, ContactFilter2D f)
        {
            var hits = new List<RaycastHit2D>(); var d = dir.normalized;
            if (d == Vector2.zero) return hits;
            foreach (var c in Live())
            {
                if (!f.Pass(c)) continue;
                var s = c.Shape();
                if (!s.Ray(o, d, extra, out float t, out Vector2 n) || t > dist) continue;
                var at = o + d * t;
                hits.Add(new RaycastHit2D { collider = c, point = extra > 0f ? at - n * extra : at, normal = n, distance = t, fraction = float.IsInfinity(dist) ? 0f : dist > 0f ? t / dist : 0f });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }
        internal static List<RaycastHit2D> Sweep(Shape s, Vector2 dir, float dist, Func<Collider2D, bool> pass)
        {
            var hits = new List<RaycastHit2D>(); var d = dir.normalized;
            if (d == Vector2.zero) return hits;
            // Sweeps stop at 1000 units even for an infinite distance, unlike Unity's casts, which
            // have no such limit.
            var ab = s.Aabb(0f); float step = Mathf.Max(0.01f, Mathf.Min(ab.size.x, ab.size.y) * 0.25f), max = Mathf.Min(dist, 1000f);
            foreach (var c in Live())
            {
                if (!pass(c)) continue;
                var o = c.Shape(); if (!o.Aabb(0f).Intersects(new Bounds(ab.center + (Vector3)(d * max * 0.5f), ab.size + new Vector3(Mathf.Abs(d.x), Mathf.Abs(d.y)) * max))) continue;
                float lo = 0f, hi = -1f;
                // Contact distance comes from fixed steps of a quarter of the shape's smaller
                // extent, then 12 halvings, so it is approximate, whereas Unity computes the time
                // of impact from the shapes directly.
                if (!s.Overlaps(o)) for (float t = step; ; t += step) { float tt = Mathf.Min(t, max); if (s.Moved(d * tt).Overlaps(o)) { hi = tt; break; } lo = tt; if (tt >= max) break; }
                else hi = 0f;
                if (hi < 0f) continue;
                for (int i = 0; i < 12 && hi > 0f; i++) { float m = (lo + hi) * 0.5f; if (s.Moved(d * m).Overlaps(o)) hi = m; else lo = m; }
                var centroid = s.c + d * hi; var p = o.Closest(centroid); var n = (centroid - p).normalized; if (n == Vector2.zero) n = -d;
                hits.Add(new RaycastHit2D { collider = c, point = p, normal = n, distance = hi, fraction = float.IsInfinity(dist) ? 0f : dist > 0f ? hi / dist : 0f });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Cast(origin, direction, distance, 0f, Mask(layerMask)).FirstOrDefault();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Fill(Cast(origin, direction, distance, 0f, Mask(layerMask)), results);
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Cast(origin, direction, distance, radius, Mask(layerMask)).FirstOrDefault();
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D f, List<RaycastHit2D> results, float distance = Mathf.Infinity) => Fill(Cast(origin, direction, distance, radius, f), results);
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Fill(Cast(origin, direction, distance, radius, Mask(layerMask)), results);
        static List<RaycastHit2D> Box(Vector2 o, Vector2 size, float angle, Vector2 dir, float dist, ContactFilter2D f) => Sweep(Shape.Box(o, size, angle), dir, dist, f.Pass);
        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => Box(origin, size, angle, direction, distance, Mask(layerMask)).ToArray();

        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true) { if (a == null || b == null) return; if (ignore) ignoredPairs.Add(Key(a, b)); else ignoredPairs.Remove(Key(a, b)); }
        /// <summary>
        /// Empty because shapes here are rebuilt from transforms on every query; Unity pushes
        /// pending transform changes into the physics world.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Step()
        {
            Input.Pump();
            float dt = Time.fixedDeltaTime;
            foreach (var g in GameObject.All.ToArray())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (var c in g.components.ToArray()) if (c is Rigidbody2D rb && !rb.destroyed) rb.Step(dt);
            var live = Live().ToList(); var shapes = live.Select(c => c.Shape()).ToList();
            var now = new Dictionary<(int, int), (Collider2D a, Collider2D b)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider2D a = live[i], b = live[j];
                    if (a.gameObject == b.gameObject) continue;
                    Rigidbody2D ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if (ra != null && ra == rb) continue;
                    // Triggers without any rigidbody on either side still report here, whereas in
                    // Unity two colliders without a Rigidbody2D never interact, triggers included.
                    if (!a.isTrigger && !b.isTrigger && ra == null && rb == null) continue;
                    if (ignoredPairs.Contains(Key(a, b))) continue;
                    if (shapes[i].Overlaps(shapes[j])) now[Key(a, b)] = (a, b);
                }
            var before = touching; touching = now;
            foreach (var kv in now) Send(kv.Value.a, kv.Value.b, before.ContainsKey(kv.Key) ? "Stay2D" : "Enter2D");
            foreach (var kv in before) if (!now.ContainsKey(kv.Key)) Send(kv.Value.a, kv.Value.b, "Exit2D");
        }

        static void Send(Collider2D a, Collider2D b, string phase)
        {
            bool trigger = a.isTrigger || b.isTrigger;
            Tell(a, b, trigger, phase); Tell(b, a, trigger, phase);
        }
        static void Tell(Collider2D self, Collider2D other, bool trigger, string phase)
        {
            if (Object.Dead(self) || self.gameObject == null || Object.Dead(self.gameObject) || !self.gameObject.activeInHierarchy) return;
            object arg = trigger ? (object)other : new Collision2D { collider = other };
            string msg = (trigger ? "OnTrigger" : "OnCollision") + phase;
            self.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject && body.gameObject.activeInHierarchy) body.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
