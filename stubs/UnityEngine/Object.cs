// Stand-in for the Unity engine's object model (not the real UnityEngine): objects that equal null
// once destroyed, GameObjects with components and active state, behaviours whose messages
// (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) are called by name, coroutines, Instantiate
// and FindObjectsOfType. The frame loop that drives them is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => m_id;
        public override string ToString() => name;

        /// <summary>
        /// The delay t is ignored, so a timed Destroy goes the same way as one with no delay,
        /// unlike Unity, which waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        /// <summary>Marks the object's root GameObject to survive scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var srcGo = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = Cloner.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Engine.Activate(clone);
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var result = Instantiate(original);
            var t = (result as GameObject)?.transform ?? (result as Component).transform;
            t.position = position;
            t.rotation = rotation;
            return result;
        }

        /// <summary>Active scene objects only; prefabs kept under an inactive holder are skipped.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            var tr = rect ? new RectTransform() : new Transform();
            tr.m_gameObject = this;
            m_components.Add(tr);
            Engine.Register(this);
            if (components == null) return;
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var go in Engine.Walk(m_gameObject))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, unlike Unity's GetComponentInParent, which skips
            // them unless includeInactive is passed.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken)
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
        internal bool m_done;
        internal float m_resumeAt;
        internal int m_resumeFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        /// <summary>Runs to the first yield at once, as Unity does; refused on an inactive object.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_routine = routine, m_owner = this };
            m_coroutines.Add(co);
            Engine.Resume(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        internal void StopAllCoroutines()
        {
            foreach (var c in m_coroutines) c.m_done = true;
            m_coroutines.Clear();
        }
    }

    /// <summary>Instantiate's copy: public and [SerializeField] fields, references inside the copied
    /// tree pointed at their copies, plain data classes and collections copied deep.</summary>
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = Build(src, null, map);
            foreach (var g in Engine.Walk(src).ToList())
                foreach (var c in g.m_components.Skip(1))
                    CopyFields(c, (Component)map[c], map);
            go.m_activeSelf = src.m_activeSelf;
            return go;
        }

        private static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            go.m_activeSelf = false;
            go.transform.SetParent(parent, false);
            go.transform.CopyFrom(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.m_components.Skip(1))
                map[c] = go.AddComponent(c.GetType());
            foreach (var child in src.transform.m_children.ToList())
                Build(child.gameObject, go.transform, map).m_activeSelf = child.gameObject.m_activeSelf;
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // The walk stops before Behaviour, so the clone of a disabled component comes out
            // enabled, whereas Unity's copy keeps the enabled flag; public fields marked
            // NonSerialized are copied too, which Unity skips.
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly)
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Delegate) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            var type = v.GetType();
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Copy(arr.GetValue(i), map), i);
                return copy;
            }
            // Dictionaries are copied deep here, while Unity's serializer does not serialize them
            // and leaves the clone's field as its initializer made it.
            if (v is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (DictionaryEntry e in dict) copy[e.Key] = Copy(e.Value, map);
                return copy;
            }
            if (v is IList list)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (var e in list) copy.Add(Copy(e, map));
                return copy;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return v;
            // Plain objects are copied whether or not they are marked Serializable, and one shared
            // by two fields stays shared in the copy through map; Unity's serializer skips
            // unmarked classes and gives each field its own copy unless SerializeReference is
            // used.
            var obj = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            map[v] = obj;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(obj, Copy(f.GetValue(v), map));
            return obj;
        }
    }
}
