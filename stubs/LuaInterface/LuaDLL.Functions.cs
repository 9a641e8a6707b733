// Stand-in for uLua's LuaDLL, part 2 (uLua is not here): C# functions handed to Lua, and Lua errors raised from
// C#. The runtime cannot let Lua's longjmp cross managed frames, so every C# function reaches Lua through a
// dispatcher plus a small Lua wrapper: luaL_error (and a failed lua_call) records the error and unwinds the
// managed frames with a LuaException; the dispatcher hands the error back to the wrapper, which raises it in Lua
// with error(). Raw function pointers made from managed delegates are mapped back to their delegate.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LuaInterface
{
    public partial class LuaDLL
    {
        [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_pushcclosure")]
        internal static extern void native_pushcclosure(IntPtr L, IntPtr fn, int n);

        const string BootKey = "LuaInterface";

        // Per thread: how many dispatched C# functions are running, the registry ref of the error the innermost
        // one raises (NoError for none; luaL_ref never gives 0), and the Lua thread it was called on.
        const int NoError = 0;
        [ThreadStatic] static int callDepth;
        [ThreadStatic] static int pendingError;
        [ThreadStatic] internal static IntPtr currentL;

        static readonly object fnSync = new object();
        static readonly Dictionary<LuaCSFunction, IntPtr> fnPointers = new Dictionary<LuaCSFunction, IntPtr>();
        static readonly Dictionary<IntPtr, IntPtr> rawPointers = new Dictionary<IntPtr, IntPtr>();
        static readonly List<LuaCSFunction> fnKeep = new List<LuaCSFunction>();
        static readonly IntPtr errorMark = Marshal.AllocHGlobal(8);

        /// <summary>Pushes f as a Lua function; with nup > 0 the nup values on top become its upvalues
        /// (lua_upvalueindex(1..nup)). The delegate is kept alive for the life of the process.</summary>
        public static void lua_pushstdcallcfunction(IntPtr L, LuaCSFunction function, int nup = 0)
        {
            PushDispatched(L, CallPointer(function), nup);
        }

        /// <summary>As lua_pushstdcallcfunction for a function pointer; a pointer made from a managed delegate
        /// goes through the dispatcher, a native one is pushed as it is.</summary>
        public static void lua_pushcclosure(IntPtr L, IntPtr fn, int n)
        {
            IntPtr p;
            lock (fnSync)
            {
                if (!rawPointers.TryGetValue(fn, out p))
                {
                    var d = Marshal.GetDelegateForFunctionPointer<LuaCSFunction>(fn);
                    bool native = d.Method.Name == "Invoke" && d.Method.DeclaringType == typeof(LuaCSFunction);
                    p = native ? IntPtr.Zero : CallPointer(d);
                    rawPointers[fn] = p;
                }
            }
            if (p == IntPtr.Zero)
                native_pushcclosure(L, fn, n);
            else
                PushDispatched(L, p, n);
        }

        internal static IntPtr CallPointer(LuaCSFunction f)
        {
            lock (fnSync)
            {
                IntPtr p;
                if (fnPointers.TryGetValue(f, out p)) return p;
                LuaCSFunction d = L => Dispatch(f, L);
                fnKeep.Add(d);
                p = Marshal.GetFunctionPointerForDelegate(d);
                fnPointers[f] = p;
                return p;
            }
        }

        static int Dispatch(LuaCSFunction f, IntPtr L)
        {
            int savedError = pendingError;
            IntPtr savedL = currentL;
            pendingError = NoError;
            currentL = L;
            callDepth++;
            int n = 0;
            try
            {
                n = f(L);
            }
            catch (Exception e)
            {
                if (pendingError == NoError)
                    SetPendingError(L, e is LuaException ? e.Message : e.ToString());
            }
            finally
            {
                callDepth--;
                currentL = savedL;
            }
            int err = pendingError;
            pendingError = savedError;
            if (err == NoError) return n;
            lua_settop(L, 0);
            lua_pushlightuserdata(L, errorMark);
            lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, err);
            luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, err);
            return 2;
        }

        /// <summary>Records the error the running C# function raises: the position of the Lua code that called
        /// it (as luaL_error adds) and the message.</summary>
        static void SetPendingError(IntPtr L, string message)
        {
            lua_checkstack(L, 4);
            luaL_where(L, 2); // 0: the C function, 1: its Lua wrapper, 2: the caller
            lua_pushstring(L, message ?? "(null)");
            lua_concat(L, 2);
            pendingError = luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        }

        /// <summary>Raises a Lua error with the message; like the C function it does not return (the managed
        /// frames unwind with a LuaException up to the running C function's dispatcher).</summary>
        public static int luaL_error(IntPtr L, string message)
        {
            if (callDepth > 0 && pendingError == NoError)
                SetPendingError(L, message);
            throw new LuaException(message);
        }

        /// <summary>luaL_error with Lua's "bad argument #n to 'name' (message)".</summary>
        public static unsafe int luaL_argerror(IntPtr L, int narg, string extramsg)
        {
            string fname = "?";
            lua_Debug ar;
            if (lua_getstack(L, 1, &ar) != 0) // level 1: the Lua wrapper, named as its caller calls it
            {
                lua_getinfo(L, "n", &ar);
                if (ar.name != null) fname = Marshal.PtrToStringUTF8((IntPtr)ar.name);
                if (ar.namewhat != null && Marshal.PtrToStringUTF8((IntPtr)ar.namewhat) == "method")
                {
                    narg--;
                    if (narg == 0)
                        return luaL_error(L, "calling '" + fname + "' on bad self (" + extramsg + ")");
                }
            }
            return luaL_error(L, "bad argument #" + narg + " to '" + fname + "' (" + extramsg + ")");
        }

        /// <summary>Calls the function below the nargs arguments. An error in it propagates as in Lua: it is
        /// raised again in Lua when the running C# function returns (a LuaException unwinds the managed frames
        /// in between; outside any C# function called from Lua the LuaException is all there is).</summary>
        public static void lua_call(IntPtr L, int nArgs, int nResults)
        {
            if (lua_pcall(L, nArgs, nResults, 0) == 0) return;
            string msg = lua_tostring(L, -1) ?? "(error object is not a string)";
            if (callDepth > 0 && pendingError == NoError)
                pendingError = luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
            else
                lua_pop(L, 1);
            throw new LuaException(msg);
        }

        /// <summary>Pushes the dispatcher pointer p as a Lua function wrapped for error raising; without upvalues
        /// the wrapped function is made once per state and reused.</summary>
        static void PushDispatched(IntPtr L, IntPtr p, int nup)
        {
            PushBoot(L);
            if (nup == 0)
            {
                lua_getfield(L, -1, "cfuncs");          // B cfuncs
                lua_pushlightuserdata(L, p);
                lua_rawget(L, -2);                      // B cfuncs f?
                if (lua_type(L, -1) != LuaTypes.LUA_TFUNCTION)
                {
                    lua_pop(L, 1);
                    lua_getfield(L, -2, "wrap");        // B cfuncs wrap
                    native_pushcclosure(L, p, 0);
                    native_call(L, 1, 1);               // B cfuncs f
                    lua_pushlightuserdata(L, p);
                    lua_pushvalue(L, -2);
                    lua_rawset(L, -4);
                }
                lua_replace(L, -3);                     // f cfuncs
                lua_pop(L, 1);
                return;
            }
            lua_getfield(L, -1, "wrap");                // u1..un B wrap
            lua_replace(L, -2);                         // u1..un wrap
            lua_insert(L, -(nup + 1));                  // wrap u1..un
            native_pushcclosure(L, p, nup);             // wrap cf
            native_call(L, 1, 1);                       // f
        }

        /// <summary>Pushes one of the helpers the boot chunk made for this state (wrap, index, newindex,
        /// tablecall, netindex).</summary>
        internal static void PushBootField(IntPtr L, string name)
        {
            PushBoot(L);
            lua_getfield(L, -1, name);
            lua_remove(L, -2);
        }

        static void PushBoot(IntPtr L)
        {
            lua_getfield(L, LuaIndexes.LUA_REGISTRYINDEX, BootKey);
            if (lua_type(L, -1) == LuaTypes.LUA_TTABLE) return;
            lua_pop(L, 1);
            byte[] chunk = Encoding.UTF8.GetBytes(BootChunk);
            if (luaL_loadbuffer(L, chunk, chunk.Length, "=LuaInterface") != 0)
                throw new LuaException(lua_tostring(L, -1));
            lua_pushlightuserdata(L, errorMark);
            native_pushcclosure(L, CallPointer(MetaFunctions.getMember), 0);
            if (lua_pcall(L, 2, 1, 0) != 0)
                throw new LuaException(lua_tostring(L, -1));
            lua_pushvalue(L, -1);
            lua_setfield(L, LuaIndexes.LUA_REGISTRYINDEX, BootKey);
        }

        // wrap: the Lua side of the dispatcher. index/newindex: tolua's class access (a class metatable holds
        // functions, and {getter, setter} tables for properties; its own metatable is the base class's).
        // tablecall: calling a class table calls its New. netindex: luanet's object access, reflection through
        // getmember, methods cached in the metatable's "cache".
        const string BootChunk = @"
local mark, getmember = ...
local error, select, type, tostring, rawget, rawset, getmetatable =
      error, select, type, tostring, rawget, rawset, getmetatable
local function chk(...)
    if (...) == mark then error((select(2, ...)), 0) end
    return ...
end
local function wrap(cf)
    return function(...) return chk(cf(...)) end
end
getmember = wrap(getmember)
local B = { cfuncs = {}, wrap = wrap }
function B.index(obj, key)
    local mt = getmetatable(obj)
    while type(mt) == 'table' do
        local v = rawget(mt, key)
        if v ~= nil then
            if type(v) ~= 'table' then return v end
            local get = rawget(v, 1)
            if get == nil then error(""property '"" .. tostring(key) .. ""' is write-only"", 2) end
            return get(obj)
        end
        mt = getmetatable(mt)
    end
    return nil
end
function B.newindex(obj, key, value)
    local mt = getmetatable(obj)
    while type(mt) == 'table' do
        local v = rawget(mt, key)
        if type(v) == 'table' then
            local set = rawget(v, 2)
            if set == nil then error(""property '"" .. tostring(key) .. ""' is read-only"", 2) end
            set(obj, key, value)
            return
        elseif v ~= nil then
            break
        end
        mt = getmetatable(mt)
    end
    if type(obj) == 'table' then rawset(obj, key, value) return end
    error(""field or property '"" .. tostring(key) .. ""' does not exist"", 2)
end
function B.tablecall(t, ...)
    local new = t.New
    if new == nil then error(""class has no New"", 2) end
    return new(...)
end
function B.netindex(obj, name)
    local mt = getmetatable(obj)
    local cache = type(mt) == 'table' and rawget(mt, 'cache') or nil
    if cache then
        local v = rawget(cache, name)
        if v ~= nil then return v end
    end
    local v, method = getmember(obj, name)
    if method and cache then rawset(cache, name, v) end
    return v
end
return B
";
    }
}
