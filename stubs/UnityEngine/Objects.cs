// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Time, Debug) and for the engine's player loop (EngineLoop), which calls the messages
// Awake, Start, Update, OnDisable and OnDestroy by name as Unity does. Not the engine: plain state and calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public int GetInstanceID() { return m_id; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) { return aNull && bNull; }
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Only a GameObject can be passed here, since a component fails the cast below. Unity
        /// clones a component's whole object and returns the copy of that component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject o = (GameObject)(Object)original;
            return (T)(Object)EngineLoop.Clone(o, parent, o.transform.position, o.transform.rotation, false);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)(Object)EngineLoop.Clone((GameObject)(Object)original, null, position, rotation, true);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineLoop.s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        /// <summary>
        /// With no delay, the object is destroyed at once and compares equal to null immediately.
        /// Unity waits until the current Update loop has finished.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) { return; }
            if (t > 0f) { EngineLoop.s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }
            else { EngineLoop.DestroyNow(obj); }
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        readonly Transform m_transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            EngineLoop.s_objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) { return; }
            List<GameObject> before = EngineLoop.ActiveSubtree(this);
            m_activeSelf = value;
            List<GameObject> after = EngineLoop.ActiveSubtree(this);
            // Only Awake is sent on activation, never OnEnable. Unity also sends OnEnable to each
            // enabled behaviour, both here and when AddComponent runs or enabled is set to true.
            if (value) { EngineLoop.Activated(after); }
            else { EngineLoop.Deactivated(before); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) { EngineLoop.Wake(c); }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) { if (c is T t && !c.m_destroyed) { return t; } }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (GameObject go in EngineLoop.Subtree(m_gameObject))
            {
                if (!includeInactive && !go.activeInHierarchy) { continue; }
                foreach (Component c in go.m_components) { if (c is T t && !c.m_destroyed) { found.Add(t); } }
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) { return; }
                m_enabled = value;
                if (!value && m_awoken && gameObject.activeInHierarchy) { EngineLoop.Send(this, "OnDisable"); }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>Keeps every logged message, in order, for a host to read.</summary>
    public static class Debug
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Log(object message) { Messages.Add(Convert.ToString(message)); }
        public static void Log(object message, Object context) { Log(message); }
        /// <summary>
        /// Warnings and errors go into the same list as plain messages, with no mark of their
        /// level, and the context is ignored. Unity keeps each entry's level.
        /// </summary>
        public static void LogWarning(object message) { Log(message); }
        public static void LogWarning(object message, Object context) { Log(message); }
        public static void LogError(object message) { Log(message); }
        public static void LogError(object message, Object context) { Log(message); }
    }

    /// <summary>
    /// The engine's player loop: Awake when a component comes alive on an active object, Start before its
    /// first Update, Update each Step, OnDisable and OnDestroy; Instantiate's copying and Destroy.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<Behaviour> live = s_objects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components.OfType<Behaviour>())
                .Where(b => b.m_enabled && b.m_awoken)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (Behaviour b in live)
            {
                if (!b.m_started && IsLive(b)) { b.m_started = true; Send(b, "Start"); }
            }
            // Only Start and Update are sent; Unity also runs FixedUpdate and LateUpdate each
            // frame.
            foreach (Behaviour b in live) { if (IsLive(b)) { Send(b, "Update"); } }
            foreach (KeyValuePair<Object, float> due in s_pendingDestroy.Where(p => p.Value <= Time.time).ToList())
            {
                s_pendingDestroy.Remove(due);
                DestroyNow(due.Key);
            }
        }

        /// <summary>Forgets every object and restarts the clock.</summary>
        public static void Reset()
        {
            s_objects.Clear();
            s_pendingDestroy.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        static bool IsLive(Behaviour b) { return !b.m_destroyed && b.m_enabled && b.gameObject.activeInHierarchy; }

        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) { continue; }
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }

        internal static void Wake(Component c)
        {
            if (c.m_awoken || c.m_destroyed) { return; }
            c.m_awoken = true;
            Send(c, "Awake");
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                foreach (GameObject go in Subtree(root.transform.GetChild(i).gameObject)) { yield return go; }
            }
        }

        internal static List<GameObject> ActiveSubtree(GameObject root)
        {
            return Subtree(root).Where(go => go.activeInHierarchy).ToList();
        }

        internal static void Activated(List<GameObject> objects)
        {
            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_components.ToList()) { Wake(c); }
            }
        }

        internal static void Deactivated(List<GameObject> objects)
        {
            foreach (GameObject go in objects)
            {
                foreach (Behaviour b in go.m_components.OfType<Behaviour>().ToList())
                {
                    if (b.m_awoken && b.m_enabled) { Send(b, "OnDisable"); }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) { return; }
            GameObject go = obj as GameObject;
            if (go == null)
            {
                Component c = obj as Component;
                if (c != null)
                {
                    if (c is Behaviour b && b.m_awoken && b.m_enabled && c.gameObject.activeInHierarchy) { Send(c, "OnDisable"); }
                    if (c.m_awoken) { Send(c, "OnDestroy"); }
                    c.gameObject.m_components.Remove(c);
                }
                obj.m_destroyed = true;
                return;
            }
            List<GameObject> all = Subtree(go).ToList();
            if (go.activeInHierarchy) { Deactivated(all.Where(g => g.activeInHierarchy).ToList()); }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToList())
                {
                    if (c.m_awoken) { Send(c, "OnDestroy"); }
                    c.m_destroyed = true;
                }
                g.m_destroyed = true;
                s_objects.Remove(g);
            }
            go.transform.SetParent(null, false);
        }

        internal static GameObject Clone(GameObject original, Transform parent, Vector3 position, Quaternion rotation, bool placed)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyStructure(original, map);
            root.name = original.name + "(Clone)";
            root.m_activeSelf = false;
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component) { CopyFields(pair.Key, pair.Value, map); }
            }
            root.transform.SetParent(parent, false);
            if (placed) { root.transform.position = position; root.transform.rotation = rotation; }
            root.SetActive(original.m_activeSelf);
            return root;
        }

        static GameObject CopyStructure(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(src.name);
            copy.layer = src.layer;
            copy.m_activeSelf = src.m_activeSelf;
            map[src] = copy;
            map[src.transform] = copy.transform;
            foreach (Component c in src.m_components)
            {
                if (c is Transform) { continue; }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                if (c is Behaviour b) { ((Behaviour)cc).m_enabled = b.m_enabled; }
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CopyStructure(src.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // Public fields are copied; references into the copied hierarchy point at the copies, as in Unity.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            // Only public fields are copied. A private field marked SerializeField keeps its
            // default in the copy, and a public field marked NonSerialized is still copied; Unity
            // does the opposite in both cases.
            foreach (FieldInfo f in src.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.IsInitOnly) { continue; }
                f.SetValue(dst, Remap(f.GetValue(src), map));
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            // A null stays null. Unity's serializer gives the clone an empty array or list, or a
            // new instance of a serializable plug-in class, instead.
            if (value == null) { return null; }
            Object obj = value as Object;
            if (obj != null) { return map.TryGetValue(obj, out Object mapped) ? mapped : obj; }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) { copy.SetValue(Remap(array.GetValue(i), map), i); }
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) { copy.Add(Remap(item, map)); }
                return copy;
            }
            if (type.IsClass && type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            // Other values pass through unchanged: a struct is copied, but a reference such as a
            // dictionary is shared with the original. Unity does not serialize dictionaries, so
            // the clone keeps its own initial value.
            return value;
        }
    }
}
