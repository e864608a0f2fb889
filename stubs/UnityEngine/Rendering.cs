// Stand-in for the Unity engine's rendering, animation and particle side (and the Post Processing package):
// nothing is drawn. Materials, textures, lights, cameras, renderers, particle systems, text meshes, animators and the
// render/quality settings keep what is set and give it back; meshes compute their bounds and normals, renderers their
// world bounds, textures store their pixels. Camera.Render and ReadPixels draw and read nothing (there is no renderer).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the state of materials, textures, meshes, renderers, lights, cameras, particle
    /// systems, animators and post-processing profiles so that it can be read back, and works out
    /// mesh bounds, normals and primitive shapes. A renderer's world bounds come from its own local
    /// bounds or its mesh's bounds, carried through the transform. Each particle module is a
    /// short-lived view that reads and writes fields on its owning system. An animator's playback
    /// state belongs to one animator and is copied the first time another animator reaches it.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum LightRenderMode { ForcePixel = 1 }
    public enum CameraClearFlags { SolidColor = 2 }
    public enum FogMode { Exponential = 2 }
    public enum ShadowQuality { All = 2 }
    public enum ShadowResolution { High = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public class Shader : Object
    {
        static readonly List<Shader> known = new List<Shader>();
        internal Shader(string name) { this.name = name; lock (known) known.Add(this); }
        // Shaders by name: those the project holds (registered placeholders) and the built-in Standard shader.
        public static Shader Find(string name)
        {
            lock (known) foreach (Shader s in known) if (s != null && s.name == name) return s;
            return name == "Standard" ? new Shader(name) : null;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        internal Renderer instanceOf; // the renderer whose .material made this copy
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; renderQueue = source.renderQueue; CopyPropertiesFromMaterial(source); }
        public Shader shader { get; private set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get { return props.TryGetValue("_Color", out object c) ? (Color)c : Color.white; } set { props["_Color"] = value; } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { props["_MainTex"] = value; } }
        public Vector2 mainTextureScale { get { return props.TryGetValue("_MainTex_Scale", out object s) ? (Vector2)s : new Vector2(1, 1); } set { props["_MainTex_Scale"] = value; } }
        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var p in source.props) props[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        internal bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        /// <summary>
        /// Unity answers from the material's shader. Here a property counts once any value has been
        /// set on it, _Color and _MainTex count for every shader, and a property the shader
        /// declares but nothing has set does not count.
        /// </summary>
        public bool HasProperty(string property) { return props.ContainsKey(property) || property == "_Color" || property == "_MainTex"; }
        public Texture GetTexture(string property) { return props.TryGetValue(property, out object t) ? t as Texture : null; }
        public void SetColor(string property, Color value) { Set(property, value); }
        public void SetFloat(string property, float value) { Set(property, value); }
        public void SetInt(string property, int value) { Set(property, (float)value); } // Unity keeps ints as floats
        internal float GetFloat(string property) { return props.TryGetValue(property, out object f) && f is float v ? v : 0; }
        internal Color GetColor(string property) { return props.TryGetValue(property, out object c) && c is Color v ? v : default(Color); }
        void Set(string property, object value) { props[property] = value; }
    }

    public class Texture : Object
    {
        internal int width, height;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] pixels; readonly TextureFormat format; readonly bool mipChain; bool readable = true;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; this.mipChain = mipChain;
            pixels = new Color[width * height];
            if (format == TextureFormat.RGB24) for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0, 0, 0, 1);
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; var p = new Color[16]; for (int i = 0; i < 16; i++) p[i] = Color.white; white.SetPixels(p); white.Apply(); }
                return white;
            }
        }
        // 8 bits a channel, as the two formats the game uses store them; RGB24 has no alpha and reads back opaque.
        Color Stored(Color c) { return new Color(Q(c.r), Q(c.g), Q(c.b), format == TextureFormat.RGB24 ? 1 : Q(c.a)); }
        static float Q(float v) { return Mathf.RoundToInt(Mathf.Clamp01(v) * 255) / 255f; }
        void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable: Apply was told to make it no longer readable."); }
        public Color GetPixel(int x, int y)
        {
            Readable();
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return pixels[y * width + x];
        }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = Stored(color);
        }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels: array size must be width*height (" + pixels.Length + ")");
            pixels = Array.ConvertAll(colors, Stored);
        }
        public void Apply() { Apply(true, false); }
        // Upload to the GPU: there is none; makeNoLongerReadable still drops the CPU copy.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) readable = false; }
        // No renderer drew into RenderTexture.active, so there is nothing to read: the pixels stay as they are.
        public void ReadPixels(Rect source, int destX, int destY) { Readable(); }
    }

    public class RenderTexture : Texture
    {
        internal readonly int depth; internal bool created;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public static RenderTexture active { get; set; }
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[][] uvs = new Vector2[8][];
        int[][] subs = { new int[0] };
        internal Bounds bounds;
        internal int blendShapes;
        public Mesh() { }
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } internal set { norms = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return uvs[0] == null ? new Vector2[0] : (Vector2[])uvs[0].Clone(); } set { SetUV(0, value); } }
        public int blendShapeCount { get { return blendShapes; } }
        public int subMeshCount { get { return subs.Length; } set { var s = new int[Math.Max(1, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < subs.Length ? subs[i] : new int[0]; subs = s; } }
        // All submeshes' triangles; setting them makes one submesh.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subs) all.AddRange(s); return all.ToArray(); }
            set { if (Valid(value)) { subs = new[] { (int[])value.Clone() }; RecalculateBounds(); } }
        }
        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }
        public void SetUVs(int channel, List<Vector2> inUVs) { SetUV(channel, inUVs.ToArray()); }
        void SetUV(int channel, Vector2[] values) { var u = (Vector2[][])uvs.Clone(); u[channel] = (Vector2[])values.Clone(); uvs = u; }
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            int[] t = inTriangles.ToArray(); if (!Valid(t)) return;
            var s = (int[][])subs.Clone(); s[submesh] = t; subs = s; RecalculateBounds();
        }
        bool Valid(int[] t)
        {
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t) if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            bounds = Box(verts);
        }
        internal static Bounds Box(Vector3[] points)
        {
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * .5f, max - min);
        }
        // Area-weighted face normals summed at each vertex; Unity's winding: clockwise seen from the front.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] = n[s[i]] + face; n[s[i + 1]] = n[s[i + 1]] + face; n[s[i + 2]] = n[s[i + 2]] + face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        // Tangents only feed normal-mapped shading, which nothing here performs.
        public void RecalculateTangents() { }

        // Unit primitives with Unity's dimensions: Cube 1x1x1, Sphere diameter 1, Capsule and Cylinder height 2 diameter 1,
        // Quad 1x1 in XY facing -Z. Low-poly; outward faces wound clockwise.
        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Tri(int a, int b, int c)
            {
                bool outward = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), n[a] + n[b] + n[c]) >= 0;
                t.Add(a); t.Add(outward ? b : c); t.Add(outward ? c : b);
            }
            int Vert(Vector3 p, Vector3 normal, float u, float w) { v.Add(p); n.Add(normal); uv.Add(new Vector2(u, w)); return v.Count - 1; }
            void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }
            // Surface of revolution about Y from (radius, height, normal) rings, bottom to top.
            void Lathe(List<Vector3> ring, int sides)
            {
                int start = v.Count;
                for (int k = 0; k < ring.Count; k++)
                    for (int s = 0; s <= sides; s++)
                    {
                        float a = s * 2 * Mathf.PI / sides, c = Mathf.Cos(a), si = Mathf.Sin(a);
                        Vector3 r = ring[k];
                        Vector3 dir = new Vector3(c, 0, si) * r.z + Vector3.up * Mathf.Sign(r.y) * Mathf.Sqrt(Math.Max(0, 1 - r.z * r.z));
                        Vert(new Vector3(c * r.x, r.y, si * r.x), dir, s / (float)sides, k / (float)(ring.Count - 1));
                    }
                for (int k = 0; k + 1 < ring.Count; k++)
                    for (int s = 0; s < sides; s++)
                    {
                        int a = start + k * (sides + 1) + s, c = a + sides + 1;
                        if (ring[k].x > 0) Tri(a, c, a + 1);
                        if (ring[k + 1].x > 0) Tri(a + 1, c, c + 1);
                    }
            }
            // Ring entry: x radius, y height, z radial part of the normal (the rest points up or down with y's sign).
            List<Vector3> Dome(float centre, int rings)
            {
                var r = new List<Vector3>();
                for (int k = 0; k <= rings; k++)
                {
                    float lat = -Mathf.PI / 2 + k * Mathf.PI / rings, y = Mathf.Sin(lat) * .5f, c = k == 0 || k == rings ? 0 : Mathf.Cos(lat);
                    r.Add(new Vector3(c * .5f, y + (y < 0 ? -centre : y > 0 ? centre : 0), c));
                }
                return r;
            }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 t2 = f.y != 0 ? Vector3.forward : Vector3.up, t1 = Vector3.Cross(f, t2), c = f * .5f;
                        Quad(Vert(c - (t1 + t2) * .5f, f, 0, 0), Vert(c + (t2 - t1) * .5f, f, 0, 1), Vert(c + (t1 + t2) * .5f, f, 1, 1), Vert(c + (t1 - t2) * .5f, f, 1, 0));
                    }
                    break;
                case PrimitiveType.Sphere: Lathe(Dome(0, 10), 16); break;
                case PrimitiveType.Capsule:
                    var caps = Dome(.5f, 10); caps.Insert(6, new Vector3(.5f, .5f, 1)); caps.Insert(5, new Vector3(.5f, -.5f, 1)); Lathe(caps, 16); break;
                case PrimitiveType.Cylinder:
                    Lathe(new List<Vector3> { new Vector3(.5f, -1, 1), new Vector3(.5f, 1, 1) }, 20);
                    foreach (float y in new[] { -1f, 1f })
                    {
                        Vector3 up = Vector3.up * y; int centre = Vert(up, up, .5f, .5f), first = v.Count;
                        for (int s = 0; s < 20; s++) { float a = s * 2 * Mathf.PI / 20; Vert(new Vector3(Mathf.Cos(a) * .5f, y, Mathf.Sin(a) * .5f), up, .5f + Mathf.Cos(a) * .5f, .5f + Mathf.Sin(a) * .5f); }
                        for (int s = 0; s < 20; s++) Tri(centre, first + s, first + (s + 1) % 20);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(Vert(new Vector3(-.5f, -.5f, 0), Vector3.back, 0, 0), Vert(new Vector3(-.5f, .5f, 0), Vector3.back, 0, 1),
                        Vert(new Vector3(.5f, .5f, 0), Vector3.back, 1, 1), Vert(new Vector3(.5f, -.5f, 0), Vector3.back, 1, 0));
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v); mesh.normals = n.ToArray(); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            return mesh;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        bool hasLocalBounds; Bounds local;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { var m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; m[0] = value; materials = m; }
        }
        // As in Unity: the first use makes this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared.instanceOf == this) return shared;
                var copy = new Material(shared) { name = shared.name + " (Instance)", instanceOf = this };
                sharedMaterial = copy; return copy;
            }
            set { sharedMaterial = value; }
        }
        public Bounds localBounds
        {
            get { if (hasLocalBounds) return local; Mesh m = RenderedMesh; return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero); }
            set { local = value; hasLocalBounds = true; }
        }
        internal virtual Mesh RenderedMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
        // The local bounds' eight corners carried into world space, boxed.
        public Bounds bounds
        {
            get
            {
                if (!hasLocalBounds && RenderedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = localBounds; Vector3 min = b.min, max = b.max; var corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    corners[i] = transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                return Mesh.Box(corners);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        public Transform[] bones { get { return (Transform[])boneList.Clone(); } internal set { boneList = (Transform[])value.Clone(); } }
        public Mesh sharedMesh { get; internal set; }
        internal override Mesh RenderedMesh { get { return sharedMesh; } }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public Texture cookie { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
    }

    public class Camera : Behaviour
    {
        public bool allowHDR { get; set; } = true;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public RenderTexture targetTexture { get; set; }
        // The first enabled camera on an active object tagged MainCamera, else null.
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.enabled && go.activeInHierarchy) return c;
                }
                return null;
            }
        }
        // There is no renderer: nothing is drawn into targetTexture or the screen.
        public void Render() { }
    }

    public sealed class ParticleSystem : Component
    {
        // Main
        float duration = 5, simulationSpeed = 1; bool loop = true, playOnAwake = true, prewarm; int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace; MinMaxGradient startColor = Color.white;
        MinMaxCurve startLifetime = 5, startSize = 1, startSpeed = 5, gravityModifier = 0;
        // Emission, shape, over-lifetime modules
        bool emissionEnabled = true; MinMaxCurve rateOverTime = 10;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; float shapeAngle = 25, shapeRadius = 1; Vector3 shapeRotation, shapeScale = Vector3.one;
        bool colorEnabled; MinMaxGradient colorGradient = Color.white;
        bool sizeEnabled; MinMaxCurve sizeCurve = 1;
        bool velocityEnabled; ParticleSystemSimulationSpace velocitySpace; MinMaxCurve velocityX = 0, velocityY = 0, velocityZ = 0;
        /// <summary>
        /// Nothing advances time here. A system that does not loop stays marked as playing after
        /// its duration has passed, whereas Unity stops it.
        /// </summary>
        internal bool isPlaying; internal int particleCount;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }

        // A particle system brings its renderer, and plays on awake unless told otherwise. Particles are counted, not simulated.
        internal override void EngineAwake()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (playOnAwake) isPlaying = true;
        }
        /// <summary>
        /// Unity's Play() also plays the child systems by default. Here only this system is marked
        /// as playing, and no particles are emitted.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
            if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>()) if (child != this) child.Stop(false, stopBehavior);
        }
        /// <summary>
        /// Unity's Clear() also clears the child systems by default. This one empties only its own
        /// count.
        /// </summary>
        public void Clear() { particleCount = 0; }
        public void Emit(int count) { particleCount = Math.Min(maxParticles, particleCount + Math.Max(0, count)); }

        public struct MinMaxCurve
        {
            internal float constantMin, constantMax, curveMultiplier; internal AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
        public struct MinMaxGradient
        {
            internal Color color; internal Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient { color = color }; }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient { gradient = gradient }; }
        }
        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public bool prewarm { get { return s.prewarm; } set { s.prewarm = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public float simulationSpeed { get { return s.simulationSpeed; } set { s.simulationSpeed = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public float angle { get { return s.shapeAngle; } set { s.shapeAngle = value; } }
            public float radius { get { return s.shapeRadius; } set { s.shapeRadius = value; } }
            public Vector3 rotation { get { return s.shapeRotation; } set { s.shapeRotation = value; } }
            public Vector3 scale { get { return s.shapeScale; } set { s.shapeScale = value; } }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.colorEnabled; } set { s.colorEnabled = value; } }
            public MinMaxGradient color { get { return s.colorGradient; } set { s.colorGradient = value; } }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.sizeEnabled; } set { s.sizeEnabled = value; } }
            public MinMaxCurve size { get { return s.sizeCurve; } set { s.sizeCurve = value; } }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s.velocityEnabled; } set { s.velocityEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velocitySpace; } set { s.velocitySpace = value; } }
            public MinMaxCurve x { get { return s.velocityX; } set { s.velocityX = value; } }
            public MinMaxCurve y { get { return s.velocityY; } set { s.velocityY = value; } }
            public MinMaxCurve z { get { return s.velocityZ; } set { s.velocityZ = value; } }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float minParticleSize { get; set; } = 0;
        public float maxParticleSize { get; set; } = .5f;
    }

    public class Font : Object
    {
        internal Font(string name)
        {
            this.name = name;
            material = new Material(Shader.Find("Standard")) { name = "Font Material", mainTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Font Texture" } };
        }
        public Material material { get; private set; }
        // No glyph rasteriser: the font texture stays blank.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        // A text mesh is drawn by the MeshRenderer it requires.
        internal override void EngineAwake() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }

    public class AnimationClip : Object
    {
        internal float clipLength; internal bool hasCurves;
        internal AnimationClip() { }
        public float length { get { return clipLength; } }
        public bool empty { get { return !hasCurves; } }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] clips = new AnimationClip[0];
        internal RuntimeAnimatorController() { }
        public AnimationClip[] animationClips { get { return (AnimationClip[])clips.Clone(); } internal set { clips = (AnimationClip[])value.Clone(); } }
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal readonly List<string> layers = new List<string> { "Base Layer" };
    }

    public class Animator : Behaviour
    {
        // Playback state; owned by one animator, so a copy made by Instantiate takes its own on first use.
        sealed class State
        {
            internal Animator owner;
            internal Dictionary<int, float> floats = new Dictionary<int, float>(), dampSpeed = new Dictionary<int, float>(), weights = new Dictionary<int, float>();
            internal HashSet<int> triggers = new HashSet<int>();
            internal Dictionary<int, int> stateHash = new Dictionary<int, int>(); internal Dictionary<int, float> stateTime = new Dictionary<int, float>();
            internal State For(Animator a)
            {
                return owner == a ? this : new State
                {
                    owner = a, floats = new Dictionary<int, float>(floats), dampSpeed = new Dictionary<int, float>(dampSpeed), weights = new Dictionary<int, float>(weights),
                    triggers = new HashSet<int>(triggers), stateHash = new Dictionary<int, int>(stateHash), stateTime = new Dictionary<int, float>(stateTime)
                };
            }
        }
        State state;
        State S { get { return state = (state ?? new State()).For(this); } }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters { get { return runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0]; } }
        public int GetLayerIndex(string layerName) { return runtimeAnimatorController != null ? runtimeAnimatorController.layers.IndexOf(layerName) : -1; }
        public void SetLayerWeight(int layerIndex, float weight) { S.weights[layerIndex] = weight; }
        internal float GetLayerWeight(int layerIndex) { return S.weights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1 : 0; }
        public void SetFloat(string name, float value) { S.floats[StringToHash(name)] = value; }
        // Damped toward the value: a critically damped spring reaching it in about dampTime.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            State s = S; s.floats.TryGetValue(id, out float current); s.dampSpeed.TryGetValue(id, out float speed);
            if (dampTime <= 0 || deltaTime <= 0) { s.floats[id] = dampTime <= 0 ? value : current; s.dampSpeed[id] = 0; return; }
            float omega = 2 / dampTime, x = omega * deltaTime, decay = 1 / (1 + x + .48f * x * x + .235f * x * x * x);
            float change = current - value, temp = (speed + omega * change) * deltaTime;
            s.dampSpeed[id] = (speed - omega * temp) * decay;
            s.floats[id] = value + (change + temp) * decay;
        }
        internal float GetFloat(string name) { return S.floats.TryGetValue(StringToHash(name), out float v) ? v : 0; }
        /// <summary>
        /// Nothing here consumes the trigger, so it stays set. In Unity, a transition that uses the
        /// trigger resets it.
        /// </summary>
        public void SetTrigger(string name) { S.triggers.Add(StringToHash(name)); }
        internal bool IsTriggerSet(string name) { return S.triggers.Contains(StringToHash(name)); }
        public void Play(string stateName, int layer, float normalizedTime) { State s = S; s.stateHash[layer] = StringToHash(stateName); s.stateTime[layer] = normalizedTime; }
        internal int CurrentState(int layer) { return S.stateHash.TryGetValue(layer, out int h) ? h : 0; }
        internal float CurrentTime(int layer) { return S.stateTime.TryGetValue(layer, out float t) ? t : 0; }
        // Advances the playing states by their clips' length; with no clips to evaluate, no bone moves.
        public void Update(float deltaTime)
        {
            State s = S; AnimationClip[] clips = runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
            float length = clips.Length > 0 && clips[0] != null && clips[0].length > 0 ? clips[0].length : 1;
            foreach (int layer in new List<int>(s.stateTime.Keys)) s.stateTime[layer] += deltaTime / length;
        }
        // CRC-32 of the name's UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float reflectionIntensity { get; set; } = 1;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; }
        public static float shadowDistance { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static ShadowQuality shadows { get; set; }
    }

    public static class ScreenCapture
    {
        // No renderer, so no image: the request is reported and no file is written.
        public static void CaptureScreenshot(string filename) { Console.WriteLine("ScreenCapture.CaptureScreenshot: " + filename); }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        internal T value; internal bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
    }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public enum Tonemapper { ACES = 2 }
    public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }
    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), threshold = new FloatParameter { value = 1 }, softKnee = new FloatParameter { value = .5f };
    }
    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public TonemapperParameter tonemapper = new TonemapperParameter();
        public FloatParameter postExposure = new FloatParameter(), contrast = new FloatParameter(), saturation = new FloatParameter();
    }
    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), smoothness = new FloatParameter { value = .2f };
    }
    public sealed class AmbientOcclusion : PostProcessEffectSettings { }

    public sealed class PostProcessProfile : ScriptableObject
    {
        internal readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            if (HasSettings<T>()) throw new InvalidOperationException("An effect of type " + typeof(T).Name + " already exists in the profile");
            T effect = ScriptableObject.CreateInstance<T>(); effect.name = typeof(T).Name; settings.Add(effect); return effect;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings { foreach (var s in settings) if (s is T) return true; return false; }
    }
    public sealed class PostProcessResources : ScriptableObject { }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None = 0 }
        public Antialiasing antialiasingMode;
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        internal PostProcessResources resources;
        public void Init(PostProcessResources resources) { this.resources = resources; }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile own;
        public bool isGlobal;
        public float priority;
        // As in the package: reading the profile before one was given makes the volume its own empty one.
        public PostProcessProfile profile { get { if (own == null) own = ScriptableObject.CreateInstance<PostProcessProfile>(); return own; } set { own = value; } }
    }
}

// Namespaces the game imports without using anything from them.
namespace UnityEngine.UI { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Profiling { internal static class NamespacePlaceholder { } }
namespace UnityEngine.Networking { internal static class NamespacePlaceholder { } }
namespace UnityEngine.SceneManagement { internal static class NamespacePlaceholder { } }
