// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour, ScriptableObject): the hierarchy, components, Unity's
// null for destroyed objects, Instantiate as a deep copy, and the MonoBehaviour life that
// Engine.StepFrame drives. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object() { Engine.Register(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        internal bool IsAlive => !m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => (object)o != null && !o.m_destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj)
        {
            if (obj) Engine.DeferDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) Engine.DestroyNow(obj);
        }

        /// <summary>
        /// Does nothing in this stub, which has no scene loading; Unity marks the object to survive
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Engine.Clone(original, null, true);
            Transform t = ((GameObject)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_asset;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        /// <summary>Objects under a bundle-loaded root are assets: they get no life calls.</summary>
        internal bool IsLive => !transform.root.gameObject.m_asset && !m_destroyed;

        internal void SetActiveSilently(bool value) => m_activeSelf = value;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            // Activation only sends Awake to behaviours not yet awoken, and deactivating calls
            // nothing; unlike Unity, OnEnable and OnDisable are never called.
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) Engine.Track(mb);
            Engine.Wake(this);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c.GetType().Name == type) return c;
            return null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Walk(includeInactive).SelectMany(g => g.m_components).Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Walk(includeInactive).SelectMany(g => g.m_components).Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        /// <summary>
        /// Inactive GameObjects are searched too; Unity's overload without includeInactive skips
        /// components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponents<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Depth first, self first; inactive branches only when asked for.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                GameObject g = stack.Pop();
                yield return g;
                List<Transform> children = g.transform.m_children;
                for (int i = children.Count - 1; i >= 0; i--)
                    if (includeInactive || children[i].gameObject.m_activeSelf)
                        stack.Push(children[i].gameObject);
            }
        }

        public void SendMessageUpwards(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (MonoBehaviour mb in t.gameObject.GetComponents<MonoBehaviour>())
                    received |= Engine.Call(mb, methodName);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject?.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        /// <summary>
        /// Setting enabled only flips the flag; Unity also calls OnEnable or OnDisable on the
        /// behaviour.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.Wake(gameObject);
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        /// <summary>
        /// A root transform keeps its place, since the stub keeps no list of scene roots; in Unity
        /// this reorders the scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == other) return true;
            return false;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * localRotation : localRotation;
            set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }

    /// <summary>
    /// The engine's loop and object registry. StepFrame is the one call that steps a frame:
    /// Start, Update and LateUpdate of live behaviours, then the deferred destroys.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<int, Object> s_objects = new Dictionary<int, Object>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();

        internal static void Register(Object o) => s_objects[o.GetInstanceID()] = o;

        internal static IEnumerable<T> All<T>() => s_objects.Values.OfType<T>();

        internal static void Track(MonoBehaviour mb) => s_behaviours.Add(mb);

        /// <summary>
        /// Only Start, Update and LateUpdate are called; unlike Unity there is no FixedUpdate,
        /// OnEnable, OnDisable or coroutine step, and deferred destroys run after LateUpdate.
        /// </summary>
        public static void StepFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] live = s_behaviours.ToArray();
            foreach (MonoBehaviour mb in live)
                if (Runs(mb) && !mb.m_started)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            foreach (MonoBehaviour mb in live)
                if (Runs(mb) && mb.m_started) Call(mb, "Update");
            foreach (MonoBehaviour mb in live)
                if (Runs(mb) && mb.m_started) Call(mb, "LateUpdate");
            Object[] doomed = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in doomed)
                if (o) DestroyNow(o);
        }

        private static bool Runs(MonoBehaviour mb) =>
            mb && mb.m_awoken && mb.enabled && mb.gameObject.activeInHierarchy && mb.gameObject.IsLive;

        /// <summary>Awake for every live behaviour under go that is now active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.IsLive || !go.activeInHierarchy) return;
            foreach (GameObject g in go.Walk(false).ToList())
                foreach (Component c in g.m_components.ToList())
                    if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed && g.activeInHierarchy)
                    {
                        mb.m_awoken = true;
                        Call(mb, "Awake");
                    }
        }

        internal static bool Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(mb, null);
                }
                catch (TargetInvocationException e)
                {
                    // A throwing message method is logged as an Error carrying the inner
                    // exception's text, where Unity reports it as LogType.Exception; the method
                    // still counts as received.
                    Debug.LogError(e.InnerException?.ToString());
                }
                return true;
            }
            return false;
        }

        internal static void DeferDestroy(Object o)
        {
            if (!s_pendingDestroy.Contains(o)) s_pendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            // Destroying a Transform is silently ignored here; Unity refuses it and logs an error.
            if (o is Transform) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList())
                    DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToList())
                    if (!(c is Transform)) DestroyNow(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                go.transform.m_destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
                c.gameObject.m_components.Remove(c);
                if (c is MonoBehaviour live) s_behaviours.Remove(live);
            }
            o.m_destroyed = true;
            s_objects.Remove(o.GetInstanceID());
        }

        // ------------------------------------------------------------------ Instantiate

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            // Instantiate works only on GameObjects in this stub: a component or ScriptableObject
            // fails this cast, where Unity clones a component's whole GameObject and returns the
            // matching copied component.
            return CloneTree((GameObject)original, parent, worldPositionStays);
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Shell(original, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, pair.Value, map);
            root.name = original.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            if (parent == null || worldPositionStays)
            {
                rt.position = original.transform.position;
                rt.rotation = original.transform.rotation;
            }
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is MonoBehaviour mb) Track(mb);
            Wake(root);
            return root;
        }

        private static GameObject Shell(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActiveSilently(original.activeSelf);
            map[original] = copy;
            Transform ot = original.transform, ct = copy.transform;
            map[ot] = ct;
            ct.localPosition = ot.localPosition;
            ct.localRotation = ot.localRotation;
            ct.localScale = ot.localScale;
            foreach (Component c in original.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in ot.m_children)
            {
                GameObject childCopy = Shell(child.gameObject, map);
                childCopy.transform.m_parent = ct;
                ct.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        internal static bool Serialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f))
                    {
                        object value = CopyValue(f.GetValue(src), map);
                        if (value != Skip) f.SetValue(dst, value);
                    }
        }

        private static object Element(object item, Dictionary<Object, Object> map)
        {
            object copy = CopyValue(item, map);
            return copy == Skip ? null : copy;
        }

        /// <summary>A value Unity doesn't serialize: the copy keeps its own default.</summary>
        private static readonly object Skip = new object();

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object inside) ? inside : o;
                case string _:
                    return value;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Element(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Element(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            // Any struct is copied whole, including custom structs not marked Serializable, which
            // Unity does not serialize at all.
            if (type.IsValueType) return value;
            if (!type.IsSerializable || typeof(Delegate).IsAssignableFrom(type) || type.IsGenericType) return Skip;
            object copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
