// Stand-in for the engine (Unity): its object model. Object (== null once destroyed, Destroy, Instantiate,
// FindObjectsByType), GameObject (active flags, components), Component, Behaviour, MonoBehaviour and the
// messages the engine sends them (Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Only None is defined in this stub, unlike Unity, whose FindObjectsSortMode also has
    /// InstanceID.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public class Object
    {
        [NonSerialized] internal bool destroyed, doomed;
        [NonSerialized] private string _name;
        [NonSerialized] private readonly int _id = ++s_ids;
        private static int s_ids;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj || obj.doomed) return;
            obj.doomed = true;
            s_pendingDestroy.Add(obj);
            Layout.Dirty();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original is Component c ? c.gameObject : original as GameObject;
            // A null original here fails with a NullReferenceException from GetType in the branch
            // below, unlike Unity, which throws an ArgumentException saying the object to
            // instantiate is null.
            if (src == null)
            {
                var copy = (T)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneShell(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            clone.name = src.name + "(Clone)";
            clone.transform.SetParentQuiet(parent);
            clone.RegisterTree();
            if (clone.activeInHierarchy) clone.Activate(true);
            return (T)map[original];
        }

        /// <summary>Copies the fields the engine would serialize, references into the cloned hierarchy remapped
        /// to the clone. Fields marked [NonSerialized] or readonly, and values of types the engine cannot
        /// serialize (dictionaries, sets, plain classes without [Serializable]) keep what the clone was built with.</summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            // Private fields are copied here even without [SerializeField], unlike Unity, whose
            // Instantiate copies only public fields and those marked [SerializeField], so a clone
            // here can carry private state that a clone in Unity would not.
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && TryClone(f.GetValue(from), map, depth, out var v)) f.SetValue(to, v);
        }

        /// <summary>Objects are remapped, events, arrays, lists and [Serializable] classes copied (ten levels deep,
        /// as the engine does); strings, values and delegates kept.</summary>
        private static bool TryClone(object v, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = v;
            switch (v)
            {
                // Delegate fields keep the original's reference in this stub, whereas Unity cannot
                // serialize delegates, so its clones keep whatever the field initializer gave
                // them.
                case null: case string: case Delegate: return true;
                case Object o: copy = map.TryGetValue(o, out var m) ? m : o; return true;
                case Events.UnityEventBase e: copy = e.Copy(); return true;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(TryClone(arr.GetValue(i), map, depth, out var x) ? x : null, i);
                    copy = arr;
                    return true;
            }
            Type type = v.GetType();
            if (type.IsValueType) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) list.Add(TryClone(x, map, depth, out var c) ? c : null);
                copy = list;
                return true;
            }
            if (depth >= 10 || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return false;
            copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, copy, map, depth + 1);
            return true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy)
                .SelectMany(g => g is T ? new Object[] { g } : g.m_components.Where(c => c is T && !c.destroyed).Cast<Object>())
                .Cast<T>().ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        [ThreadStatic] internal static GameObject s_constructing;
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentQuiet(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            s_all.Add(this);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        private GameObject(bool _) { }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object is ignored silently here, unlike Unity, which throws a
            // MissingReferenceException when SetActive is called on it.
            if (value == _active || destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Activate(!was);
            Layout.Dirty();
        }

        /// <summary>Sends Awake/OnEnable (or OnDisable) through the hierarchy after its active state in the hierarchy changed.</summary>
        internal void Activate(bool on)
        {
            if (activeInHierarchy != on) return;
            foreach (var c in m_components.ToArray())
            {
                if (c.destroyed || c.gameObject != this) continue;
                if (on) c.OnActivated(); else c.OnDeactivated();
            }
            foreach (var child in transform.Children())
                if (child.gameObject.activeSelf) child.gameObject.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ToRect();
                return transform;
            }
            if (typeof(UIBehaviour).IsAssignableFrom(type) && !(transform is RectTransform)) ToRect();
            var c = AddComponentQuiet(type);
            if (activeInHierarchy) c.OnActivated();
            Layout.Dirty();
            return c;
        }

        private Component AddComponentQuiet(Type type)
        {
            var prev = s_constructing;
            s_constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                m_components.Add(c);
                return c;
            }
            finally { s_constructing = prev; }
        }

        /// <summary>The Transform is replaced by a RectTransform (the engine does it for UI components).</summary>
        private void ToRect()
        {
            var old = transform;
            var prev = s_constructing;
            s_constructing = this;
            var rt = new RectTransform();
            s_constructing = prev;
            rt.TakeOver(old);
            m_components[0] = rt;
            old.destroyed = true;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.m_awoken) { if (activeInHierarchy && b.enabled) b.SendMessage("OnDisable"); b.SendMessage("OnDestroy"); }
            c.destroyed = true;
            m_components.Remove(c);
            Layout.Dirty();
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) { _active = false; Activate(false); }
            foreach (var child in transform.Children()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray())
                if (c is Behaviour b && b.m_awoken) b.SendMessage("OnDestroy");
            transform.SetParentQuiet(null);
            foreach (var c in m_components) c.destroyed = true;
            destroyed = true;
            s_all.Remove(this);
            Layout.Dirty();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children()) Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        internal void RegisterTree()
        {
            s_all.Add(this);
            foreach (var child in transform.Children()) child.gameObject.RegisterTree();
        }

        /// <summary>A clone of the hierarchy, not yet registered, components built without messages; map filled.</summary>
        internal static GameObject CloneShell(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = src.name, _active = src._active };
            map[src] = go;
            foreach (var c in src.m_components)
                if (!c.destroyed) map[c] = go.AddComponentQuiet(c.GetType());
            foreach (var child in src.transform.Children())
                CloneShell(child.gameObject, map).transform.SetParentQuiet(go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _go = GameObject.s_constructing;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);
        internal virtual void OnActivated() { }
        internal virtual void OnDeactivated() { }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_awoken, m_started;
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (m_awoken && gameObject.activeInHierarchy) SendMessage(value ? "OnEnable" : "OnDisable");
                Layout.Dirty();
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;

        internal override void OnActivated()
        {
            if (!m_awoken) { m_awoken = true; SendMessage("Awake"); }
            if (_enabled && !destroyed && gameObject.activeInHierarchy) SendMessage("OnEnable");
        }

        internal override void OnDeactivated()
        {
            if (m_awoken && _enabled) SendMessage("OnDisable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the named parameterless message, private or public, declared anywhere up the class chain.
        /// An exception is logged, as the engine does, and the caller goes on.</summary>
        internal void SendMessage(string message)
        {
            // Only this component's own method is called, and a missing method is skipped
            // silently; Unity's Component.SendMessage calls the method on every MonoBehaviour of
            // the GameObject and by default logs an error when none has it.
            var type = GetType();
            if (!s_messages.TryGetValue((type, message), out var m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    /// <summary>
    /// Empty in this stub, so nothing of Unity's MonoBehaviour such as StartCoroutine, Invoke or
    /// print is available.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, unlike Unity, whose CreateInstance also sends Awake and
        /// OnEnable to the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
