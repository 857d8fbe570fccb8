// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): the engine can't be had here. Objects live in one scene; a destroyed object
// compares equal to null, as in Unity. Instantiate copies a hierarchy the way Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// This stub compares references only, so a destroyed object does not Equals null; Unity's
        /// Equals treats a destroyed object as null, as == does here.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// This stub prints the short type name; Unity prints the full one, as in
        /// "(UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Scene.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) Scene.DestroyNow(obj);
        }

        /// <summary>There is one scene that is never unloaded here.</summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>The live objects of a type active in the scene: game objects or their components.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Scene.s_objects.Where(go => go.activeInHierarchy)
                .SelectMany(go => new Object[] { go }.Concat(go.Components())).OfType<T>().ToArray();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Scene.Clone(original, null, false, Tuple.Create(position, rotation));
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Scene.Clone(original, parent, instantiateInWorldSpace, null);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform(this);
            Scene.s_objects.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public int layer { get; set; }
        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            if (activeInHierarchy) Scene.AwakeHierarchy(this);
        }

        internal IEnumerable<Component> Components() { return m_components.Where(c => c); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (activeInHierarchy) Scene.Awake(component);
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() { return Components().OfType<T>().FirstOrDefault(); }

        public Component GetComponent(string type) { return Components().FirstOrDefault(c => c.GetType().Name == type); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Scene.Hierarchy(this).Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go.Components().OfType<T>()).ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity also adds a MeshFilter holding the primitive's mesh, and a collider of the
            // shape's own type rather than a plain Collider.
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    /// <summary>Awake when added to (or instantiated as) an active object, Start before the first
    /// Update, Update each frame, OnDestroy when destroyed after Awake.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
    }

    /// <summary>
    /// The one scene: every object, the frame step the host runs, and the end-of-frame destroys.
    /// </summary>
    public static class Scene
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: advance Time, run Start and Update, then the pending destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in s_objects.Where(go => go && go.activeInHierarchy)
                         .SelectMany(go => go.Components().OfType<MonoBehaviour>()).ToList())
            {
                if (!mb || !mb.isActiveAndEnabled || !mb.m_awoken) continue;
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
                if (mb) Send(mb, "Update");
            }
            Input.EndFrame();
            while (s_pendingDestroy.Count > 0)
            {
                Object next = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                DestroyNow(next);
            }
        }

        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.Children())
                foreach (GameObject go in Hierarchy(child.gameObject))
                    yield return go;
        }

        /// <summary>
        /// Only Awake, Start, Update and OnDestroy are ever sent in this stub; messages such as
        /// OnEnable, OnDisable and LateUpdate, which Unity sends, never run here.
        /// </summary>
        private static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method;
            if (!s_messages.TryGetValue((mb.GetType(), message), out method))
            {
                for (Type t = mb.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                  BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(mb.GetType(), message)] = method;
            }
            if (method == null) return;
            // An exception from a message is rethrown here and ends the whole frame step, so later
            // Updates, Input.EndFrame and the pending destroys don't run; Unity logs it and goes
            // on.
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { throw new Exception(mb.GetType().Name + "." + message + " failed", e.InnerException); }
        }

        internal static void Awake(Component component)
        {
            var mb = component as MonoBehaviour;
            if (mb == null || mb.m_awoken) return;
            mb.m_awoken = true;
            Send(mb, "Awake");
        }

        internal static void AwakeHierarchy(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).Where(g => g.activeInHierarchy).ToList())
                foreach (Component c in go.Components().ToList())
                    Awake(c);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            if (go != null)
            {
                foreach (GameObject g in Hierarchy(go).Reverse().ToList())
                {
                    foreach (Component c in g.Components().ToList()) DestroyNow(c);
                    g.transform.m_destroyed = true;
                    g.m_destroyed = true;
                    s_objects.Remove(g);
                }
                go.transform.SetParent(null);
                return;
            }
            var mb = obj as MonoBehaviour;
            if ((object)mb != null && mb.m_awoken) Send(mb, "OnDestroy");
            obj.m_destroyed = true;
            (obj as Component)?.gameObject.m_components.Remove((Component)obj);
        }

        internal static T Clone<T>(T original, Transform parent, bool worldSpace, Tuple<Vector3, Quaternion> pose) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source) throw new ArgumentException("The Object to instantiate is null.");
            var map = new Dictionary<object, object>();
            GameObject copy = CopyObject(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, map);
            if (pose != null)
            {
                copy.transform.position = pose.Item1;
                copy.transform.rotation = pose.Item2;
            }
            else if (parent)
            {
                copy.transform.SetParent(parent, worldSpace);
            }
            if (copy.activeInHierarchy) AwakeHierarchy(copy);
            return (T)map[original];
        }

        private static GameObject CopyObject(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name + (map.Count == 0 ? "(Clone)" : ""))
            {
                layer = source.layer
            };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components()) map[c] = copy.Attach(c.GetType());
            foreach (Transform child in source.transform.Children())
                CopyObject(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Unity copies serialized fields: public ones, not [NonSerialized]; serializable classes,
        // arrays and lists by value; references into the copied hierarchy point at the copy.
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly)
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object obj) return map.TryGetValue(obj, out object mapped) ? mapped : obj;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            // An object whose class isn't serializable is shared between original and copy in this
            // stub; Unity doesn't copy such a field at all.
            if (!value.GetType().IsSerializable) return value;
            object clone = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
