// Stand-in for uLua's ObjectTranslator (uLua is not here): keeps the .NET objects handed to Lua by index, pushes
// them as userdata (one userdata per live object, cached in a weak table), reads them back, and builds the luanet
// metatables (__index by reflection, __newindex, __gc releasing the object, __tostring).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LuaInterface
{
    public partial class ObjectTranslator
    {
        /// <summary>Objects by index; an index is never reused.</summary>
        public readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        /// <summary>Index by object (reference identity; equality for boxed values).</summary>
        public readonly Dictionary<object, int> objectsBackMap = new Dictionary<object, int>(new ObjectComparer());
        /// <summary>Registry ref of the weak-valued table index -> userdata.</summary>
        public int weakTableRef;
        public MetaFunctions metaFunctions;
        internal LuaState interpreter;
        int nextObj;

        public ObjectTranslator(LuaState interpreter, IntPtr L)
        {
            this.interpreter = interpreter;
            metaFunctions = new MetaFunctions();
            LuaDLL.lua_newtable(L);
            LuaDLL.lua_newtable(L);
            LuaDLL.lua_pushstring(L, "v");
            LuaDLL.lua_setfield(L, -2, "__mode");
            LuaDLL.lua_setmetatable(L, -2);
            weakTableRef = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        }

        public static ObjectTranslator FromState(IntPtr L)
        {
            LuaState s = LuaState.FromL(L);
            return s != null ? s.GetTranslator() : null;
        }

        /// <summary>Stores obj under a new index; isValueType true keeps it out of the back map (no reuse).</summary>
        public int addObject(object obj, bool isValueType)
        {
            int index = nextObj++;
            objects[index] = obj;
            if (!isValueType) objectsBackMap[obj] = index;
            return index;
        }

        public void collectObject(int udata)
        {
            object o;
            if (!objects.TryGetValue(udata, out o)) return;
            objects.Remove(udata);
            int back;
            if (o != null && objectsBackMap.TryGetValue(o, out back) && back == udata)
                objectsBackMap.Remove(o);
        }

        /// <summary>Pushes o as userdata (nil for null): its existing userdata if still alive, else a new one
        /// with the named metatable ("luaNet_metatable" means the one of o's type, made on first use).</summary>
        public void pushObject(IntPtr L, object o, string metatable)
        {
            if (o == null)
            {
                LuaDLL.lua_pushnil(L);
                return;
            }
            int index;
            if (objectsBackMap.TryGetValue(o, out index))
            {
                if (LuaDLL.tolua_pushudata(L, weakTableRef, index)) return;
                collectObject(index);
            }
            index = addObject(o, false);
            PushNetMetatable(L, metatable == "luaNet_metatable" ? o.GetType().AssemblyQualifiedName : metatable);
            LuaDLL.PushNewUdata(L, weakTableRef, index);
        }

        /// <summary>Pushes the metatable registered under name, making a luanet one when there is none.</summary>
        internal void PushNetMetatable(IntPtr L, string name)
        {
            LuaDLL.luaL_getmetatable(L, name);
            if (!LuaDLL.lua_isnil(L, -1)) return;
            LuaDLL.lua_pop(L, 1);
            LuaDLL.luaL_newmetatable(L, name);
            LuaDLL.lua_newtable(L);
            LuaDLL.lua_setfield(L, -2, "cache");
            LuaDLL.lua_pushlightuserdata(L, LuaDLL.luanet_gettag());
            LuaDLL.lua_pushnumber(L, 1);
            LuaDLL.lua_rawset(L, -3);
            LuaDLL.PushBootField(L, "netindex");
            LuaDLL.lua_setfield(L, -2, "__index");
            LuaDLL.lua_pushstdcallcfunction(L, metaFunctions.gcFunction);
            LuaDLL.lua_setfield(L, -2, "__gc");
            LuaDLL.lua_pushstdcallcfunction(L, metaFunctions.toStringFunction);
            LuaDLL.lua_setfield(L, -2, "__tostring");
            LuaDLL.lua_pushstdcallcfunction(L, metaFunctions.newindexFunction);
            LuaDLL.lua_setfield(L, -2, "__newindex");
        }

        /// <summary>The object behind the userdata at index: a WeakReference gives its target, a destroyed
        /// Unity object gives null; null for any other value.</summary>
        public object getRawNetObject(IntPtr L, int index)
        {
            int udata = LuaDLL.luanet_rawnetobj(L, index);
            object o;
            if (udata == -1 || !objects.TryGetValue(udata, out o)) return null;
            var weak = o as WeakReference;
            if (weak != null) o = weak.Target;
            var uo = o as UnityEngine.Object;
            if ((object)uo != null && !uo) return null;
            return o;
        }

        public LuaTable getTable(IntPtr L, int index)
        {
            LuaDLL.lua_pushvalue(L, index);
            return new LuaTable(LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX), interpreter);
        }

        internal LuaFunction getFunction(IntPtr L, int index)
        {
            LuaDLL.lua_pushvalue(L, index);
            return new LuaFunction(LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX), interpreter);
        }

        /// <summary>Any Lua value as an object: number (double), string, bool, LuaTable, LuaFunction, the .NET
        /// object of a userdata, IntPtr for a light userdata, else null.</summary>
        internal object getObject(IntPtr L, int index)
        {
            switch (LuaDLL.lua_type(L, index))
            {
                case LuaTypes.LUA_TNUMBER: return LuaDLL.lua_tonumber(L, index);
                case LuaTypes.LUA_TSTRING: return LuaDLL.lua_tostring(L, index);
                case LuaTypes.LUA_TBOOLEAN: return LuaDLL.lua_toboolean(L, index);
                case LuaTypes.LUA_TTABLE: return getTable(L, index);
                case LuaTypes.LUA_TFUNCTION: return getFunction(L, index);
                case LuaTypes.LUA_TUSERDATA: return getRawNetObject(L, index);
                case LuaTypes.LUA_TLIGHTUSERDATA: return LuaDLL.lua_touserdata(L, index);
                default: return null;
            }
        }

        /// <summary>A type by full name, looked up in every loaded assembly.</summary>
        public Type FindType(string name)
        {
            Type t = Type.GetType(name);
            if (t != null) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = asm.GetType(name);
                if (t != null) return t;
            }
            return null;
        }

        sealed class ObjectComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                if (x != null && x.GetType().IsValueType) return x.Equals(y);
                return ReferenceEquals(x, y);
            }

            int IEqualityComparer<object>.GetHashCode(object o)
            {
                return o.GetType().IsValueType ? o.GetHashCode() : RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}
