using System;
using System.Net.Sockets;
using GameScript;
using LuaInterface;
using Waste;
namespace GameMod
{
    /// <summary>
    /// Lets Lua register one handler per network command id.
    /// </summary>
    public class LuaToNetwork
    {
        [LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
        public static int _Internal_InsertEvent(IntPtr L)
        {
            int cmd = LuaRgsHelper.Get<int>(1);
            // luaL_ref pops the top of the stack, so the handler at argument 2 is copied up first
            // and the caller's arguments stay intact.
            LuaDLL.lua_pushvalue(L, 2);   /* copy entry to the top of stack */
            // A second registration for the same cmd replaces the stored reference. The earlier
            // reference is released first.
            int old;
            if (LuaGlobalEvent.m_luaHandlers.TryGetValue(cmd, out old))
                LuaDLL.luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, old);
            LuaGlobalEvent.m_luaHandlers[cmd] = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
            return 0;
        }
    }
}
