// Stand-in for UnityEngine's Object (the engine is not here): instance ids and names; `== null` and the bool
// test answer "gone" for destroyed objects; Instantiate deep-copies a GameObject tree (components are cloned by
// copying the fields Unity would serialize, references to objects inside the tree are remapped to the copies) and
// wakes the copy at once; Destroy happens at the end of the frame (or later with a delay), DestroyImmediate at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_NextInstanceID;
        int m_InstanceID = NewInstanceID();
        string m_Name;
        internal bool m_Destroyed;

        static int NewInstanceID() { return System.Threading.Interlocked.Increment(ref s_NextInstanceID); }

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public int GetInstanceID() { return m_InstanceID; }

        public override int GetHashCode() { return m_InstanceID; }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override string ToString() { return (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")"; }

        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_Destroyed; }

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.m_Destroyed;
            if (aNull) return b.m_Destroyed;
            return ReferenceEquals(a, b);
        }

        public static implicit operator bool(Object exists) { return IsAlive(exists); }
        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) { return Clone(original, null, false, false, Vector3.zero, Quaternion.identity); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Clone(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }

        static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 pos, Quaternion rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject;
            if ((object)srcGo == null && original is Component) srcGo = ((Component)original).m_GameObject;
            if ((object)srcGo == null)
            {
                // A non-scene object is copied with MemberwiseClone, so its list, array and other
                // reference fields stay shared with the original, and its non-serialized fields
                // are copied too; Unity instead clones through serialization, which gives the copy
                // its own lists and arrays.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = NewInstanceID();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var cloned = new List<Component>();
            GameObject go = GameObject.CloneTree(srcGo, map, cloned);
            foreach (Component src in cloned) CopyComponent(src, (Component)map[src], map);
            go.name = srcGo.name + "(Clone)";

            Transform t = go.m_Transform, st = srcGo.m_Transform;
            if (!IsAlive(parent)) parent = null;
            bool keepWorld = !hasPose && (parent == null ? (object)st.m_Parent != null : worldStays);
            Vector3 wp = keepWorld ? st.position : Vector3.zero;
            Quaternion wr = keepWorld ? st.rotation : Quaternion.identity;
            Vector3 ws = keepWorld ? st.lossyScale : Vector3.one;
            t.Link(parent);
            if (keepWorld) t.SetWorld(wp, wr, ws);
            if (hasPose) { t.position = pos; t.rotation = rot; }
            EngineLoop.RefreshTree(go);
            return map[original];
        }

        // Fields a clone takes over, per component type: those Unity serializes (public or [SerializeField], not
        // [NonSerialized], not readonly) of a serializable kind; the engine's own stand-in components (this
        // assembly) keep all their fields, as their state is the engine's. The rest keep the constructor's values.
        static readonly Dictionary<Type, FieldInfo[]> s_CopiedFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] CopiedFields(Type type)
        {
            FieldInfo[] result;
            if (s_CopiedFields.TryGetValue(type, out result)) return result;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
            {
                bool engineSide = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f, engineSide)) list.Add(f);
            }
            result = list.ToArray();
            s_CopiedFields[type] = result;
            return result;
        }

        static bool Serialized(FieldInfo f, bool engineSide)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!engineSide && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return SerializableKind(f.FieldType);
        }

        static bool SerializableKind(Type t)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableKind(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableKind(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly
                && t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour) ((Behaviour)dst).m_Enabled = ((Behaviour)src).m_Enabled;
            foreach (FieldInfo f in CopiedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            Object o = v as Object;
            if ((object)o != null) { Object copy; return map.TryGetValue(o, out copy) ? copy : o; }
            Type t = v.GetType();
            if (t.IsArray)
            {
                Array src = (Array)v, dst = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(CopyValue(src.GetValue(i), map, depth), i);
                return dst;
            }
            if (v is IList)
            {
                IList src = (IList)v, dst = (IList)Activator.CreateInstance(t);
                foreach (object e in src) dst.Add(CopyValue(e, map, depth));
                return dst;
            }
            if (depth > 7) return null;
            object obj;
            try { obj = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { obj = RuntimeHelpers.GetUninitializedObject(t); }
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f, false)) f.SetValue(obj, CopyValue(f.GetValue(v), map, depth + 1));
            return obj;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsAlive(obj)) EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object;
        /// Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsAlive(obj)) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject) ((GameObject)obj).DestroyTree();
            else if (obj is Component)
            {
                Component c = (Component)obj;
                if ((object)c.m_GameObject != null) c.m_GameObject.DestroyComponent(c);
                else c.m_Destroyed = true;
            }
            else obj.m_Destroyed = true;
        }

        /// <summary>
        /// For a target that is not a root GameObject and not on one, Unity only logs a warning and
        /// keeps nothing; this stub instead marks the root of the target's hierarchy, so that whole
        /// tree is kept.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if ((object)go == null && target is Component) go = ((Component)target).m_GameObject;
            if (IsAlive(go)) go.m_Transform.root.m_GameObject.m_DontDestroyOnLoad = true;
        }

        // ---- Find ----

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject root in EngineLoop.s_Roots.ToArray()) CollectActive(root, type, found);
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] all = FindObjectsOfType(typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
            return result;
        }

        static void CollectActive(GameObject go, Type type, List<Object> found)
        {
            if (!go.m_ActiveSelf || go.m_Destroyed) return;
            if (type.IsInstanceOfType(go)) found.Add(go);
            foreach (Component c in go.m_Components) if (type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform child in go.m_Transform.m_Children) CollectActive(child.m_GameObject, type, found);
        }
    }
}
