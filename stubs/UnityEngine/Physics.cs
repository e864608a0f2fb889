// Stand-in for the Unity engine's physics (PhysX): a box world. Every enabled collider on an active object is one oriented box
// under its transform (BoxCollider center/size, a primitive's unit box, a MeshCollider's mesh box); a CharacterController is its
// upright capsule. Ray, line, sphere and capsule queries, overlap tests, CharacterController.Move (collide, slide, step) and
// Rigidbody gravity run against those shapes, reading the transforms live (so SyncTransforms has nothing to do).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's numbering; 0 is UseGlobal (the default: queries hit triggers).
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }
    // Unity's flags: Sides 1, Above 2, Below 4 (see Physics.Sides/Above/Below).
    public enum CollisionFlags { }
    public enum ForceMode { Impulse = 1 }
    public enum CollisionDetectionMode { Discrete = 0 }
    public enum RigidbodyInterpolation { Interpolate = 1 }

    public struct RaycastHit
    {
        internal Vector3 m_point, m_normal; internal float m_distance; internal Collider m_collider;
        public Vector3 point => m_point;
        public Vector3 normal => m_normal;
        public float distance => m_distance;
        public Collider collider => m_collider;
    }

    // Double-precision vector for the geometry below.
    internal struct D3
    {
        public double x, y, z;
        public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator D3(Vector3 v) => new D3(v.x, v.y, v.z);
        public Vector3 V => new Vector3((float)x, (float)y, (float)z);
        public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static D3 operator -(D3 a) => new D3(-a.x, -a.y, -a.z);
        public static D3 operator *(D3 a, double d) => new D3(a.x * d, a.y * d, a.z * d);
        public bool Same(D3 b) => x == b.x && y == b.y && z == b.z;
        public double Dot(D3 b) => x * b.x + y * b.y + z * b.z;
        public D3 Cross(D3 b) => new D3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
        public double Len => Math.Sqrt(x * x + y * y + z * z);
        public D3 Norm { get { double l = Len; return l > 1e-300 ? this * (1 / l) : new D3(0, 0, 0); } }
        public double this[int i] => i == 0 ? x : i == 1 ? y : z;
    }

    // A collider's shape in world space: the box centre c, orthonormal axes a0..a2, half extents h, rounded by r
    // (r > 0 only for a CharacterController: its core is the capsule's segment).
    internal struct Shape
    {
        public D3 c, a0, a1, a2, h; public double r; public Collider col;
        public D3 Ax(int i) => i == 0 ? a0 : i == 1 ? a1 : a2;
        public D3 Local(D3 p) { D3 d = p - c; return new D3(d.Dot(a0), d.Dot(a1), d.Dot(a2)); }
        public D3 World(D3 l) => c + a0 * l.x + a1 * l.y + a2 * l.z;
        public double Reach => h.Len + r;
        // The nearest point of the core box to a point given in local coordinates.
        public static D3 Clamp(D3 l, D3 h) => new D3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        internal HashSet<Collider> ignored;
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }

        // A copy made by Instantiate starts with no ignored pairs and rebuilds its own shape.
        internal override void EngineAwake() { ignored = null; keptVersion = -1; if (!All.Contains(this)) All.Add(this); }
        internal override void EngineDestroy() { All.Remove(this); }

        // The box in local coordinates: centre, three unit directions and the half lengths along them.
        internal virtual bool LocalBox(out D3 c, out D3 u0, out D3 u1, out D3 u2, out D3 half)
        { c = u0 = u1 = u2 = half = default; return false; }

        // The world shape (and its world bounds lo..hi), rebuilt when the local box or the transform's matrix changes.
        internal Shape kept; internal D3 lo, hi; internal int localVersion;
        Matrix4x4 km; int keptVersion = -1; bool hasShape;
        internal virtual bool Refresh()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            if (keptVersion == localVersion && m.m00 == km.m00 && m.m01 == km.m01 && m.m02 == km.m02 && m.m03 == km.m03 && m.m10 == km.m10
                && m.m11 == km.m11 && m.m12 == km.m12 && m.m13 == km.m13 && m.m20 == km.m20 && m.m21 == km.m21 && m.m22 == km.m22
                && m.m23 == km.m23) return hasShape;
            km = m; keptVersion = localVersion;
            if (!(hasShape = LocalBox(out D3 c, out D3 u0, out D3 u1, out D3 u2, out D3 half))) return false;
            D3 Lin(D3 v) => new D3(m.m00 * v.x + m.m01 * v.y + m.m02 * v.z, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z, m.m20 * v.x + m.m21 * v.y + m.m22 * v.z);
            Shape s = default; s.c = Lin(c) + new D3(m.m03, m.m13, m.m23);
            D3 w0 = Lin(u0), w1 = Lin(u1), w2 = Lin(u2);
            double l0 = w0.Len;
            // Orthonormal frame from the transformed directions (exact for rotation and scale; skew is flattened).
            D3 a0 = l0 > 1e-12 ? w0 * (1 / l0) : new D3(1, 0, 0);
            D3 a1 = w1 - a0 * w1.Dot(a0);
            if (a1.Len < 1e-9) a1 = Math.Abs(a0.y) < .9 ? new D3(0, 1, 0).Cross(a0).Cross(a0) : new D3(1, 0, 0).Cross(a0).Cross(a0);
            a1 = a1.Norm; D3 a2 = a0.Cross(a1);
            if (a2.Dot(w2) < 0) a2 = -a2;
            s.a0 = a0; s.a1 = a1; s.a2 = a2;
            s.h = new D3(half.x * l0, half.y * Math.Abs(w1.Dot(a1)), half.z * Math.Abs(w2.Dot(a2)));
            Keep(s); return true;
        }
        internal void Keep(Shape s)
        {
            s.col = this; kept = s;
            D3 e = new D3(0, 0, 0);
            for (int i = 0; i < 3; i++) { D3 a = s.Ax(i); e = e + new D3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)) * s.h[i]; }
            e = e + new D3(s.r, s.r, s.r); lo = s.c - e; hi = s.c + e;
        }
        internal bool World(out Shape s) { bool ok = Refresh(); s = kept; return ok; }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!World(out Shape s)) return position;
            D3 p = position, q = s.World(Shape.Clamp(s.Local(p), s.h)), d = p - q;
            double len = d.Len;
            return len <= s.r ? position : (q + d * (s.r / len)).V;
        }

        internal bool Usable => !m_destroyed && m_enabled && gameObject.activeInHierarchy;
        internal bool Touches(D3 qlo, D3 qhi) => lo.x <= qhi.x && hi.x >= qlo.x && lo.y <= qhi.y && hi.y >= qlo.y && lo.z <= qhi.z && hi.z >= qlo.z;
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center, m_size = Vector3.one;
        public Vector3 center { get => m_center; set { m_center = value; localVersion++; } }
        public Vector3 size { get => m_size; set { m_size = value; localVersion++; } }
        internal override bool LocalBox(out D3 c, out D3 u0, out D3 u1, out D3 u2, out D3 half)
        {
            c = center; u0 = new D3(1, 0, 0); u1 = new D3(0, 1, 0); u2 = new D3(0, 0, 1);
            half = new D3(Math.Abs(size.x) / 2, Math.Abs(size.y) / 2, Math.Abs(size.z) / 2); return true;
        }
    }

    // The collider CreatePrimitive gives a Sphere, Capsule, Cylinder or Quad: the box of its unit shape.
    internal sealed class PrimitiveCollider : Collider
    {
        internal Vector3 size = Vector3.one;
        internal override bool LocalBox(out D3 c, out D3 u0, out D3 u1, out D3 u2, out D3 half)
        {
            c = default; u0 = new D3(1, 0, 0); u1 = new D3(0, 1, 0); u2 = new D3(0, 0, 1);
            half = new D3(size.x / 2, size.y / 2, size.z / 2); return true;
        }
    }

    // A mesh's box: when the mesh is a parallelepiped (eight corners, as the stair slabs are) the box lies on its widest face and
    // spans its thickness, so a sloped slab stays a sloped slab; any other mesh is its bounds.
    public class MeshCollider : Collider
    {
        Mesh mesh; bool fitted; D3 fc, f0, f1, f2, fh;
        public Mesh sharedMesh { get => mesh; set { mesh = value; fitted = false; localVersion++; } }

        internal override bool LocalBox(out D3 c, out D3 u0, out D3 u1, out D3 u2, out D3 half)
        {
            c = u0 = u1 = u2 = half = default;
            if (mesh == null) return false;
            if (!fitted) { if (!Fit(mesh.vertices)) return false; fitted = true; }
            c = fc; u0 = f0; u1 = f1; u2 = f2; half = fh; return true;
        }

        bool Fit(Vector3[] verts)
        {
            if (verts == null || verts.Length == 0) return false;
            var pts = new List<D3>();
            foreach (Vector3 v in verts)
            {
                D3 p = v; bool seen = false;
                foreach (D3 q in pts) if ((p - q).Len < 1e-5) { seen = true; break; }
                if (!seen) pts.Add(p);
                if (pts.Count > 8) break;
            }
            if (pts.Count == 8 && Parallelepiped(pts)) return true;
            D3 mn = pts[0], mx = pts[0];
            foreach (Vector3 v in verts)
            {
                mn = new D3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new D3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            fc = (mn + mx) * .5; fh = (mx - mn) * .5; f0 = new D3(1, 0, 0); f1 = new D3(0, 1, 0); f2 = new D3(0, 0, 1);
            return true;
        }

        bool Parallelepiped(List<D3> p)
        {
            for (int i = 1; i < 8; i++) for (int j = i + 1; j < 8; j++) for (int k = j + 1; k < 8; k++)
            {
                D3 e0 = p[i] - p[0], e1 = p[j] - p[0], e2 = p[k] - p[0];
                if (Math.Abs(e0.Cross(e1).Dot(e2)) < 1e-9) continue;
                bool all = true;
                for (int m = 0; m < 8 && all; m++)
                {
                    D3 want = p[0] + e0 * (m & 1) + e1 * ((m >> 1) & 1) + e2 * ((m >> 2) & 1); bool found = false;
                    foreach (D3 q in p) if ((q - want).Len < 1e-4) { found = true; break; }
                    all = found;
                }
                if (!all) continue;
                // The widest face spans the two longest edges (kept exact on the upper of the two), the third is the thickness.
                D3[] e = { e0, e1, e2 }; Array.Sort(e, (x, y) => y.Len.CompareTo(x.Len));
                D3 u0 = e[0].Norm, u1 = (e[1] - u0 * e[1].Dot(u0)).Norm, u2 = u0.Cross(u1);
                bool upper = e[2].y > 0; D3 face = upper ? p[0] + e[2] : p[0], other = upper ? -e[2] : e[2];
                double a0 = e[0].Dot(u0), a1 = e[1].Dot(u0), lo0 = Math.Min(0, Math.Min(a0, Math.Min(a1, a0 + a1)));
                double hi0 = Math.Max(0, Math.Max(a0, Math.Max(a1, a0 + a1))), w1 = e[1].Dot(u1), t = other.Dot(u2);
                double lo2 = Math.Min(0, t), hi2 = Math.Max(0, t);
                fc = face + u0 * ((lo0 + hi0) / 2) + u1 * (w1 / 2) + u2 * ((lo2 + hi2) / 2);
                fh = new D3((hi0 - lo0) / 2, Math.Abs(w1) / 2, (hi2 - lo2) / 2); f0 = u0; f1 = u1; f2 = u2;
                return true;
            }
            return false;
        }
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = .5f;
        public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }
        internal float stepOffset = .3f, slopeLimit = 45f, skinWidth = .08f;   // Unity's defaults; the skin keeps the capsule that far off what it touches
        internal CollisionFlags collisionFlags;

        // Upright capsule: segment centre c, half length h.y, radius r.
        internal override bool Refresh()
        {
            Transform t = transform; Vector3 ls = t.lossyScale;
            double sy = Math.Abs(ls.y), sr = Math.Max(Math.Abs(ls.x), Math.Abs(ls.z));
            Shape s = default; s.c = t.TransformPoint(center);
            s.a0 = new D3(1, 0, 0); s.a1 = new D3(0, 1, 0); s.a2 = new D3(0, 0, 1);
            s.r = radius * sr; s.h = new D3(0, Math.Max(0, height * sy / 2 - s.r), 0);
            Keep(s); return true;
        }

        public CollisionFlags Move(Vector3 motion)
        {
            // An unusable controller returns 0 without moving. Unity also refuses to move an
            // inactive controller, but it logs an error as well.
            if (!Usable || !World(out Shape me)) return 0;
            D3 m = motion, start = transform.position, pos = start;
            double side = Math.Sqrt(m.x * m.x + m.z * m.z);
            double reach = m.Len + stepOffset + .1; D3 grow = new D3(reach, reach, reach), qlo = lo - grow, qhi = hi + grow;
            var obstacles = new List<Shape>();
            foreach (Collider o in Collider.All)
                if ((object)o != this && !o.isTrigger && o.Usable && o.Refresh() && o.Touches(qlo, qhi) && !Physics.Ignores(this, o) && !Within(o.transform))
                    obstacles.Add(o.kept);
            int flags = 0;
            double lift = side > 1e-9 && isGrounded ? stepOffset : 0;
            // Step up (and any upward motion), slide sideways, then come down by the lift plus any downward motion.
            Phase(obstacles, me, start, ref pos, new D3(0, lift + Math.Max(0, m.y), 0), 0, ref flags);
            double lifted = pos.y - start.y - Math.Max(0, m.y);
            Phase(obstacles, me, start, ref pos, new D3(m.x, 0, m.z), 1, ref flags);
            Phase(obstacles, me, start, ref pos, new D3(0, -(Math.Max(0, lifted) + Math.Max(0, -m.y)), 0), 2, ref flags);
            transform.position = pos.V;
            collisionFlags = (CollisionFlags)flags; isGrounded = (flags & 4) != 0;
            return collisionFlags;
        }

        bool Within(Transform t)
        {
            Transform mine = transform;
            for (; (object)t != null; t = t.parent) if ((object)t == mine) return true;
            return false;
        }

        void Phase(List<Shape> obstacles, Shape me, D3 start, ref D3 pos, D3 delta, int phase, ref int flags)
        {
            double len = delta.Len; if (len < 1e-12 && phase != 2) return;
            int steps = Math.Clamp((int)Math.Ceiling(len / Math.Max(.01, me.r * .5)), 1, 400);
            for (int i = 0; i < steps; i++) { pos = pos + delta * (1.0 / steps); Resolve(obstacles, me, pos - start, ref pos, phase, ref flags); }
        }

        // Push the capsule out of every box it overlaps. Walkable surfaces (and, coming down, any support under the lower
        // hemisphere) lift it straight up, so it neither slides down ramps nor off ledges; everything else pushes along the contact.
        void Resolve(List<Shape> obstacles, Shape me, D3 offset, ref D3 pos, int phase, ref int flags)
        {
            double cosSlope = Math.Cos(slopeLimit * Math.PI / 180);
            for (int iter = 0; iter < 6; iter++)
            {
                bool moved = false;
                foreach (Shape o in obstacles)
                {
                    D3 centre = me.c + offset;
                    D3 up = new D3(0, me.h.y, 0), a = o.Local(centre - up), b = o.Local(centre + up);
                    double d2 = Physics.SegmentBox(a, b, o.h, out double s), dist = Math.Sqrt(d2), R = me.r + o.r + skinWidth;
                    double pen = R - dist; if (pen <= 1e-7) continue;
                    D3 pl = a + (b - a) * s, ql = Shape.Clamp(pl, o.h), n; bool edge;
                    if (dist > 1e-9)
                    {
                        n = (o.World(pl) - o.World(ql)).Norm;
                        int clamped = 0; for (int k = 0; k < 3; k++) if (Math.Abs(pl[k]) > o.h[k]) clamped++;
                        edge = clamped >= 2 || o.r > 0;
                    }
                    else
                    {
                        // The segment is inside the box: the shortest way out along the box's axes.
                        double best = double.MaxValue; n = default; edge = false;
                        for (int k = 0; k < 3; k++)
                        {
                            double plus = o.h[k] - (Math.Min(a[k], b[k]) - R), minus = Math.Max(a[k], b[k]) + R + o.h[k];
                            if (plus < best) { best = plus; n = o.Ax(k); }
                            if (minus < best) { best = minus; n = -o.Ax(k); }
                        }
                        pen = best;
                    }
                    bool support = n.y > 1e-3 && (n.y >= cosSlope - 1e-6 || (phase == 2 && edge));
                    D3 push;
                    if (support && !edge) push = new D3(0, pen / n.y, 0);
                    else if (support)
                    {
                        D3 w = o.World(pl) - o.World(ql); double hd2 = w.x * w.x + w.z * w.z;
                        push = new D3(0, hd2 < R * R ? Math.Sqrt(R * R - hd2) - w.y : pen / n.y, 0);
                        if (push.y <= 0) push = n * pen;
                    }
                    else push = n * pen;
                    push = push + push.Norm * 1e-5;
                    pos = pos + push; offset = offset + push; moved = true;
                    if (n.y >= .5 || (support && phase == 2)) flags |= 4; else if (n.y <= -.5) flags |= 2; else flags |= 1;
                }
                if (!moved) break;
            }
        }
    }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static bool hooked;
        Vector3 m_velocity; bool m_kinematic, resting;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        /// <summary>
        /// The value keeps Unity's default of 0.05, but nothing in this stub rotates a body, so
        /// nothing reads it. In Unity it damps the angular velocity.
        /// </summary>
        public float angularDamping { get; set; } = .05f;
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// Both collisionDetectionMode and interpolation are only stored and no step here reads
        /// them. Unity uses them to pick continuous detection and to smooth the rendered pose. Fast
        /// bodies here depend only on the substeps in Fall.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public bool isKinematic { get => m_kinematic; set { m_kinematic = value; resting = false; } }
        public Vector3 linearVelocity { get => m_velocity; set { m_velocity = value; resting = false; } }
        /// <summary>
        /// Setting the position moves the transform at once. In Unity the transform follows only
        /// after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set { transform.position = value; resting = false; } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; resting = false; } }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Unity's modes: Force 0 and Acceleration 5 act over one fixed step (0.02 s); Impulse 1 and VelocityChange 2 at once.
            int m = (int)mode; float k = (m == 0 || m == 5 ? .02f : 1f) / (m == 1 || m == 0 ? Math.Max(mass, 1e-6f) : 1f);
            // The velocity changes right away, so reading linearVelocity straight after shows the
            // change. Unity applies the change at the next simulation step and scales Force and
            // Acceleration by the current Time.fixedDeltaTime, not by a fixed 0.02.
            linearVelocity = m_velocity + force * k;
        }

        internal override void EngineAwake()
        {
            if (!bodies.Contains(this)) bodies.Add(this);
            if (!hooked) { hooked = true; EngineLoop.Tick += Step; }
        }
        internal override void EngineDestroy() { bodies.Remove(this); }

        static void Step(float dt)
        {
            foreach (Rigidbody b in bodies.ToArray())
            {
                if (b == null) { bodies.Remove(b); continue; }
                if (!b.m_kinematic && b.gameObject.activeInHierarchy && dt > 0) b.Fall(dt);
            }
        }

        // Gravity until the body's boxes rest on another box; then it sits there until it is moved or loses its support.
        void Fall(float dt)
        {
            // Only translation is simulated: the body never turns. A contact whose push points
            // mostly up (n.y > .5) stops it dead, and any other contact only removes the part of
            // the velocity going into the surface. There is no friction, bounce or torque, unlike
            // Unity's solver.
            D3 v = m_velocity; v = new D3(v.x, v.y + Physics.GravityY * dt, v.z) * Math.Clamp(1 - linearDamping * dt, 0, 1);
            var own = new List<Shape>(); D3 lo = default, hi = default;
            if (detectCollisions)
                foreach (Collider c in GetComponentsInChildren<Collider>())
                    if (c.Usable && !c.isTrigger && c.Refresh())
                    {
                        lo = own.Count == 0 ? c.lo : new D3(Math.Min(lo.x, c.lo.x), Math.Min(lo.y, c.lo.y), Math.Min(lo.z, c.lo.z));
                        hi = own.Count == 0 ? c.hi : new D3(Math.Max(hi.x, c.hi.x), Math.Max(hi.y, c.hi.y), Math.Max(hi.z, c.hi.z));
                        own.Add(c.kept);
                    }
            double g = v.Len * dt + .05; D3 grow = new D3(g, g, g);
            var others = new List<Shape>();
            if (own.Count > 0)
                foreach (Collider o in Collider.All)
                {
                    if (o.isTrigger || !o.Usable || !o.Refresh() || !o.Touches(lo - grow, hi + grow) || own.Exists(s => (object)s.col == o)) continue;
                    bool skip = false; foreach (Shape s in own) if (Physics.Ignores(s.col, o)) { skip = true; break; }
                    if (!skip) others.Add(o.kept);
                }
            if (resting && m_velocity == Vector3.zero)
            {
                if (Overlaps(own, others, new D3(0, -.01, 0), out _)) return;
                resting = false;
            }
            D3 disp = v * dt, moved = default; double size = double.MaxValue;
            foreach (Shape s in own) size = Math.Min(size, Math.Min(s.h.x, Math.Min(s.h.y, s.h.z)));
            int steps = own.Count == 0 ? 1 : Math.Clamp((int)Math.Ceiling(disp.Len / Math.Max(.004, size * .8)), 1, 400);
            bool landed = false;
            for (int i = 0; i < steps && !landed; i++)
            {
                moved = moved + disp * (1.0 / steps);
                for (int iter = 0; iter < 4; iter++)
                {
                    if (!Overlaps(own, others, moved, out D3 push)) break;
                    moved = moved + push; D3 n = push.Norm;
                    if (n.y > .5) { landed = true; v = default; }
                    else if (v.Dot(n) < 0) v = v - n * v.Dot(n);
                }
            }
            transform.position = ((D3)transform.position + moved).V;
            m_velocity = v.V; resting = landed;
        }

        // The smallest push that separates the body's boxes (moved by offset) from the first box they overlap.
        static bool Overlaps(List<Shape> own, List<Shape> others, D3 offset, out D3 push)
        {
            push = default;
            foreach (Shape s0 in own)
            {
                Shape s = s0; s.c = s.c + offset;
                foreach (Shape o in others)
                    if ((s.c - o.c).Len < s.Reach + o.Reach && Physics.BoxOverlap(s, o, out D3 axis, out double depth) && depth > 1e-6)
                    { push = axis * (depth + 1e-6); return true; }
            }
            return false;
        }
    }

    public class Physics
    {
        public const int DefaultRaycastLayers = -5;   // every layer but Ignore Raycast (2)
        internal const float GravityY = -9.81f;
        internal const CollisionFlags Sides = (CollisionFlags)1, Above = (CollisionFlags)2, Below = (CollisionFlags)4;
        static readonly uint[] ignoredLayers = new uint[32];

        public static void SyncTransforms() { }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (ignore) { ignoredLayers[layer1] |= 1u << layer2; ignoredLayers[layer2] |= 1u << layer1; }
            else { ignoredLayers[layer1] &= ~(1u << layer2); ignoredLayers[layer2] &= ~(1u << layer1); }
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore)
            {
                (collider1.ignored ??= new HashSet<Collider>(ReferenceEqualityComparer.Instance)).Add(collider2);
                (collider2.ignored ??= new HashSet<Collider>(ReferenceEqualityComparer.Instance)).Add(collider1);
            }
            else { collider1.ignored?.Remove(collider2); collider2.ignored?.Remove(collider1); }
        }

        // Whether movement of a ignores b (layer matrix and the IgnoreCollision pairs); queries are not affected.
        internal static bool Ignores(Collider a, Collider b)
            => (ignoredLayers[a.gameObject.layer & 31] & (1u << (b.gameObject.layer & 31))) != 0 || (a.ignored != null && a.ignored.Contains(b));

        internal static Collider AddPrimitiveCollider(GameObject go, PrimitiveType type)
        {
            if (type == PrimitiveType.Cube) return go.AddComponent<BoxCollider>();
            PrimitiveCollider c = go.AddComponent<PrimitiveCollider>(); c.localVersion++;
            // Unity gives these primitives a SphereCollider, a CapsuleCollider (for both Capsule
            // and Cylinder) or a MeshCollider (for Quad). Here they are boxes: 1x1x1 for a sphere,
            // 1x2x1 for a capsule or cylinder, and a flat 1x1 box of zero depth for a quad, so a
            // sphere's corners still block.
            c.size = type == PrimitiveType.Sphere ? Vector3.one : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : new Vector3(1, 2, 1);
            return c;
        }

        // ---- queries ----

        // The usable colliders on the mask whose world bounds touch lo..hi (triggers unless q is Ignore).
        static readonly List<Collider> found = new List<Collider>();
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q, D3 lo, D3 hi)
        {
            found.Clear();
            foreach (Collider c in Collider.All)
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.Usable && c.Refresh() && c.Touches(lo, hi))
                    found.Add(c);
            return found;
        }
        static D3 Min(D3 a, D3 b) => new D3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static D3 Max(D3 a, D3 b) => new D3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        static RaycastHit Hit(Collider c, D3 point, D3 normal, double distance)
            => new RaycastHit { m_collider = c, m_point = point.V, m_normal = normal.V, m_distance = (float)distance };

        // Every collider a swept segment [a0,a1] of radius rq meets along dir within max (a ray: a0 == a1, rq == 0).
        static List<RaycastHit> Sweep(D3 a0, D3 a1, double rq, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool nearestOnly)
        {
            var hits = new List<RaycastHit>();
            D3 dir = ((D3)direction).Norm; if (dir.Len == 0) return hits;
            // The reach is capped at a million units, so a ray cast with an infinite distance
            // misses anything farther than that, unlike Unity. A NaN distance becomes 0 and finds
            // nothing.
            double max = float.IsNaN(maxDistance) ? 0 : Math.Min(maxDistance, 1e6), best = double.MaxValue;
            D3 e = new D3(rq, rq, rq), b0 = Min(a0, a1), b1 = Max(a0, a1), end = dir * max;
            foreach (Collider c in Candidates(layerMask, q, Min(b0, b0 + end) - e, Max(b1, b1 + end) + e))
            {
                ref Shape s = ref c.kept;
                bool hit = rq == 0 && s.r == 0 ? RayBox(s, a0, dir, max, out double t, out D3 p, out D3 n) : SweepShape(s, a0, a1, rq, dir, max, out t, out p, out n);
                if (!hit || (nearestOnly && t >= best)) continue;
                if (nearestOnly) { best = t; hits.Clear(); }
                hits.Add(Hit(s.col, p, n, t));
            }
            return hits;
        }

        // Slab test against the box; a ray starting inside the box does not report it (as Unity).
        static bool RayBox(in Shape s, D3 o, D3 dir, double max, out double t, out D3 point, out D3 normal)
        {
            t = 0; point = normal = default;
            D3 lo = s.Local(o), ld = new D3(dir.Dot(s.a0), dir.Dot(s.a1), dir.Dot(s.a2));
            double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity; int axis = -1; double sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12) { if (Math.Abs(lo[i]) > s.h[i]) return false; continue; }
                double t1 = (-s.h[i] - lo[i]) / ld[i], t2 = (s.h[i] - lo[i]) / ld[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; sign = ld[i] > 0 ? -1 : 1; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0 || tmin > max) return false;
            t = tmin; point = o + dir * t; normal = s.Ax(axis) * sign; return true;
        }

        // Distance from the segment (a0,a1) moved by dir*t to the shape's core, minus both radii: convex in t, so the first
        // contact is found by locating the minimum (ternary search) and bisecting before it. Shapes overlapped at the start
        // are not reported (as Unity's casts).
        static bool SweepShape(in Shape s, D3 a0, D3 a1, double rq, D3 dir, double max, out double t, out D3 point, out D3 normal)
        {
            t = 0; point = normal = default;
            double R = rq + s.r, lo = 0, hi = max;
            D3 l0 = s.Local(a0), l1 = s.Local(a1), ld = new D3(dir.Dot(s.a0), dir.Dot(s.a1), dir.Dot(s.a2));
            // The t where the swept shape's local bounding box overlaps the box grown by R.
            for (int k = 0; k < 3; k++)
            {
                double mn = Math.Min(l0[k], l1[k]) - R - s.h[k], mx = Math.Max(l0[k], l1[k]) + R + s.h[k];
                if (Math.Abs(ld[k]) < 1e-12) { if (mn > 0 || mx < 0) return false; continue; }
                double t1 = -mx / ld[k], t2 = -mn / ld[k]; if (t1 > t2) (t1, t2) = (t2, t1);
                lo = Math.Max(lo, t1); hi = Math.Min(hi, t2);
                if (lo > hi) return false;
            }
            D3 h = s.h;
            double F(double tt) => Math.Sqrt(SegmentBox(l0 + ld * tt, l1 + ld * tt, h, out _));
            if (lo == 0 && F(0) < R) return false;
            double a = lo, b = hi;
            for (int i = 0; i < 100 && b - a > 1e-7; i++)
            {
                double m1 = a + (b - a) / 3, m2 = b - (b - a) / 3;
                if (F(m1) <= F(m2)) b = m2; else a = m1;
            }
            double tMin = (a + b) / 2;
            if (F(tMin) > R) return false;
            double x = lo, y = tMin;
            if (F(lo) > R) for (int i = 0; i < 60 && y - x > 1e-7; i++) { double m = (x + y) / 2; if (F(m) <= R) y = m; else x = m; }
            else y = lo;
            t = y;
            D3 p0 = l0 + ld * t, p1 = l1 + ld * t;
            SegmentBox(p0, p1, s.h, out double sp);
            D3 pl = p0 + (p1 - p0) * sp, ql = Shape.Clamp(pl, s.h), n = s.World(pl) - s.World(ql);
            normal = n.Len > 1e-9 ? n.Norm : -dir;
            point = s.World(ql) + normal * s.r;
            return true;
        }

        // Squared distance from the segment a..b to the box [-h,h] (local coordinates), and the segment parameter of the
        // nearest point: exact, minimising the piecewise-quadratic distance between the points where the segment crosses a face plane.
        internal static double SegmentBox(D3 a, D3 b, D3 h, out double sBest)
        {
            D3 d = b - a;
            Span<double> ts = stackalloc double[8]; int n = 0; ts[n++] = 0; ts[n++] = 1;
            for (int i = 0; i < 3; i++)
                if (d[i] != 0)
                    for (int sg = -1; sg <= 1; sg += 2) { double s = (sg * h[i] - a[i]) / d[i]; if (s > 0 && s < 1) ts[n++] = s; }
            ts.Slice(0, n).Sort();
            double best = double.MaxValue; sBest = 0;
            for (int k = 0; k + 1 < n; k++)
            {
                double s0 = ts[k], s1 = ts[k + 1], m = (s0 + s1) / 2, A = 0, B = 0, C = 0;
                if (s1 <= s0 && n > 2) continue;
                for (int i = 0; i < 3; i++)
                {
                    double v = a[i] + m * d[i], e;
                    if (v > h[i]) e = a[i] - h[i]; else if (v < -h[i]) e = a[i] + h[i]; else continue;
                    A += d[i] * d[i]; B += 2 * e * d[i]; C += e * e;
                }
                double s = A > 1e-300 ? Math.Clamp(-B / (2 * A), s0, s1) : (B > 0 ? s0 : s1);
                double val = A * s * s + B * s + C;
                if (val < best) { best = val; sBest = s; }
            }
            return Math.Max(best, 0);
        }

        // Separating-axis test of two shapes (a capsule as its bounding box); axis is the direction that moves a out of b.
        internal static bool BoxOverlap(Shape a, Shape b, out D3 axis, out double depth)
        {
            axis = default; depth = double.MaxValue;
            D3 t = b.c - a.c;
            for (int i = 0; i < 15; i++)
            {
                D3 L = i < 3 ? a.Ax(i) : i < 6 ? b.Ax(i - 3) : a.Ax((i - 6) / 3).Cross(b.Ax((i - 6) % 3));
                double len = L.Len; if (len < 1e-6) continue; L = L * (1 / len);
                double ra = a.r, rb = b.r;
                for (int k = 0; k < 3; k++) { ra += a.h[k] * Math.Abs(a.Ax(k).Dot(L)); rb += b.h[k] * Math.Abs(b.Ax(k).Dot(L)); }
                double dist = t.Dot(L), overlap = ra + rb - Math.Abs(dist);
                if (overlap <= 0) return false;
                if (overlap < depth - 1e-9) { depth = overlap; axis = dist > 0 ? -L : L; }
            }
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Sweep(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, true).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
            => Raycast(origin, direction, maxDistance, DefaultRaycastLayers, 0);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Sweep(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = hits.Count > 0 ? hits[0] : default; return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, 0);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Sweep(origin, origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            D3 d = (D3)end - start;
            return Raycast(start, d.V, out hitInfo, (float)d.Len, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Sweep(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = hits.Count > 0 ? hits[0] : default; return hits.Count > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Sweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = hits.Count > 0 ? hits[0] : default; return hits.Count > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            D3 a = start, b = end, e = new D3(radius, radius, radius);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, Min(a, b) - e, Max(a, b) + e))
            {
                ref Shape s = ref c.kept;
                if (Math.Sqrt(SegmentBox(s.Local(a), s.Local(b), s.h, out _)) < radius + s.r) return true;
            }
            return false;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Shape box = new Shape
            {
                c = center, a0 = (D3)(orientation * Vector3.right), a1 = (D3)(orientation * Vector3.up), a2 = (D3)(orientation * Vector3.forward),
                h = new D3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z))
            };
            box.a0 = box.a0.Norm; box.a1 = box.a1.Norm; box.a2 = box.a2.Norm;
            var hits = new List<Collider>(); D3 ext = default;
            for (int i = 0; i < 3; i++) { D3 a = box.Ax(i); ext = ext + new D3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)) * box.h[i]; }
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, box.c - ext, box.c + ext))
            {
                ref Shape s = ref c.kept;
                bool hit = s.r > 0
                    ? Math.Sqrt(SegmentBox(box.Local(s.c - s.a1 * s.h.y), box.Local(s.c + s.a1 * s.h.y), box.h, out _)) < s.r
                    : BoxOverlap(box, s, out _, out _);
                if (hit) hits.Add(c);
            }
            return hits.ToArray();
        }
    }
}
