// Stand-in for uLua's LuaBase (uLua is not here): what LuaFunction and LuaTable share, a Lua value held by a
// registry reference of its state, pushed by that reference and released by Dispose.
using System;

namespace LuaInterface
{
    public abstract partial class LuaBase : IDisposable
    {
        protected int reference;
        protected LuaState state;

        protected LuaBase(int reference, LuaState state)
        {
            this.reference = reference;
            this.state = state;
        }

        public void push(IntPtr L)
        {
            LuaDLL.lua_getref(L, reference);
        }

        public void Dispose()
        {
            if (reference != LuaIndexes.LUA_NOREF && state.L != IntPtr.Zero)
                LuaDLL.lua_unref(state.L, reference);
            reference = LuaIndexes.LUA_NOREF;
        }
    }
}
