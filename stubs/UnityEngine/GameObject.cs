// Stand-in for UnityEngine's GameObject (the engine is not here): a named node with a Transform and a list of
// components; AddComponent (with RequireComponent) wakes a MonoBehaviour at once when the object is active;
// SetActive/activeInHierarchy drive OnEnable/OnDisable down the tree; GetComponent(s)(InChildren/InParent);
// layer, tag, SendMessage.
// A prefab asset is a tree outside the scene (m_IsAsset on its root): never active, never woken, only copied.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true, m_IsAsset, m_Dying, m_DontDestroyOnLoad;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (inScene) EngineLoop.s_Roots.Add(this);
        }

        // A prefab's node kept outside the scene (for the prefab loader): a root when parent is null, else a child.
        internal static GameObject NewAsset(string name, Transform parent)
        {
            GameObject go = new GameObject(name, false);
            go.m_IsAsset = (object)parent == null;
            if (!go.m_IsAsset) go.m_Transform.Link(parent);
            return go;
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored in this stub, whereas Unity only accepts layers 0 to 31 and reports an
        /// error for a value outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored in this stub, whereas Unity reports an error when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value; } }
        public bool CompareTag(string tag) { return m_Tag == tag; }
        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Dying || m_Destroyed) return false;
                Transform p = m_Transform.m_Parent;
                return (object)p == null ? !m_IsAsset : p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) EngineLoop.RefreshTree(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract
                || typeof(Transform).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if ((object)mb != null) mb.RefreshState();
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T[] GetComponents<T>() { return Cast<T>(GetComponents(typeof(T))); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(type, includeInactive, activeInHierarchy, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(type, includeInactive, activeInHierarchy, list, false);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Cast<T>(GetComponentsInChildren(typeof(T), includeInactive)); }

        void CollectInChildren(Type type, bool includeInactive, bool active, List<Component> found, bool firstOnly)
        {
            if (!active && !includeInactive) return;
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) { found.Add(c); if (firstOnly) return; }
            foreach (Transform child in m_Transform.m_Children)
            {
                GameObject go = child.m_GameObject;
                go.CollectInChildren(type, includeInactive, active && go.m_ActiveSelf, found, firstOnly);
                if (firstOnly && found.Count > 0) return;
            }
        }

        static T[] Cast<T>(Component[] src)
        {
            T[] result = new T[src.Length];
            for (int i = 0; i < src.Length; i++) result[i] = (T)(object)src[i];
            return result;
        }

        // ---- messages ----
        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }

        /// <summary>
        /// This stub calls the method on every MonoBehaviour even when the object is inactive,
        /// whereas Unity does not send messages to inactive objects.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if ((object)mb == null || mb.m_Destroyed) continue;
                MethodInfo m = EngineLoop.FindMessage(mb.GetType(), methodName, 1);
                if (m == null) continue;
                received = true;
                ParameterInfo[] ps = m.GetParameters();
                object arg = value;
                if (ps.Length == 1 && arg == null && ps[0].ParameterType.IsValueType) arg = Activator.CreateInstance(ps[0].ParameterType);
                EngineLoop.Invoke(mb, m, ps.Length == 0 ? null : new[] { arg });
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- copying and destruction (used by Object) ----
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<Component> cloned)
        {
            GameObject go = new GameObject(src.name, false);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.m_Tag = src.m_Tag;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            go.m_Transform.CopyLocal(src.m_Transform);
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                map[c] = copy;
                cloned.Add(c);
            }
            foreach (Transform child in src.m_Transform.m_Children)
                CloneTree(child.m_GameObject, map, cloned).m_Transform.Link(go.m_Transform);
            return go;
        }

        internal void DestroyTree()
        {
            if (m_Destroyed || m_Dying) return;
            m_Dying = true;
            EngineLoop.RefreshTree(this);
            TearDown(this);
            m_Transform.Unlink();
            MarkDestroyed(this);
        }

        static void TearDown(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if ((object)mb != null && !mb.m_Destroyed) mb.TearDown();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (!child.m_Destroyed) TearDown(child.m_GameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.m_Destroyed = true;
            foreach (Component c in go.m_Components) c.m_Destroyed = true;
            foreach (Transform child in go.m_Transform.m_Children) MarkDestroyed(child.m_GameObject);
        }

        internal void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + name + "' instead.");
                return;
            }
            MonoBehaviour mb = c as MonoBehaviour;
            if ((object)mb != null) mb.TearDown();
            m_Components.Remove(c);
            c.m_Destroyed = true;
        }
    }
}
