// Stand-in for uLua's LuaDLL, part 3 (uLua's native extensions are not here): the luanet_ and tolua_ helpers,
// written in C# over the Lua API (a .NET object reaches Lua as a 4-byte userdata holding its index in the
// ObjectTranslator), and luaopen_cjson/luaopen_cjson_safe taken from Debian's liblua5.1-cjson.so.0.
using System;
using System.Runtime.InteropServices;

namespace LuaInterface
{
    public partial class LuaDLL
    {
        static readonly IntPtr netTag = Marshal.AllocHGlobal(8);
        static IntPtr cjsonLibrary;

        /// <summary>The light userdata key that marks a metatable as one of luanet's.</summary>
        public static IntPtr luanet_gettag()
        {
            return netTag;
        }

        /// <summary>Pushes a new userdata holding the object index val (no metatable).</summary>
        public static unsafe void luanet_newudata(IntPtr L, int val)
        {
            int* p = (int*)lua_newuserdata(L, (UIntPtr)sizeof(int));
            *p = val;
        }

        /// <summary>The object index held by the userdata at idx, -1 when it holds none.</summary>
        public static unsafe int luanet_rawnetobj(IntPtr L, int idx)
        {
            if (lua_type(L, idx) != LuaTypes.LUA_TUSERDATA || lua_objlen(L, idx) != sizeof(int)) return -1;
            return *(int*)lua_touserdata(L, idx);
        }

        /// <summary>Pushes the userdata cached for object index in the weak table registry[weakRef]; false (and
        /// nothing pushed) when it has been collected.</summary>
        public static bool tolua_pushudata(IntPtr L, int weakRef, int index)
        {
            lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, weakRef);
            lua_rawgeti(L, -1, index);
            if (lua_type(L, -1) == LuaTypes.LUA_TUSERDATA)
            {
                lua_remove(L, -2);
                return true;
            }
            lua_pop(L, 2);
            return false;
        }

        /// <summary>Pushes a new userdata for object index with the metatable registry[metaRef], and caches it
        /// in the weak table registry[weakRef].</summary>
        public static void tolua_pushnewudata(IntPtr L, int metaRef, int weakRef, int index)
        {
            lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, metaRef);
            PushNewUdata(L, weakRef, index);
        }

        /// <summary>As tolua_pushnewudata with the metatable on top of the stack (it is popped).</summary>
        internal static void PushNewUdata(IntPtr L, int weakRef, int index)
        {
            luanet_newudata(L, index);          // meta ud
            lua_insert(L, -2);                  // ud meta
            lua_setmetatable(L, -2);            // ud
            lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, weakRef);
            lua_pushvalue(L, -2);
            lua_rawseti(L, -2, index);
            lua_pop(L, 1);
        }

        /// <summary>Sets __index of the class metatable on top to tolua's class lookup (functions, then
        /// {getter, setter} properties, up the base-class metatables).</summary>
        public static void tolua_setindex(IntPtr L)
        {
            lua_pushstring(L, "__index");
            PushBootField(L, "index");
            lua_rawset(L, -3);
        }

        /// <summary>Sets __newindex of the class metatable on top to tolua's property setter lookup.</summary>
        public static void tolua_setnewindex(IntPtr L)
        {
            lua_pushstring(L, "__newindex");
            PushBootField(L, "newindex");
            lua_rawset(L, -3);
        }

        /// <summary>Opens lua-cjson: leaves its table on the stack (returns 1), and publishes it as the global
        /// cjson and as package.loaded["cjson"].</summary>
        public static int luaopen_cjson(IntPtr L)
        {
            return OpenCJson(L, "luaopen_cjson", "cjson", "cjson");
        }

        /// <summary>Opens lua-cjson's safe variant (errors come back as nil, message): leaves its table on the
        /// stack, as the global cjson_safe and as package.loaded["cjson.safe"].</summary>
        public static int luaopen_cjson_safe(IntPtr L)
        {
            return OpenCJson(L, "luaopen_cjson_safe", "cjson.safe", "cjson_safe");
        }

        static int OpenCJson(IntPtr L, string symbol, string module, string global)
        {
            IntPtr open;
            lock (fnSync)
            {
                if (cjsonLibrary == IntPtr.Zero)
                    cjsonLibrary = LuaNative.LoadLuaModule("liblua5.1-cjson.so.0");
                open = NativeLibrary.GetExport(cjsonLibrary, symbol);
            }
            native_pushcclosure(L, open, 0);
            if (lua_pcall(L, 0, 1, 0) != 0)
            {
                string msg = lua_tostring(L, -1);
                lua_pop(L, 1);
                throw new LuaException(msg);
            }
            lua_getglobal(L, "package");
            if (lua_type(L, -1) == LuaTypes.LUA_TTABLE)
            {
                lua_getfield(L, -1, "loaded");
                if (lua_type(L, -1) == LuaTypes.LUA_TTABLE)
                {
                    lua_pushvalue(L, -3);
                    lua_setfield(L, -2, module);
                }
                lua_pop(L, 1);
            }
            lua_pop(L, 1);
            lua_pushvalue(L, -1);
            lua_setfield(L, LuaIndexes.LUA_GLOBALSINDEX, global);
            return 1;
        }
    }
}
