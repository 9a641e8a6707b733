// Stand-in for uLua's LuaFunction (uLua is not here): a Lua function held by a registry reference. Calls run under
// lua_pcall with the state's traceback handler; an error comes back as a LuaException with the message and
// traceback, the stack restored.
using System;

namespace LuaInterface
{
    public partial class LuaFunction : LuaBase
    {
        public LuaFunction(int reference, LuaState state) : base(reference, state)
        {
        }

        /// <summary>Pushes the function on the running thread of its state.</summary>
        public void push()
        {
            LuaDLL.lua_getref(state.ActiveL, reference);
        }

        /// <summary>Pushes the traceback handler and the function; the caller pushes the arguments. Returns the
        /// stack top to hand to PCall and EndPCall.</summary>
        public int BeginPCall()
        {
            IntPtr L = state.ActiveL;
            int oldTop = LuaDLL.lua_gettop(L);
            LuaScriptMgr.PushTraceBack(L);
            push(L);
            return oldTop;
        }

        /// <summary>Calls with the nArgs pushed since BeginPCall; the results stay on the stack until
        /// EndPCall. On error the stack goes back to oldTop and a LuaException is thrown.</summary>
        public bool PCall(int oldTop, int nArgs)
        {
            IntPtr L = state.ActiveL;
            if (LuaDLL.lua_pcall(L, nArgs, -1, oldTop + 1) != 0)
            {
                string err = LuaDLL.lua_tostring(L, -1);
                LuaDLL.lua_settop(L, oldTop);
                throw new LuaException(err ?? "unknown Lua error");
            }
            return true;
        }

        public void EndPCall(int oldTop)
        {
            LuaDLL.lua_settop(state.ActiveL, oldTop);
        }
    }
}
