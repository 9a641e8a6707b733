// Stand-in for uLua's LuaScriptMgr (uLua is not here): owns the game's LuaState; Start makes the registry
// entries the bindings read (luaNet_array, luaNet_metatable, luaNet_indexfunction, ToLua_TableCall); the static
// helpers move values between C# and the Lua stack. Vectors and colours travel as Lua tables {x,y,z} / {r,g,b,a}
// (given the global Vector2/Vector3/Color class table as metatable when the scripts define one).
using System;
using UnityEngine;

namespace LuaInterface
{
    public partial class LuaScriptMgr
    {
        public LuaState lua;

        public LuaScriptMgr()
        {
            lua = new LuaState();
        }

        public void Start()
        {
            IntPtr L = lua.L;
            LuaDLL.PushBootField(L, "netindex");
            LuaDLL.lua_setfield(L, LuaIndexes.LUA_REGISTRYINDEX, "luaNet_indexfunction");
            LuaDLL.PushBootField(L, "tablecall");
            LuaDLL.lua_setfield(L, LuaIndexes.LUA_REGISTRYINDEX, "ToLua_TableCall");
            ObjectTranslator translator = lua.GetTranslator();
            translator.PushNetMetatable(L, "luaNet_metatable");
            translator.PushNetMetatable(L, "luaNet_array");
            LuaDLL.lua_pop(L, 2);
        }

        /// <summary>__gc of class metatables: releases the object the userdata holds.</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int __gc(IntPtr L)
        {
            int udata = LuaDLL.luanet_rawnetobj(L, 1);
            ObjectTranslator translator = ObjectTranslator.FromState(L);
            if (udata != -1 && translator != null) translator.collectObject(udata);
            return 0;
        }

        public static void PushTraceBack(IntPtr L)
        {
            LuaState state = LuaState.FromL(L);
            LuaDLL.lua_pushstdcallcfunction(L, state != null ? state.tracebackFunction : LuaStatic.traceback);
        }

        public static void Push(IntPtr L, int n)
        {
            LuaDLL.lua_pushnumber(L, n);
        }

        public static void Push(IntPtr L, Type t)
        {
            ObjectTranslator.FromState(L).pushObject(L, t, "luaNet_metatable");
        }

        /// <summary>A Unity object as userdata; nil for null or destroyed.</summary>
        public static void Push(IntPtr L, UnityEngine.Object obj)
        {
            if (obj == null) LuaDLL.lua_pushnil(L);
            else ObjectTranslator.FromState(L).pushObject(L, obj, "luaNet_metatable");
        }

        public static void Push(IntPtr L, Vector3 v)
        {
            LuaDLL.lua_createtable(L, 0, 3);
            SetNumber(L, "x", v.x);
            SetNumber(L, "y", v.y);
            SetNumber(L, "z", v.z);
            SetClass(L, "Vector3");
        }

        public static void Push(IntPtr L, Vector2 v)
        {
            LuaDLL.lua_createtable(L, 0, 2);
            SetNumber(L, "x", v.x);
            SetNumber(L, "y", v.y);
            SetClass(L, "Vector2");
        }

        static void PushColor(IntPtr L, Color c)
        {
            LuaDLL.lua_createtable(L, 0, 4);
            SetNumber(L, "r", c.r);
            SetNumber(L, "g", c.g);
            SetNumber(L, "b", c.b);
            SetNumber(L, "a", c.a);
            SetClass(L, "Color");
        }

        static void SetNumber(IntPtr L, string k, double v)
        {
            LuaDLL.lua_pushnumber(L, v);
            LuaDLL.lua_setfield(L, -2, k);
        }

        static void SetClass(IntPtr L, string name)
        {
            LuaDLL.lua_getglobal(L, name);
            if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TTABLE) LuaDLL.lua_setmetatable(L, -2);
            else LuaDLL.lua_pop(L, 1);
        }

        static float GetNumber(IntPtr L, int idx, string k, float def)
        {
            LuaDLL.lua_getfield(L, idx, k);
            float v = LuaDLL.lua_isnumber(L, -1) ? (float)LuaDLL.lua_tonumber(L, -1) : def;
            LuaDLL.lua_pop(L, 1);
            return v;
        }

        static int CheckTable(IntPtr L, int idx, string what)
        {
            if (LuaDLL.lua_type(L, idx) != LuaTypes.LUA_TTABLE)
                LuaDLL.luaL_argerror(L, idx, what + " expected, got " + LuaDLL.lua_type(L, idx));
            return idx < 0 && idx > LuaIndexes.LUA_REGISTRYINDEX ? LuaDLL.lua_gettop(L) + idx + 1 : idx;
        }

        public static Vector3 GetVector3(IntPtr L, int idx)
        {
            idx = CheckTable(L, idx, "Vector3");
            return new Vector3(GetNumber(L, idx, "x", 0), GetNumber(L, idx, "y", 0), GetNumber(L, idx, "z", 0));
        }

        internal static Vector2 GetVector2(IntPtr L, int idx)
        {
            idx = CheckTable(L, idx, "Vector2");
            return new Vector2(GetNumber(L, idx, "x", 0), GetNumber(L, idx, "y", 0));
        }

        public static Color GetColor(IntPtr L, int idx)
        {
            idx = CheckTable(L, idx, "Color");
            return new Color(GetNumber(L, idx, "r", 0), GetNumber(L, idx, "g", 0), GetNumber(L, idx, "b", 0), GetNumber(L, idx, "a", 1));
        }

        /// <summary>Pushes any value by its kind: nil, number (numeric types and enums), string, boolean,
        /// LuaFunction/LuaTable, byte string, vector/colour table, array (luaNet_array), other object (userdata,
        /// nil for a destroyed Unity object).</summary>
        public static void PushVarObject(IntPtr L, object o)
        {
            if (o == null)
            {
                LuaDLL.lua_pushnil(L);
                return;
            }
            Type t = o.GetType();
            if (t.IsEnum || t.IsPrimitive && t != typeof(bool) && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(decimal))
                LuaDLL.lua_pushnumber(L, Convert.ToDouble(o));
            else if (o is bool) LuaDLL.lua_pushboolean(L, (bool)o);
            else if (o is string) LuaDLL.lua_pushstring(L, (string)o);
            else if (o is IntPtr) LuaDLL.lua_pushlightuserdata(L, (IntPtr)o);
            else if (o is LuaBase) ((LuaBase)o).push(L);
            else if (o is LuaStringBuffer) LuaDLL.lua_pushlstring(L, ((LuaStringBuffer)o).buffer, ((LuaStringBuffer)o).buffer.Length);
            else if (o is Vector3) Push(L, (Vector3)o);
            else if (o is Vector2) Push(L, (Vector2)o);
            else if (o is Color) PushColor(L, (Color)o);
            else if (o is Array) ObjectTranslator.FromState(L).pushObject(L, o, "luaNet_array");
            else if (o is UnityEngine.Object) Push(L, (UnityEngine.Object)o);
            else ObjectTranslator.FromState(L).pushObject(L, o, "luaNet_metatable");
        }

        public static object GetLuaObject(IntPtr L, int idx)
        {
            return ObjectTranslator.FromState(L).getObject(L, idx);
        }

        /// <summary>A value as text: strings and numbers as Lua writes them, booleans, nil as "nil", an
        /// object's ToString; null for other values.</summary>
        public static string GetLuaString(IntPtr L, int idx)
        {
            switch (LuaDLL.lua_type(L, idx))
            {
                case LuaTypes.LUA_TSTRING:
                case LuaTypes.LUA_TNUMBER:
                    return LuaDLL.lua_tostring(L, idx);
                case LuaTypes.LUA_TBOOLEAN:
                    return LuaDLL.lua_toboolean(L, idx) ? "true" : "false";
                case LuaTypes.LUA_TNIL:
                    return "nil";
                case LuaTypes.LUA_TUSERDATA:
                    object o = GetLuaObject(L, idx);
                    return o != null ? o.ToString() : null;
                default:
                    return null;
            }
        }

        /// <summary>The string argument at idx (a number as its text); nil gives null, another value is an
        /// argument error.</summary>
        public static string GetString(IntPtr L, int idx)
        {
            LuaTypes t = LuaDLL.lua_type(L, idx);
            if (t == LuaTypes.LUA_TNIL || t == LuaTypes.LUA_TNONE) return null;
            if (t != LuaTypes.LUA_TSTRING && t != LuaTypes.LUA_TNUMBER)
                LuaDLL.luaL_argerror(L, idx, "string expected, got " + t);
            return LuaDLL.lua_tostring(L, idx);
        }

        public static LuaFunction ToLuaFunction(IntPtr L, int idx)
        {
            return ObjectTranslator.FromState(L).getFunction(L, idx);
        }

        /// <summary>True when the arguments from begin on are of the types given, one each: numbers for numeric
        /// types, strings, booleans, tables for vectors/colours/LuaTable, functions, objects of (a subclass of)
        /// the type; nil only for object.</summary>
        public static bool CheckTypes(IntPtr L, int begin, params Type[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                Type t = types[i];
                if (t == typeof(object)) continue;
                if (LuaDLL.lua_type(L, begin + i) == LuaTypes.LUA_TNIL) return false;
                object v;
                if (!MetaFunctions.TryGet(L, begin + i, t, out v)) return false;
                if (v is LuaFunction) ((LuaFunction)v).Dispose();
                else if (v is LuaTable) ((LuaTable)v).Dispose();
            }
            return true;
        }
    }
}
