// Stand-in for uLua's MetaFunctions (uLua is not here): the metamethods of luanet userdata. __gc releases the
// object's index, __tostring shows the object, __newindex sets a field or property by reflection, and getMember
// (behind __index) reads a field or property or hands back a method, called with the object as self.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LuaInterface
{
    public partial class MetaFunctions
    {
        public LuaCSFunction gcFunction = collectObject;
        public LuaCSFunction toStringFunction = toString;
        public LuaCSFunction newindexFunction = setFieldOrProperty;

        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        static readonly Dictionary<string, int> methodIds = new Dictionary<string, int>();
        static readonly List<MethodInfo[]> methodGroups = new List<MethodInfo[]> { null };

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int collectObject(IntPtr L)
        {
            int udata = LuaDLL.luanet_rawnetobj(L, 1);
            ObjectTranslator t = ObjectTranslator.FromState(L);
            if (udata != -1 && t != null) t.collectObject(udata);
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int toString(IntPtr L)
        {
            object o = ObjectTranslator.FromState(L).getRawNetObject(L, 1);
            LuaDLL.lua_pushstring(L, o != null ? o.ToString() : "null");
            return 1;
        }

        /// <summary>getmember(obj, name): a field or property value (1 result), or a method and true
        /// (2 results, the method is cached by the caller); nil when there is no such member.</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        internal static int getMember(IntPtr L)
        {
            object o = ObjectTranslator.FromState(L).getRawNetObject(L, 1);
            string name = LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING ? LuaDLL.lua_tostring(L, 2) : null;
            if (o == null) return LuaDLL.luaL_error(L, "attempt to index a destroyed or unknown object (key '" + name + "')");
            if (name == null)
            {
                LuaDLL.lua_pushnil(L);
                return 1;
            }
            Type t = o.GetType();
            string key = t.AssemblyQualifiedName + "|" + name;
            int id;
            lock (methodGroups)
            {
                if (!methodIds.TryGetValue(key, out id))
                {
                    var found = new List<MethodInfo>();
                    foreach (MethodInfo m in t.GetMember(name, MemberTypes.Method, Members))
                        if (!m.IsGenericMethodDefinition) found.Add(m);
                    id = 0;
                    if (found.Count > 0)
                    {
                        id = methodGroups.Count;
                        methodGroups.Add(found.ToArray());
                    }
                    methodIds[key] = id;
                }
            }
            if (id > 0)
            {
                LuaDLL.lua_pushlightuserdata(L, (IntPtr)id);
                LuaDLL.lua_pushstdcallcfunction(L, callMethod, 1);
                LuaDLL.lua_pushboolean(L, true);
                return 2;
            }
            FieldInfo f = t.GetField(name, Members);
            if (f != null)
            {
                LuaScriptMgr.PushVarObject(L, f.GetValue(f.IsStatic ? null : o));
                return 1;
            }
            PropertyInfo p = t.GetProperty(name, Members);
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0)
            {
                LuaScriptMgr.PushVarObject(L, p.GetValue(p.GetGetMethod().IsStatic ? null : o, null));
                return 1;
            }
            LuaDLL.lua_pushnil(L);
            return 1;
        }

        /// <summary>obj:Method(args): the first overload whose parameters take the arguments; the result (if
        /// any) is pushed back.</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int callMethod(IntPtr L)
        {
            MethodInfo[] group;
            lock (methodGroups)
                group = methodGroups[(int)LuaDLL.lua_touserdata(L, LuaDLL.lua_upvalueindex(1))];
            object self = ObjectTranslator.FromState(L).getRawNetObject(L, 1);
            int nargs = LuaDLL.lua_gettop(L) - 1;
            foreach (MethodInfo m in group)
            {
                if (!m.IsStatic && !m.DeclaringType.IsInstanceOfType(self)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != nargs) continue;
                object[] args = new object[nargs];
                bool ok = true;
                for (int i = 0; i < nargs && ok; i++)
                    ok = TryGet(L, i + 2, ps[i].ParameterType, out args[i]);
                if (!ok) continue;
                object r;
                try
                {
                    r = m.Invoke(m.IsStatic ? null : self, args);
                }
                catch (TargetInvocationException e)
                {
                    return LuaDLL.luaL_error(L, e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
                if (m.ReturnType == typeof(void)) return 0;
                LuaScriptMgr.PushVarObject(L, r);
                return 1;
            }
            return LuaDLL.luaL_error(L, "invalid arguments to method: " + group[0].DeclaringType.Name + "." + group[0].Name);
        }

        /// <summary>obj.name = value for a writable field or property.</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int setFieldOrProperty(IntPtr L)
        {
            object o = ObjectTranslator.FromState(L).getRawNetObject(L, 1);
            string name = LuaDLL.lua_tostring(L, 2);
            if (o == null) return LuaDLL.luaL_error(L, "attempt to set '" + name + "' on a destroyed or unknown object");
            Type t = o.GetType();
            object value;
            FieldInfo f = name != null ? t.GetField(name, Members) : null;
            if (f != null && !f.IsInitOnly && !f.IsLiteral)
            {
                if (!TryGet(L, 3, f.FieldType, out value))
                    return LuaDLL.luaL_error(L, "invalid value for " + t.Name + "." + name);
                f.SetValue(f.IsStatic ? null : o, value);
                return 0;
            }
            PropertyInfo p = name != null ? t.GetProperty(name, Members) : null;
            if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
            {
                if (!TryGet(L, 3, p.PropertyType, out value))
                    return LuaDLL.luaL_error(L, "invalid value for " + t.Name + "." + name);
                try
                {
                    p.SetValue(p.GetSetMethod().IsStatic ? null : o, value, null);
                }
                catch (TargetInvocationException e)
                {
                    return LuaDLL.luaL_error(L, e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
                return 0;
            }
            return LuaDLL.luaL_error(L, "field or property '" + name + "' does not exist in " + t.Name);
        }

        /// <summary>Reads the Lua value at idx as type t; false when it does not fit.</summary>
        internal static bool TryGet(IntPtr L, int idx, Type t, out object value)
        {
            value = null;
            LuaTypes lt = LuaDLL.lua_type(L, idx);
            Type u = Nullable.GetUnderlyingType(t);
            if (lt == LuaTypes.LUA_TNIL || lt == LuaTypes.LUA_TNONE) return !t.IsValueType || u != null;
            if (u != null) t = u;
            ObjectTranslator tr = ObjectTranslator.FromState(L);
            if (t == typeof(object))
            {
                value = tr.getObject(L, idx);
                return true;
            }
            switch (lt)
            {
                case LuaTypes.LUA_TNUMBER:
                    double d = LuaDLL.lua_tonumber(L, idx);
                    if (t.IsEnum) value = Enum.ToObject(t, (long)d);
                    else if (t == typeof(double)) value = d;
                    else if (t == typeof(float)) value = (float)d;
                    else if (t == typeof(decimal)) value = (decimal)d;
                    else if (t.IsPrimitive && t != typeof(bool) && t != typeof(IntPtr) && t != typeof(UIntPtr))
                        value = Convert.ChangeType((long)d, t);
                    else if (t == typeof(string)) value = LuaDLL.lua_tostring(L, idx);
                    return value != null;
                case LuaTypes.LUA_TSTRING:
                    string s = LuaDLL.lua_tostring(L, idx);
                    if (t == typeof(string)) value = s;
                    else if (t == typeof(char) && s.Length == 1) value = s[0];
                    else if (t.IsEnum)
                    {
                        try { value = Enum.Parse(t, s, true); } catch (ArgumentException) { }
                    }
                    return value != null;
                case LuaTypes.LUA_TBOOLEAN:
                    if (t == typeof(bool)) value = LuaDLL.lua_toboolean(L, idx);
                    return value != null;
                case LuaTypes.LUA_TTABLE:
                    if (t == typeof(LuaTable)) value = tr.getTable(L, idx);
                    else if (t == typeof(UnityEngine.Vector3)) value = LuaScriptMgr.GetVector3(L, idx);
                    else if (t == typeof(UnityEngine.Vector2)) value = LuaScriptMgr.GetVector2(L, idx);
                    else if (t == typeof(UnityEngine.Color)) value = LuaScriptMgr.GetColor(L, idx);
                    return value != null;
                case LuaTypes.LUA_TFUNCTION:
                    if (t == typeof(LuaFunction)) value = tr.getFunction(L, idx);
                    return value != null;
                case LuaTypes.LUA_TUSERDATA:
                    object o = tr.getRawNetObject(L, idx);
                    if (o != null && t.IsInstanceOfType(o)) value = o;
                    return value != null;
                case LuaTypes.LUA_TLIGHTUSERDATA:
                    if (t == typeof(IntPtr)) value = LuaDLL.lua_touserdata(L, idx);
                    return value != null;
            }
            return false;
        }
    }
}
