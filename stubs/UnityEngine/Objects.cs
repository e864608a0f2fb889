// Stand-in for the Unity engine's object model: Object (with Unity's "destroyed compares == null"), GameObject, Component,
// Transform (hierarchy, local/world pose), Behaviour, MonoBehaviour (coroutines), ScriptableObject, TextAsset, the yield
// instructions and the attributes the game's scripts carry. Lifecycle calls (Awake, OnEnable, Start, Update, ...) are made by
// the frame loop in EngineLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Quad = 5 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        internal RuntimeInitializeLoadType loadType { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        internal int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { this.min = min; }
        internal readonly float min;
    }

    public class Object
    {
        static int s_nextId;
        internal int m_instanceId = Interlocked.Increment(ref s_nextId);
        internal string m_name;
        internal bool m_destroyed;

        /// <summary>
        /// The name stays readable and writable after the object is destroyed, since m_destroyed is
        /// not checked here. Unity throws a MissingReferenceException for both once the object is
        /// gone.
        /// </summary>
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name ?? "";
        internal virtual void SetName(string value) => m_name = value;
        public HideFlags hideFlags { get; set; }
        internal int GetInstanceID() => m_instanceId;

        // Unity's equality: a destroyed object equals null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_destroyed, yNull = (object)y == null || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => EngineLoop.QueueDestroy(obj, t);
        internal static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => EngineLoop.Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => EngineLoop.Instantiate(original, parent, worldPositionStays);

        public static T FindAnyObjectByType<T>() where T : Object => EngineLoop.FindFirst<T>();
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.FindFirst<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => EngineLoop.FindAll<T>();

        // A field-for-field copy with fresh identity (Instantiate builds on it).
        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_instanceId = Interlocked.Increment(ref s_nextId);
            copy.m_destroyed = false;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>(4);
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_activeH, m_isAsset;
        internal int m_layer, m_regIndex = -1;
        internal string m_tag = "Untagged";

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            m_name = name ?? "";
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            m_activeH = true;
            EngineLoop.Register(this);
            EngineLoop.EngineAwake(m_transform);
            if (components != null) foreach (Type type in components) AddComponent(type);
        }
        // A bare object for Instantiate: no Transform yet, not active until the copy is complete.
        internal GameObject(GameObject original)
        {
            m_name = original.m_name; m_layer = original.m_layer; m_tag = original.m_tag;
            m_activeSelf = original.m_activeSelf; hideFlags = original.hideFlags;
            EngineLoop.Register(this);
        }

        public Transform transform => m_transform;
        public int layer { get => m_layer; set => m_layer = value; }
        internal string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeH;
        public void SetActive(bool value)
        {
            // SetActive on a destroyed object returns quietly here, while Unity throws a
            // MissingReferenceException for calls on a destroyed GameObject.
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            EngineLoop.RefreshActive(this);
        }
        // A prefab asset: kept out of the scene (not active, not found, no messages) until instantiated.
        internal void MakeAsset() => EngineLoop.MarkAssetTree(this);

        public T AddComponent<T>() where T : Component => (T)EngineLoop.AddComponent(this, typeof(T));
        internal Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);

        public T GetComponent<T>()
        {
            var list = m_components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T found) return found;
            return default;
        }
        internal Component GetComponent(Type type)
        {
            var list = m_components;
            for (int i = 0; i < list.Count; i++) if (type.IsInstanceOfType(list[i])) return list[i];
            return null;
        }
        public T GetComponentInChildren<T>() => FindInChildren<T>(this, false);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        internal static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.m_activeH) return default;
            var list = go.m_components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T found) return found;
            var children = go.m_transform.m_children;
            if (children != null)
                for (int i = 0; i < children.Count; i++)
                {
                    T found = FindInChildren<T>(children[i].m_go, includeInactive);
                    if (found != null) return found;
                }
            return default;
        }
        internal static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.m_activeH) return;
            var list = go.m_components;
            for (int i = 0; i < list.Count; i++) if (list[i] is T found) result.Add(found);
            var children = go.m_transform.m_children;
            if (children != null)
                for (int i = 0; i < children.Count; i++) CollectInChildren(children[i].m_go, includeInactive, result);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreatePrimitiveMesh(type);
            Physics.AddPrimitiveCollider(go, type);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) => EngineLoop.FindWithTag(tag);
    }

    public class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => (object)m_go == null ? null : m_go.m_transform;
        internal override string GetName() => (object)m_go != null ? m_go.GetName() : base.GetName();
        internal override void SetName(string value) { if ((object)m_go != null) m_go.SetName(value); else base.SetName(value); }

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T GetComponentInChildren<T>() => GameObject.FindInChildren<T>(m_go, false);
        public T GetComponentInChildren<T>(bool includeInactive) => GameObject.FindInChildren<T>(m_go, includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_go.m_transform; (object)t != null; t = t.m_parent)
            {
                if (!t.m_go.m_activeH) continue;
                T found = t.m_go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);

        public void SendMessage(string methodName) => EngineLoop.SendMessage(m_go, methodName, null, false);
        public void SendMessage(string methodName, object value) => EngineLoop.SendMessage(m_go, methodName, value, true);

        // Engine-side hooks for the stand-in's own components: right after the component is attached (also on Instantiate's
        // copies), and when it is destroyed.
        internal virtual void EngineAwake() { }
        internal virtual void EngineDestroy() { }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_lp;
        internal Quaternion m_lr = Quaternion.identity;
        internal Vector3 m_ls = Vector3.one;
        internal Transform m_parent;
        internal List<Transform> m_children;
        // World pose cache: valid implies the parent's is valid too, so invalidation stops at an already-invalid node.
        bool m_valid, m_invValid, m_invSingular;
        Affine m_world, m_inv;
        Quaternion m_wRot;

        internal Transform() { }

        public Vector3 localPosition { get => m_lp; set { m_lp = value; Invalidate(); } }
        public Quaternion localRotation { get => m_lr; set { m_lr = value.Normalized(); Invalidate(); } }
        public Vector3 localScale { get => m_ls; set { m_ls = value; Invalidate(); } }
        public Transform parent => m_parent;

        public Vector3 position
        {
            get { Validate(); return new Vector3(m_world.m03, m_world.m13, m_world.m23); }
            set { m_lp = (object)m_parent == null ? value : m_parent.InverseTransformPoint(value); Invalidate(); }
        }
        public Quaternion rotation
        {
            get { Validate(); return m_wRot; }
            set { m_lr = ((object)m_parent == null ? value : Conjugate(m_parent.rotation) * value).Normalized(); Invalidate(); }
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        internal Vector3 localEulerAngles => m_lr.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        internal Vector3 up => rotation * Vector3.up;
        internal Vector3 lossyScale
        {
            get
            {
                Validate();
                Quaternion inv = Conjugate(m_wRot);
                return new Vector3((inv * new Vector3(m_world.m00, m_world.m10, m_world.m20)).x,
                    (inv * new Vector3(m_world.m01, m_world.m11, m_world.m21)).y,
                    (inv * new Vector3(m_world.m02, m_world.m12, m_world.m22)).z);
            }
        }
        internal Matrix4x4 localToWorldMatrix { get { Validate(); return m_world.ToMatrix(); } }
        internal Matrix4x4 worldToLocalMatrix { get { ValidateInverse(); return m_invSingular ? Matrix4x4.identity : m_inv.ToMatrix(); } }

        public Vector3 TransformPoint(Vector3 position) { Validate(); return m_world.Point(position); }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            ValidateInverse();
            if (!m_invSingular) return m_inv.Point(position);
            // A zero scale somewhere: undo step by step, leaving the flattened axes at 0.
            Vector3 p = (object)m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Conjugate(m_lr) * (p - m_lp);
            return new Vector3(m_ls.x == 0 ? 0 : p.x / m_ls.x, m_ls.y == 0 ? 0 : p.y / m_ls.y, m_ls.z == 0 ? 0 : p.z / m_ls.z);
        }
        internal Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Conjugate(rotation) * direction;
        internal Vector3 TransformVector(Vector3 vector) { Validate(); return m_world.Vector(vector); }

        // Local space, Unity's order (z, x, y) as Quaternion.Euler.
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = m_lr * Quaternion.Euler(xAngle, yAngle, zAngle);
        internal void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == (object)m_parent) return;
            for (Transform t = p; (object)t != null; t = t.m_parent)
                if ((object)t == this) { Debug.LogError("Cannot make '" + name + "' a child of itself or of one of its children."); return; }
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if ((object)m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if ((object)p != null) (p.m_children ??= new List<Transform>()).Add(this);
            if (worldPositionStays)
            {
                if ((object)p == null) { m_lp = wp; m_lr = wr; m_ls = ws; }
                else
                {
                    m_lp = p.InverseTransformPoint(wp);
                    m_lr = (Conjugate(p.rotation) * wr).Normalized();
                    Vector3 ps = p.lossyScale;
                    m_ls = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
                }
            }
            Invalidate();
            EngineLoop.RefreshActive(m_go);
        }

        internal int childCount => m_children == null ? 0 : m_children.Count;
        internal Transform GetChild(int index) => m_children[index];
        // Over a snapshot of the children, so the loop body may reparent or add.
        public IEnumerator GetEnumerator() => (m_children == null ? Array.Empty<Transform>() : m_children.ToArray()).GetEnumerator();

        internal static Quaternion Conjugate(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        internal void Invalidate()
        {
            if (!m_valid) return;
            m_valid = false; m_invValid = false;
            var children = m_children;
            if (children != null) for (int i = 0; i < children.Count; i++) children[i].Invalidate();
        }
        // For a copy made by Instantiate: nothing cached carries over.
        internal void ResetCache() { m_valid = false; m_invValid = false; m_parent = null; m_children = null; }

        void Validate()
        {
            if (m_valid) return;
            var local = new Affine(m_lr * new Vector3(m_ls.x, 0, 0), m_lr * new Vector3(0, m_ls.y, 0), m_lr * new Vector3(0, 0, m_ls.z), m_lp);
            if ((object)m_parent == null) { m_world = local; m_wRot = m_lr; }
            else
            {
                m_parent.Validate();
                m_world = Affine.Multiply(m_parent.m_world, local);
                m_wRot = (m_parent.m_wRot * m_lr).Normalized();
            }
            m_valid = true; m_invValid = false;
        }
        void ValidateInverse()
        {
            Validate();
            if (m_invValid) return;
            m_invSingular = !m_world.TryInverse(out m_inv);
            m_invValid = true;
        }

        // An affine 3x4 matrix: columns 0-2 rotation*scale (with any shear from the parents), column 3 translation.
        struct Affine
        {
            internal float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;
            internal Affine(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 t)
            {
                m00 = c0.x; m10 = c0.y; m20 = c0.z; m01 = c1.x; m11 = c1.y; m21 = c1.z;
                m02 = c2.x; m12 = c2.y; m22 = c2.z; m03 = t.x; m13 = t.y; m23 = t.z;
            }
            internal static Affine Multiply(in Affine a, in Affine b) => new Affine
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20,
                m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
                m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
                m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03,
                m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20,
                m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
                m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
                m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13,
                m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20,
                m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,
                m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22,
                m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23,
            };
            internal Vector3 Point(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
            internal Vector3 Vector(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z,
                m10 * p.x + m11 * p.y + m12 * p.z, m20 * p.x + m21 * p.y + m22 * p.z);
            internal bool TryInverse(out Affine inv)
            {
                double c00 = (double)m11 * m22 - (double)m12 * m21, c01 = (double)m02 * m21 - (double)m01 * m22, c02 = (double)m01 * m12 - (double)m02 * m11;
                double det = m00 * c00 + m10 * c01 + m20 * c02;
                inv = default;
                if (Math.Abs(det) < 1e-24) return false;
                double k = 1.0 / det;
                inv.m00 = (float)(c00 * k); inv.m01 = (float)(c01 * k); inv.m02 = (float)(c02 * k);
                inv.m10 = (float)(((double)m12 * m20 - (double)m10 * m22) * k);
                inv.m11 = (float)(((double)m00 * m22 - (double)m02 * m20) * k);
                inv.m12 = (float)(((double)m02 * m10 - (double)m00 * m12) * k);
                inv.m20 = (float)(((double)m10 * m21 - (double)m11 * m20) * k);
                inv.m21 = (float)(((double)m01 * m20 - (double)m00 * m21) * k);
                inv.m22 = (float)(((double)m00 * m11 - (double)m01 * m10) * k);
                inv.m03 = -(inv.m00 * m03 + inv.m01 * m13 + inv.m02 * m23);
                inv.m13 = -(inv.m10 * m03 + inv.m11 * m13 + inv.m12 * m23);
                inv.m23 = -(inv.m20 * m03 + inv.m21 * m13 + inv.m22 * m23);
                return true;
            }
            internal Matrix4x4 ToMatrix() => new Matrix4x4
            {
                m00 = m00, m01 = m01, m02 = m02, m03 = m03, m10 = m10, m11 = m11, m12 = m12, m13 = m13,
                m20 = m20, m21 = m21, m22 = m22, m23 = m23, m33 = 1
            };
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour behaviour) EngineLoop.EnabledChanged(behaviour);
                else EngineEnabledChanged();
            }
        }
        internal bool isActiveAndEnabled => m_enabled && (object)m_go != null && m_go.m_activeH;
        // For the stand-in's own behaviours (Light, Camera, AudioSource...): enabled was toggled.
        internal virtual void EngineEnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal EngineLoop.Messages m_messages;
        internal long m_seq;
        internal bool m_awoken, m_started, m_enableCalled;
        internal int m_coroutines;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        internal void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        internal void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.AwakeScriptable(instance);
            return instance;
        }
    }

    public class TextAsset : Object
    {
        readonly string m_text;
        internal TextAsset(string text) { m_text = text ?? ""; }
        public string text => m_text;
        public override string ToString() => m_text;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        internal int kind, notBeforeFrame;   // kind: EngineLoop.Wait*
        internal double until;
        internal Coroutine waitingOn;
        internal List<Coroutine> waiters;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
