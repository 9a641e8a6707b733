/*
 * Extends LuaDLL with raw P/Invoke entry points into the native ulua library that work on unsafe
 * byte pointers, plus a debug-info struct used for stack inspection. The int-sized overloads at
 * the bottom forward to the IntPtr-sized externs. They convert lengths between int and the
 * pointer-width sizes the native calls take.
 */
using System;
using System.Runtime.InteropServices;

public class SLuaDLL : LuaInterface.LuaDLL  {
    /// <summary>
    /// Library name shared by every DllImport in this class.
    /// </summary>
    const string LUADLL = "ulua";

    /// <summary>
    /// Sequential layout keeps the fields in declared order, since lua_getstack and lua_getinfo
    /// fill this struct through a raw pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct lua_Debug
    {
        public int nevent;
        unsafe public byte* name; /* (n) */  
        unsafe public byte* namewhat;    /* (n) 'global', 'local', 'field', 'method' */  
        unsafe public byte* what;    /* (S) 'Lua', 'C', 'main', 'tail' */  
        unsafe public byte* source;    /* (S) */  
        public int currentline;   /* (l) */  
        public int nups;    /* (u) number of upvalues */  
        public int linedefined;   /* (S) */  
        public int lastlinedefined;   /* (S) */  
        /// <summary>
        /// Eight private longs reserve 64 bytes after the named fields. Removing them shrinks the
        /// buffer that native code writes into.
        /// </summary>
        long src0,src1,src2,src3,src4,src5,src6,src7;
    }

    // runtime
    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern int lua_getstack(IntPtr L, int level, lua_Debug* ar);

    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern int lua_getinfo(IntPtr L, string what, lua_Debug* ar);

    /// <summary>
    /// size is IntPtr so its width follows the pointer size of the process.
    /// </summary>
    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern int luaL_loadbuffer(IntPtr luaState, byte* buff, IntPtr size, string name);

    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern void lua_pushlstring(IntPtr luaState, byte* str, IntPtr size);

    /// <summary>
    /// The returned pointer addresses bytes owned by the Lua state, and strLen gives their count.
    /// The count matters because Lua strings may contain zero bytes.
    /// </summary>
    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern byte* lua_tolstring(IntPtr luaState, int index, out IntPtr strLen);

	[DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr lua_topointer(IntPtr luaState, int index);

    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    unsafe public static extern void* lua_touserdata(IntPtr luaState, int index);

    /// <summary>
    /// Narrows the native length to int for callers that work with int sizes. The pointer is passed
    /// through unchanged.
    /// </summary>
    unsafe public static byte* lua_tolstring(IntPtr luaState, int index, out int strLen) {
        IntPtr l;
        byte* ret= lua_tolstring(luaState, index,out l);
        strLen = (int)l;
        return ret;    	
    }

    /// <summary>
    /// Widens an int length to IntPtr for the extern overload of the same name.
    /// </summary>
    unsafe public static void lua_pushlstring(IntPtr luaState, byte* str, int size) {
        lua_pushlstring(luaState, str, (IntPtr)size);
    }

    /// <summary>
    /// Widens the int buffer size to IntPtr and returns the native load result unchanged.
    /// </summary>
    unsafe public static int luaL_loadbuffer(IntPtr luaState, byte* buff, int size, string name) {
        return luaL_loadbuffer(luaState, buff, (IntPtr)size, name);
    }		
}
