// Stand-in for uLua's small LuaInterface types (uLua is not here): the Lua 5.1 value types and pseudo-indices,
// the C function delegate, the AOT callback attribute and the exception raised for Lua errors.
using System;
using System.Runtime.InteropServices;

namespace LuaInterface
{
    public enum LuaTypes
    {
        LUA_TNONE = -1,
        LUA_TNIL = 0,
        LUA_TBOOLEAN = 1,
        LUA_TLIGHTUSERDATA = 2,
        LUA_TNUMBER = 3,
        LUA_TSTRING = 4,
        LUA_TTABLE = 5,
        LUA_TFUNCTION = 6,
        LUA_TUSERDATA = 7,
        LUA_TTHREAD = 8,
    }

    /// <summary>Lua 5.1 pseudo-indices and the reference sentinels of luaL_ref.</summary>
    public partial class LuaIndexes
    {
        public const int LUA_REGISTRYINDEX = -10000;
        public const int LUA_GLOBALSINDEX = -10002;
        public const int LUA_NOREF = -2;
    }

    /// <summary>A C function as Lua calls it: reads its arguments from the stack, returns the result count.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int LuaCSFunction(IntPtr L);

    /// <summary>Marks a static method handed to native code as a callback (needed by AOT players; a marker here).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public partial class MonoPInvokeCallbackAttribute : Attribute
    {
        public Type type;

        public MonoPInvokeCallbackAttribute(Type t)
        {
            type = t;
        }
    }

    /// <summary>A Lua error seen from C#: a failed LuaFunction call, or luaL_error unwinding the managed frames
    /// of a C function back to the point where the error is raised in Lua.</summary>
    public partial class LuaException : Exception
    {
        public LuaException(string message) : base(message)
        {
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
