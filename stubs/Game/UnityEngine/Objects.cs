// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Transform and RectTransform. One scene is kept as a list of live game objects;
// a destroyed object compares equal to null, Instantiate copies a hierarchy or a definition, and a
// Transform computes world positions and rotations from its parent chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every live object, in creation order; the scene's queries read it.</summary>
        internal static readonly List<Object> s_All = new List<Object>();
        static int s_nextId;
        int _id = ++s_nextId;
        internal bool m_Destroyed;
        internal bool m_Persistent;

        public Object() { s_All.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Dead(this);
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = GameObject.Copy(go, parent);
                return (T)(Object)copy;
            }
            if (original is Component c) return (T)(Object)Instantiate(c.gameObject, parent).GetComponent(c.GetType());
            T clone = (T)original.MemberwiseClone();
            clone.Reborn(original.name + "(Clone)");
            return clone;
        }

        internal void Reborn(string newName)
        {
            NewPointer();
            _id = ++s_nextId;
            m_Destroyed = false;
            m_Persistent = false;
            name = newName;
            s_All.Add(this);
        }

        /// <summary>
        /// Destroy takes effect at once in this stub, the same as DestroyImmediate; Unity waits
        /// until the end of the current frame before destroying the object.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed() { m_Destroyed = true; s_All.Remove(this); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.m_Persistent = true; else if (o != null) o.m_Persistent = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false);
        /// <summary>
        /// The sort mode is ignored here, so results always come back in creation order; Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Find<T>(false);
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in s_All.ToArray())
            {
                if (o is not T t || o.m_Destroyed) continue;
                if (o is Component c && !includeInactive && !c.gameObject.activeInHierarchy) continue;
                if (o is GameObject g && !includeInactive && !g.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>The scene change: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject g in s_All.OfType<GameObject>().ToArray())
                if (!g.m_Destroyed && g.transform.parent == null && !g.m_Persistent) DestroyImmediate(g);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        Component Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t && m_Components.Count > 0)
            {
                Transform old = transform;
                t.CopyPlace(old);
                m_Components[0] = t;
                old.m_Destroyed = true;
                s_All.Remove(old);
            }
            else m_Components.Add(c);
            // Awake runs at once here, even when the object is inactive; Unity holds it back until
            // the game object becomes active.
            c.Awake();
            return c;
        }

        public Component AddComponent(Type t) => Attach((Component)Activator.CreateInstance(t));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => m_Components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.m_Destroyed);
        public T GetComponent<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform.m_Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// No activity check is made here, so components on inactive objects are returned; Unity's
        /// GetComponentInParent skips inactive game objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            // Only the cube gets a matching collider here, and every other shape gets a
            // MeshCollider; Unity gives a sphere a SphereCollider and a capsule or cylinder a
            // CapsuleCollider.
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh;
            return g;
        }

        /// <summary>
        /// The name has to match exactly, and a "/" is treated as part of the name; Unity reads a
        /// name containing "/" as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Find<GameObject>(false).FirstOrDefault(g => g.name == name);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.m_Children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (Component c in m_Components) c.OnDestroyed();
            transform.Detach();
        }

        /// <summary>A deep copy of the hierarchy; references inside it are pointed at the copies.</summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(original, map);
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            copy.transform.SetParent(parent, false);
            // A copy placed under a parent keeps the original's name here; Unity adds "(Clone)" to
            // the copy's name whether or not a parent is given.
            if (parent == null) copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject Clone(GameObject g, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
            copy._active = g._active;
            map[g] = copy;
            foreach (Component c in g.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component cc = c.CloneFor(copy);
                map[c] = cc;
            }
            foreach (Transform child in g.transform.m_Children)
            {
                GameObject cg = Clone(child.gameObject, map);
                cg.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public string tag => m_GameObject?.tag;

        internal virtual void Awake() { }

        internal virtual Component CloneFor(GameObject owner)
        {
            if (this is Transform && owner.m_Components.Count > 0)
            {
                Transform t = owner.transform;
                t.CopyLocal((Transform)this);
                return t;
            }
            var c = (Component)MemberwiseClone();
            c.Reborn(owner.name);
            c.m_GameObject = owner;
            owner.m_Components.Add(c);
            c.Cloned();
            return c;
        }

        /// <summary>Runs on the copy after Instantiate, to give it state of its own.</summary>
        internal virtual void Cloned() { }

        public Component GetComponent(Type t) => m_GameObject.GetComponent(t);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        internal void CopyLocal(Transform t) { localPosition = t.localPosition; localRotation = t.localRotation; localScale = t.localScale; }

        internal void CopyPlace(Transform old)
        {
            CopyLocal(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            m_Children.AddRange(old.m_Children);
            foreach (Transform c in m_Children) c.m_Parent = this;
        }

        internal void Detach() { m_Parent?.m_Children.Remove(this); m_Parent = null; }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root => m_Parent == null ? this : m_Parent.root;
        public int childCount => m_Children.Count;
        public Transform GetChild(int i) => m_Children[i];
        /// <summary>
        /// Only the direct children are matched by exact name here; Unity's Transform.Find also
        /// accepts a "/" path that leads down through descendants.
        /// </summary>
        public Transform Find(string n) => m_Children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            m_Parent = p;
            p?.m_Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? new Vector3(1f, 1f, 1f) : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_Parent == null ? new Vector3(1f, 1f, 1f) : m_Parent.lossyScale;
                return Vector3.Scale(s, localScale);
            }
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 at) { Vector3 d = at - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}
