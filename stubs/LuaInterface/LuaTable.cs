// Stand-in for uLua's LuaTable (uLua is not here): a Lua table held by a registry reference, read and written by
// string or integer key (raw access).
using System;

namespace LuaInterface
{
    public partial class LuaTable : LuaBase
    {
        public LuaTable(int reference, LuaState state) : base(reference, state)
        {
        }

        /// <summary>Pushes the table on the running thread of its state.</summary>
        public void Push()
        {
            LuaDLL.lua_getref(state.ActiveL, reference);
        }

        public object this[string field]
        {
            get { return Get(field); }
            set { Set(field, value); }
        }

        public object this[int index]
        {
            get { return Get(index); }
            set { Set(index, value); }
        }

        object Get(object key)
        {
            IntPtr L = state.ActiveL;
            push(L);
            LuaScriptMgr.PushVarObject(L, key);
            LuaDLL.lua_rawget(L, -2);
            object o = LuaScriptMgr.GetLuaObject(L, -1);
            LuaDLL.lua_pop(L, 2);
            return o;
        }

        void Set(object key, object value)
        {
            IntPtr L = state.ActiveL;
            push(L);
            LuaScriptMgr.PushVarObject(L, key);
            LuaScriptMgr.PushVarObject(L, value);
            LuaDLL.lua_rawset(L, -3);
            LuaDLL.lua_pop(L, 1);
        }
    }
}
