// Stand-in for uLua's LuaStatic (uLua is not here): the file reader hook behind require (Load), the loader it
// feeds, and the traceback message handler used with lua_pcall.
using System;

namespace LuaInterface
{
    public delegate byte[] ReadLuaFile(string name);

    public static partial class LuaStatic
    {
        /// <summary>Reads a module's chunk by the name given to require; null when there is none.</summary>
        public static ReadLuaFile Load = null;

        /// <summary>Message handler for lua_pcall: the error message followed by Lua's stack traceback
        /// (a non-string error value is passed on as it is).</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int traceback(IntPtr L)
        {
            if (!LuaDLL.lua_isstring(L, 1)) return 1;
            LuaDLL.lua_getglobal(L, "debug");
            if (LuaDLL.lua_type(L, -1) != LuaTypes.LUA_TTABLE)
            {
                LuaDLL.lua_pop(L, 1);
                return 1;
            }
            LuaDLL.lua_getfield(L, -1, "traceback");
            LuaDLL.lua_remove(L, -2);
            LuaDLL.lua_pushvalue(L, 1);
            LuaDLL.lua_pushinteger(L, 3); // 1: this function, 2: its Lua wrapper, 3: where the error was raised
            if (LuaDLL.lua_pcall(L, 2, 1, 0) != 0)
                LuaDLL.lua_settop(L, 1);
            return 1;
        }

        /// <summary>package.loaders entry (second, after the preload searcher): asks Load for the chunk.</summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int loader(IntPtr L)
        {
            string name = LuaDLL.lua_tostring(L, 1);
            byte[] chunk = Load != null && name != null ? Load(name) : null;
            if (chunk == null)
            {
                LuaDLL.lua_pushstring(L, "\n\tno file '" + name + "' through LuaStatic.Load");
                return 1;
            }
            int skip = chunk.Length >= 3 && chunk[0] == 0xEF && chunk[1] == 0xBB && chunk[2] == 0xBF ? 3 : 0;
            if (skip > 0) chunk = chunk.AsSpan(skip).ToArray();
            if (LuaDLL.luaL_loadbuffer(L, chunk, chunk.Length, name) != 0)
                return LuaDLL.luaL_error(L, "error loading module '" + name + "':\n\t" + LuaDLL.lua_tostring(L, -1));
            return 1;
        }

        internal static void InstallLoader(IntPtr L)
        {
            LuaDLL.lua_getglobal(L, "package");
            LuaDLL.lua_getfield(L, -1, "loaders");
            if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TTABLE)
            {
                for (int i = LuaDLL.lua_objlen(L, -1); i >= 2; i--)
                {
                    LuaDLL.lua_rawgeti(L, -1, i);
                    LuaDLL.lua_rawseti(L, -2, i + 1);
                }
                LuaDLL.lua_pushstdcallcfunction(L, loader);
                LuaDLL.lua_rawseti(L, -2, 2);
            }
            LuaDLL.lua_pop(L, 2);
        }
    }
}
