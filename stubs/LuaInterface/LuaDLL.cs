// Stand-in for uLua's LuaDLL (uLua and its native "ulua" library are not here): the library name "ulua" is bound
// to Debian's liblua5.1 (package liblua5.1-0, loaded by soname, so x86 and Arm alike), and this class declares the
// Lua 5.1 C API the code calls, with the uLua macros (lua_pop, lua_tostring, lua_getref ...) written in C#.
// LuaDLL.Functions.cs pushes C# functions and raises errors, LuaDLL.Net.cs holds the luanet_/tolua_ helpers
// and cjson.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;

namespace LuaInterface
{
    public partial class LuaDLL
    {
        /// <summary>
        /// In uLua this name is its own native plugin, which also exports the luanet_ and tolua_
        /// functions. In this stub LuaNative resolves the name to the system's liblua5.1, so only
        /// the plain Lua 5.1 C API stands behind these imports.
        /// </summary>
        public const string LUADLL = "ulua";

        static LuaDLL()
        {
            LuaNative.Install();
        }

        // ---- state ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr luaL_newstate();

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void luaL_openlibs(IntPtr L);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void lua_close(IntPtr L);

        // ---- stack ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_gettop(IntPtr L);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settop(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushvalue(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_remove(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_insert(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_replace(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int lua_checkstack(IntPtr L, int extra);

        public static void lua_pop(IntPtr L, int n)
        {
            lua_settop(L, -n - 1);
        }

        public static int lua_upvalueindex(int i)
        {
            return LuaIndexes.LUA_GLOBALSINDEX - i;
        }

        // ---- reading values ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern LuaTypes lua_type(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_isnumber")]
        static extern int native_isnumber(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_isstring")]
        static extern int native_isstring(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_toboolean")]
        static extern int native_toboolean(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_tolstring")]
        static extern IntPtr native_tolstring(IntPtr L, int idx, out UIntPtr len);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_objlen")]
        static extern UIntPtr native_objlen(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern double lua_tonumber(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_touserdata(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_topointer(IntPtr L, int idx);

        public static bool lua_isnumber(IntPtr L, int idx)
        {
            return native_isnumber(L, idx) != 0;
        }

        /// <summary>True for strings and numbers, as in Lua.</summary>
        public static bool lua_isstring(IntPtr L, int idx)
        {
            return native_isstring(L, idx) != 0;
        }

        public static bool lua_isnil(IntPtr L, int idx)
        {
            return lua_type(L, idx) == LuaTypes.LUA_TNIL;
        }

        public static bool lua_isboolean(IntPtr L, int idx)
        {
            return lua_type(L, idx) == LuaTypes.LUA_TBOOLEAN;
        }

        public static int lua_istable(IntPtr L, int idx)
        {
            return lua_type(L, idx) == LuaTypes.LUA_TTABLE ? 1 : 0;
        }

        public static bool lua_toboolean(IntPtr L, int idx)
        {
            return native_toboolean(L, idx) != 0;
        }

        public static int lua_objlen(IntPtr L, int idx)
        {
            return (int)native_objlen(L, idx);
        }

        /// <summary>The bytes of a string (a number is turned into its string in place, as Lua does);
        /// IntPtr.Zero for other values.</summary>
        public static IntPtr lua_tolstring(IntPtr L, int idx, out int len)
        {
            UIntPtr n;
            IntPtr p = native_tolstring(L, idx, out n);
            len = (int)n;
            return p;
        }

        /// <summary>The string (UTF-8) at idx, a number as Lua writes it, null for any other value.</summary>
        public static unsafe string lua_tostring(IntPtr L, int idx)
        {
            int n;
            IntPtr p = lua_tolstring(L, idx, out n);
            if (p == IntPtr.Zero) return null;
            return Encoding.UTF8.GetString((byte*)p, n);
        }

        // ---- pushing values ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushnil(IntPtr L);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushnumber(IntPtr L, double n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_pushinteger")]
        static extern void native_pushinteger(IntPtr L, IntPtr n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_pushboolean")]
        static extern void native_pushboolean(IntPtr L, int b);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_pushlstring")]
        static extern unsafe void native_pushlstring(IntPtr L, byte* s, UIntPtr len);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_pushlightuserdata(IntPtr L, IntPtr p);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void lua_concat(IntPtr L, int n);

        public static void lua_pushinteger(IntPtr L, int n)
        {
            native_pushinteger(L, (IntPtr)n);
        }

        public static void lua_pushboolean(IntPtr L, bool b)
        {
            native_pushboolean(L, b ? 1 : 0);
        }

        public static unsafe void lua_pushlstring(IntPtr L, byte[] str, int size)
        {
            fixed (byte* p = str)
                native_pushlstring(L, p, (UIntPtr)size);
        }

        /// <summary>Pushes the string as UTF-8; null pushes nil.</summary>
        public static unsafe void lua_pushstring(IntPtr L, string str)
        {
            if (str == null)
            {
                lua_pushnil(L);
                return;
            }
            int n = Encoding.UTF8.GetByteCount(str);
            if (n <= 512)
            {
                byte* buf = stackalloc byte[n + 1];
                fixed (char* c = str)
                    Encoding.UTF8.GetBytes(c, str.Length, buf, n);
                native_pushlstring(L, buf, (UIntPtr)n);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            lua_pushlstring(L, bytes, bytes.Length);
        }

        // ---- tables ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_createtable(IntPtr L, int narr, int nrec);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_getfield(IntPtr L, int idx, [MarshalAs(UnmanagedType.LPUTF8Str)] string k);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_setfield(IntPtr L, int idx, [MarshalAs(UnmanagedType.LPUTF8Str)] string k);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settable(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawget(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawset(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawgeti(IntPtr L, int idx, int n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_rawseti(IntPtr L, int idx, int n);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_next(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_getmetatable(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_setmetatable(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_getfenv(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_setfenv(IntPtr L, int idx);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr lua_newuserdata(IntPtr L, UIntPtr size);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int luaL_newmetatable(IntPtr L, [MarshalAs(UnmanagedType.LPUTF8Str)] string meta);

        public static void lua_newtable(IntPtr L)
        {
            lua_createtable(L, 0, 0);
        }

        public static void lua_getglobal(IntPtr L, string name)
        {
            lua_getfield(L, LuaIndexes.LUA_GLOBALSINDEX, name);
        }

        public static void luaL_getmetatable(IntPtr L, string meta)
        {
            lua_getfield(L, LuaIndexes.LUA_REGISTRYINDEX, meta);
        }

        // ---- references ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int luaL_ref(IntPtr L, int t);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void luaL_unref(IntPtr L, int t, int reference);

        public static void lua_getref(IntPtr L, int reference)
        {
            lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, reference);
        }

        public static void lua_unref(IntPtr L, int reference)
        {
            luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, reference);
        }

        // ---- loading and calling ----
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "luaL_loadbuffer")]
        static extern int native_loadbuffer(IntPtr L, byte[] buff, UIntPtr size, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_pcall(IntPtr L, int nArgs, int nResults, int errfunc);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_call")]
        internal static extern void native_call(IntPtr L, int nArgs, int nResults);

        public static int luaL_loadbuffer(IntPtr L, byte[] buff, int size, string name)
        {
            return native_loadbuffer(L, buff, (UIntPtr)size, name);
        }

        // ---- debug ----
        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct lua_Debug
        {
            public int eventCode;
            public byte* name;
            public byte* namewhat;
            public byte* what;
            public byte* source;
            public int currentline;
            public int nups;
            public int linedefined;
            public int lastlinedefined;
            public fixed byte short_src[60];
            public int i_ci;
        }

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int lua_getstack(IntPtr L, int level, lua_Debug* ar);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int lua_getinfo(IntPtr L, [MarshalAs(UnmanagedType.LPUTF8Str)] string what, lua_Debug* ar);

        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void luaL_where(IntPtr L, int level);
    }

    /// <summary>Finds the native Lua library for the name "ulua", for this assembly and for any other that
    /// declares it (the game's SLuaDLL): liblua5.1.so.0 by soname, loaded RTLD_GLOBAL so that lua-cjson, which
    /// leaves the lua_* symbols to the process, links against it.</summary>
    internal static unsafe class LuaNative
    {
        const string LuaSoname = "liblua5.1.so.0";
        const int RTLD_NOW = 2, RTLD_GLOBAL = 0x100;

        static readonly object sync = new object();
        static bool installed;
        static IntPtr library;

#pragma warning disable CA2255 // a library's module initializer is meant here: SLuaDLL may call before LuaDLL
        [ModuleInitializer]
        internal static void Install()
        {
            lock (sync)
            {
                if (installed) return;
                installed = true;
            }
            try
            {
                // SetDllImportResolver covers only this assembly and throws if a resolver is
                // already set. Other assemblies reach Resolve through ResolvingUnmanagedDll, which
                // the runtime raises only after its own search for the name fails.
                NativeLibrary.SetDllImportResolver(typeof(LuaNative).Assembly, Resolve);
            }
            catch (InvalidOperationException)
            {
                // another resolver owns this assembly; the load-context event below still answers
            }
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (asm, name) => Resolve(name, asm, null);
        }
#pragma warning restore CA2255

        static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path)
        {
            return name == LuaDLL.LUADLL ? Library : IntPtr.Zero;
        }

        internal static IntPtr Library
        {
            get
            {
                lock (sync)
                {
                    if (library == IntPtr.Zero)
                    {
                        // RTLD_GLOBAL puts the lua_* symbols into the process's global scope, so
                        // that a module loaded later can link to them. NativeLibrary.Load is used
                        // when dlopen cannot be found or returns zero, and it throws if the
                        // library is missing.
                        library = DlOpen(LuaSoname, RTLD_NOW | RTLD_GLOBAL);
                        if (library == IntPtr.Zero)
                            library = NativeLibrary.Load(LuaSoname);
                    }
                    return library;
                }
            }
        }

        /// <summary>libc's dlopen (in libc.so.6 since glibc 2.34, in libdl.so.2 before).</summary>
        static IntPtr DlOpen(string file, int mode)
        {
            IntPtr fn = IntPtr.Zero, lib;
            if (NativeLibrary.TryLoad("libc.so.6", out lib))
                NativeLibrary.TryGetExport(lib, "dlopen", out fn);
            if (fn == IntPtr.Zero && NativeLibrary.TryLoad("libdl.so.2", out lib))
                NativeLibrary.TryGetExport(lib, "dlopen", out fn);
            if (fn == IntPtr.Zero) return IntPtr.Zero;
            IntPtr name = Marshal.StringToCoTaskMemUTF8(file);
            try
            {
                return ((delegate* unmanaged<IntPtr, int, IntPtr>)fn)(name, mode);
            }
            finally
            {
                Marshal.FreeCoTaskMem(name);
            }
        }

        /// <summary>Loads a library that takes the lua_* symbols from the process (after Library).</summary>
        internal static IntPtr LoadLuaModule(string soname)
        {
            // Library is loaded first so that the module's lua_* references resolve against it.
            // The module itself is opened without RTLD_GLOBAL.
            if (Library == IntPtr.Zero) return IntPtr.Zero;
            IntPtr h = DlOpen(soname, RTLD_NOW);
            return h != IntPtr.Zero ? h : NativeLibrary.Load(soname);
        }
    }
}
