// Stand-in for the Unity engine (UnityEngine): objects with Unity's null semantics, game objects,
// components and their messages, Instantiate and Destroy. Not the engine; just enough to run the mod.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model. A destroyed object equals null and reads false as a bool.
    /// Game objects own a Transform and a list of components. Instantiate clones a hierarchy and
    /// points references inside it at the copies. Components are registered in Host.s_components,
    /// which the other stub code queries, and they are woken through Host.
    /// </summary>
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// This is plain reference equality; Unity's Equals also treats a destroyed object as equal
        /// to null.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Clones the whole game object of original, with its children and components, and
        /// wakes the copies. References inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            if (copy.activeInHierarchy) copy.Activate(true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_activeSelf = source.m_activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType()), false);
            }
            foreach (Transform child in source.transform.m_children) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Copies the public fields, as Unity copies serialized ones.</summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                // Private fields marked SerializeField are not copied here, whereas Unity copies
                // them too.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    object value = f.GetValue(from);
                    Object mapped;
                    if (value is Object && map.TryGetValue((Object)value, out mapped)) value = mapped;
                    f.SetValue(to, value);
                }
            }
        }

        /// <summary>
        /// Destruction takes effect at once here; Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.DestroyTree();
                go.transform.parent = null;
            }
            else
            {
                ((Component)obj).DestroyComponent();
            }
        }
    }

    public sealed class GameObject : Object
    {
        public int layer;
        internal bool m_activeSelf = true;
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Attach(new Transform(), false);
        }

        public Transform transform { get { return m_transform; } }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Attach(new T(), activeInHierarchy);
        }

        internal Component Attach(Component c, bool wake)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            Host.s_components.Add(c);
            if (wake) Host.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T) return (T)(object)c;
            }
            return default(T);
        }

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (before != activeInHierarchy) Activate(value);
        }

        /// <summary>Sends OnEnable (waking first) or OnDisable through the active part of this tree.</summary>
        internal void Activate(bool enable)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (enable) Host.Wake(c);
                else Host.Send(c, "OnDisable");
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf) child.gameObject.Activate(enable);
            }
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) Activate(false);
            DestroyParts();
        }

        private void DestroyParts()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!(c is Transform)) c.DestroyComponent();
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyParts();
            m_transform.m_destroyed = true;
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }

        public Transform transform { get { return m_gameObject.transform; } }

        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_components)
            {
                if (c is T) found.Add((T)(object)c);
            }
            foreach (Transform child in t.m_children) Collect(child, includeInactive, found);
        }

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            // Destroying a single component sends only OnDestroy; Unity first sends OnDisable to
            // an enabled behaviour on an active object.
            if (this is MonoBehaviour && ((MonoBehaviour)this).m_awake) Host.Send(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
            Host.s_components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awake;
        internal bool m_started;
    }
}
