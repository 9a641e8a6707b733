// Stand-in for uLua's LuaState (uLua is not here): one Lua 5.1 state with the standard libraries, its
// ObjectTranslator, the traceback handler and the require loader that reads through LuaStatic.Load.
using System;
using System.Collections.Generic;

namespace LuaInterface
{
    public partial class LuaState : IDisposable
    {
        const string StateKey = "LuaInterface.state";
        static readonly Dictionary<IntPtr, LuaState> states = new Dictionary<IntPtr, LuaState>();

        public IntPtr L;
        public LuaCSFunction tracebackFunction;
        ObjectTranslator translator;

        public LuaState()
        {
            L = LuaDLL.luaL_newstate();
            if (L == IntPtr.Zero) throw new LuaException("cannot create a Lua state");
            LuaDLL.luaL_openlibs(L);
            LuaDLL.lua_pushlightuserdata(L, L);
            LuaDLL.lua_setfield(L, LuaIndexes.LUA_REGISTRYINDEX, StateKey);
            lock (states) states[L] = this;
            tracebackFunction = LuaStatic.traceback;
            translator = new ObjectTranslator(this, L);
            LuaStatic.InstallLoader(L);
        }

        public ObjectTranslator GetTranslator()
        {
            return translator;
        }

        /// <summary>The state that L (the main thread or one of its coroutines) belongs to.</summary>
        internal static LuaState FromL(IntPtr L)
        {
            LuaState s;
            lock (states)
                if (states.TryGetValue(L, out s)) return s;
            IntPtr main = MainThread(L);
            lock (states)
                return states.TryGetValue(main, out s) ? s : null;
        }

        static IntPtr MainThread(IntPtr L)
        {
            LuaDLL.lua_getfield(L, LuaIndexes.LUA_REGISTRYINDEX, StateKey);
            IntPtr main = LuaDLL.lua_touserdata(L, -1);
            LuaDLL.lua_pop(L, 1);
            return main;
        }

        /// <summary>The thread to push on: the one a C# function called from Lua is running on when it is of this
        /// state (a coroutine), else the main thread.</summary>
        internal IntPtr ActiveL
        {
            get
            {
                IntPtr c = LuaDLL.currentL;
                if (c == IntPtr.Zero || c == L || L == IntPtr.Zero) return L;
                return MainThread(c) == L ? c : L;
            }
        }

        public void Dispose()
        {
            if (L == IntPtr.Zero) return;
            IntPtr l = L;
            LuaDLL.lua_close(l);
            lock (states) states.Remove(l);
            L = IntPtr.Zero;
        }
    }
}
