/*
 * Moves values between the CLR and a Lua stack for registered bindings. Typed converters push
 * values onto, and read values from, slots of the shared state LuaToAddonMgr.m_L, and an untyped
 * layer does the same for values whose type is known only at run time. Converters live per type in
 * two dictionaries, filled by the static constructor and lazily for enums, components and other
 * types, and cached per T in ConvertionX<T>. Calls into Lua go through PCallCreate, argument
 * pushes and a PCall overload that restores the stack top and logs errors. Calls from Lua into C#
 * go through SafeCall closures. FunctionX and PropertyX write into whatever table is on top of the
 * stack, so they belong inside a using block of RgsM or RgsClass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using LuaInterface;



internal static class LuaRgsHelper
{
    /// <summary>
    /// Maps a type to its converter, stored as object because each value is an IConverter&lt;T&gt;
    /// for its own T; GetConverter&lt;T&gt; casts it back.
    /// </summary>
    private static Dictionary<Type, object> mConverters;
    /// <summary>
    /// Maps a type to the same converter seen through the untyped interface, and also holds the
    /// enum and class fallbacks made by GetVarConverter.
    /// </summary>
    private static Dictionary<Type, IVarObjectConverter> mVarConverters;

    /// <summary>
    /// Scratch buffer shared by every PutULong call for the decimal digits of large values; the
    /// largest ulong has 20 digits, so 32 bytes always fit.
    /// </summary>
    private static byte[] bufferUlong = new byte[32];

    /// <summary>
    /// Registry reference to the shared __tostring closure; -1 means PushObjectMetatable has not
    /// created it yet.
    /// </summary>
    private static int RgsRef_tostring = -1;

    //////////////////////////////////////////////////
    // converters

    static LuaRgsHelper()
    {
        // Both tables must exist before the registrations below, since RgsConverter writes into
        // both.
        mConverters = new Dictionary<Type, object>(100);
        mVarConverters = new Dictionary<Type, IVarObjectConverter>(100);

        // Registering object here makes GetConverter<object> return Converter_object, which
        // dispatches on the runtime type instead of falling back to Converter0.
        RgsConverter<object, Converter_object>();
        RgsConverter<bool, Converter_bool>();
        RgsConverter<sbyte, Converter_sbyte>();
        RgsConverter<byte, Converter_byte>();
        RgsConverter<short, Converter_short>();
        RgsConverter<ushort, Converter_ushort>();
        RgsConverter<int, Converter_int>();
        RgsConverter<uint, Converter_uint>();
        RgsConverter<long, Converter_long>();
        RgsConverter<ulong, Converter_ulong>();
        RgsConverter<float, Converter_float>();
        RgsConverter<double, Converter_double>();

        RgsConverter<string, Converter_string>();
        RgsConverter<LuaStringBuffer, Converter_LuaStringBuffer>();

        RgsConverter<Type, Converter_Type>();

        RgsConverter<LuaFunction, Converter_LuaFunction>();
        RgsConverter<LuaTable, Converter_LuaTable>();
        RgsConverter<LuaRgsTableX, Converter_LuaRgsTableX>();

        RgsConverter<GameObject, Converter_GameObject>();
        RgsConverter<Transform, Converter_Transform>();
    }

    /// <summary>
    /// Untyped view of a converter: Check tests a stack slot of m_L without reading it,
    /// PutVarObject pushes exactly one value, and GetVarObject reads a slot as a boxed value.
    /// </summary>
    public interface IVarObjectConverter
    {
        bool Check(int i);
        void PutVarObject(object v);
        object GetVarObject(int i);
    }

    /// <summary>
    /// Typed view; Get may raise a Lua error on bad input, while SafeGet in the function, Type and
    /// enum converters logs instead and returns null or default.
    /// </summary>
    public interface IConverter<T> : IVarObjectConverter
    {
        void Put(T v);
        T Get(int i);
        T SafeGet(int i);
    }

    /// <summary>
    /// Finds the first LuaEventDelegate in the list; when there is none, it appends one whose Lua
    /// function is still unset, so the caller always gets an entry to fill in.
    /// </summary>
    internal static LuaEventDelegate EventDelegate_Get(List<EventDelegate> x)
    {
        int c = x.Count;
        LuaEventDelegate d = null;
        for (int i = 0; i < c; i++)
        {
            d = x[i] as LuaEventDelegate;
            if (d != null) break;
        }

        if (d == null)
        {
            d = new LuaEventDelegate(new ConvertionDelegateV());
            x.Add(d);
        }
        return d;
    }

    internal static void EventDelegate_Put(List<EventDelegate> x)
    {
        // Pushes the Lua-side entry, creating it first if the list lacks one.
        LuaRgsHelper.Put(EventDelegate_Get(x));
    }

    /// <summary>
    /// Reads the new value from slot 3, the value slot of a Lua property assignment on a self
    /// object.
    /// </summary>
    internal static void EventDelegate_Set(List<EventDelegate> x)
    {
        LuaFunction d = LuaRgsHelper.Get<LuaFunction>(3);
        // A nil value removes only the first LuaEventDelegate and leaves every other entry in the
        // list untouched.
        if (d == null)
        {
            int c = x.Count;
            for (int i = 0; i < c; i++)
            {
                if (x[i] is LuaEventDelegate)
                {
                    x.RemoveAt(i);
                    break;
                }
            }
        }
        else
        {
            // Otherwise the existing entry is reused and only its function is replaced, so
            // repeated assignments never add a second Lua entry.
            EventDelegate_Get(x).luaDelegate.m_function = d;
        }
    }

    /// <summary>
    /// An EventDelegate whose callback is the Invoke of a ConvertionDelegateV; keeping that object
    /// in luaDelegate lets EventDelegate_Set swap the Lua function later without rebuilding the
    /// delegate.
    /// </summary>
    internal class LuaEventDelegate : EventDelegate
    {
        public ConvertionDelegateV luaDelegate;

        public LuaEventDelegate(ConvertionDelegateV t)
            : base(t.Invoke)
        {
            luaDelegate = t;
        }
    }

    /// <summary>
    /// Builds a getter and a setter for an event list field of component C; getter picks the list
    /// out of the component.
    /// </summary>
    internal class ConvertionEventDelegate<C>
    {
        public Func<C, List<EventDelegate>> getter;

        public int Get()
        {
            // Slot 1 holds the self object that the property is read from.
            C c = LuaToGameObject.GetSelfComponent<C>(1);
            EventDelegate_Put(getter(c));
            // One value, the LuaEventDelegate, is left on the stack as the result.
            return 1;
        }

        public int Set()
        {
            C c = LuaToGameObject.GetSelfComponent<C>(1);
            EventDelegate_Set(getter(c));
            // An assignment returns no values to Lua.
            return 0;
        }
    }

    // basic

    private class Converter0<T> : IConverter<T>
    {
        /// <summary>
        /// Fallback converter for reference types with no specific converter: values go out through
        /// the weak object table and come back as the raw CLR object.
        /// </summary>
        void IConverter<T>.Put(T val)
        {
            LuaToAddonMgr.Weak.Push(val);
        }

        private T GetValue(int i)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(L, i);
            // A nil or non-object slot reads as default(T).
            if (o == null) return default(T);
            T nt = (T)o;
            if (nt == null)
            {
                string s = string.Format("Converter0: {0} expected, got {1}", typeof(T).Name, o.GetType().Name);
                LuaDLL.luaL_argerror(L, 1, s);
            }
            return nt;
        }

        T IConverter<T>.Get(int i)
        {
            return GetValue(i);
        }

        T IConverter<T>.SafeGet(int i)
        {
            // Unlike Get, no check or Lua error follows the cast.
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
            if (o == null) return default(T);
            return (T)o;
        }

        bool IVarObjectConverter.Check(int i)
        {
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
            if (o == null) return false;
            // The is-test keeps a wrong object type from throwing here; it only makes the check
            // answer false.
            T nt = o is T ? (T)o : default(T);
            return nt != null;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.Weak.Push(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetValue(i);
        }
    }

    private class Converter_object : IConverter<object>, IVarObjectConverter
    {
        /// <summary>
        /// A null value becomes nil; any other value is pushed by the converter of its runtime
        /// type, so a boxed int leaves as a Lua number.
        /// </summary>
        private void PutValue(object v)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            if (v == null)
            {
                LuaDLL.lua_pushnil(L);
                return;
            }

            Type t = v.GetType();

            // An exact object instance is pushed directly, because GetVarConverter(typeof(object))
            // returns this converter and would call PutValue again.
            if (t == typeof(object))
            {
                LuaToAddonMgr.Weak.Push(v);
                return;
            }

            LuaRgsHelper.GetVarConverter(t).PutVarObject(v);
        }

        void IConverter<object>.Put(object v)
        {
            PutValue(v);
        }

        object IConverter<object>.Get(int i)
        {
            // Get and SafeGet both read the slot by its Lua type through GetVarObject, so a number
            // comes back as a boxed double.
            return LuaRgsHelper.GetVarObject(i);
        }

        object IConverter<object>.SafeGet(int i)
        {
            return LuaRgsHelper.GetVarObject(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            // Any present slot passes, nil included; only a slot past the top fails.
            return LuaRgsHelper.IsArg(i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            PutValue(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return LuaRgsHelper.GetVarObject(i);
        }
    }

    private class Converter_bool : IConverter<bool>, IVarObjectConverter
    {
        void IConverter<bool>.Put(bool v)
        {
            // Lua booleans map one to one onto bool.
            LuaDLL.lua_pushboolean(LuaToAddonMgr.m_L, v);
        }

        bool IConverter<bool>.Get(int i)
        {
            // Get follows Lua truth: nil and false read as false, and every other value, 0
            // included, reads as true.
            return LuaDLL.lua_toboolean(LuaToAddonMgr.m_L, i);
        }

        bool IConverter<bool>.SafeGet(int i)
        {
            return LuaDLL.lua_toboolean(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            // Check is stricter than Get and accepts only an actual boolean.
            return LuaDLL.lua_isboolean(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushboolean(LuaToAddonMgr.m_L, (bool)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return LuaDLL.lua_toboolean(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_sbyte : IConverter<sbyte>, IVarObjectConverter
    {
        void IConverter<sbyte>.Put(sbyte v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, v);
        }

        sbyte IConverter<sbyte>.Get(int i)
        {
            // Lua numbers are doubles; the cast truncates toward zero, so 3.9 reads as 3.
            return (sbyte)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        sbyte IConverter<sbyte>.SafeGet(int i)
        {
            return (sbyte)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            // lua_isnumber also accepts strings that convert to numbers.
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (sbyte)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (sbyte)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_byte : IConverter<byte>, IVarObjectConverter
    {
        /// <summary>
        /// A negative double cast straight to byte has no defined result in C#, so negatives go
        /// through int first; in an unchecked context -1.0 becomes -1 and then 255.
        /// </summary>
        private static byte GetValue(int i)
        {
            double d = LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
            return d >= 0 ? (byte)d : (byte)(int)d;
        }

        void IConverter<byte>.Put(byte v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, v);
        }

        byte IConverter<byte>.Get(int i)
        {
            return GetValue(i);
        }

        byte IConverter<byte>.SafeGet(int i)
        {
            return GetValue(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (byte)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            // The untyped read casts the double directly and skips the path through int.
            return (byte)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_short : IConverter<short>, IVarObjectConverter
    {
        void IConverter<short>.Put(short v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, v);
        }

        short IConverter<short>.Get(int i)
        {
            return (short)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        short IConverter<short>.SafeGet(int i)
        {
            return (short)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (short)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (short)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_ushort : IConverter<ushort>, IVarObjectConverter
    {
        /// <summary>
        /// Same treatment as byte: in an unchecked context -1.0 becomes 65535.
        /// </summary>
        private static ushort GetValue(int i)
        {
            double d = LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
            return d >= 0 ? (ushort)d : (ushort)(int)d;
        }

        void IConverter<ushort>.Put(ushort v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, v);
        }

        ushort IConverter<ushort>.Get(int i)
        {
            return GetValue(i);
        }

        ushort IConverter<ushort>.SafeGet(int i)
        {
            return GetValue(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (ushort)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (ushort)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_int : IConverter<int>, IVarObjectConverter
    {
        void IConverter<int>.Put(int v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, v);
        }

        int IConverter<int>.Get(int i)
        {
            // Truncates toward zero: -2.7 reads as -2.
            return (int)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        int IConverter<int>.SafeGet(int i)
        {
            return (int)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (int)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (int)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_uint : IConverter<uint>, IVarObjectConverter
    {
        /// <summary>
        /// Negative values wrap through int in an unchecked context: -1.0 becomes 4294967295.
        /// </summary>
        private static uint GetValue(int i)
        {
            double d = LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
            return d >= 0 ? (uint)d : (uint)(int)d;
        }

        void IConverter<uint>.Put(uint v)
        {
            // Pushed through lua_pushnumber as a double, which holds the whole range 0 to
            // 4294967295 exactly.
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, v);
        }

        uint IConverter<uint>.Get(int i)
        {
            return GetValue(i);
        }

        uint IConverter<uint>.SafeGet(int i)
        {
            return GetValue(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, (uint)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (uint)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    /// <summary>
    /// Shares the unsigned encoding: Put reinterprets the long as a ulong, so negative values
    /// exceed 2^53 and travel as decimal text.
    /// </summary>
    private class Converter_long : IConverter<long>, IVarObjectConverter
    {
        void IConverter<long>.Put(long v)
        {
            // Example: -1 becomes 18446744073709551615, which PutULong pushes as a string, and Get
            // casts it back to -1.
            PutULong((ulong)v);
        }

        long IConverter<long>.Get(int i)
        {
            return (long)GetULong(i);
        }

        long IConverter<long>.SafeGet(int i)
        {
            return (long)GetULong(i);
        }

        /// <summary>
        /// Strings are accepted because large values travel as text.
        /// </summary>
        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            if (t == LuaTypes.LUA_TNUMBER || t == LuaTypes.LUA_TSTRING)
            {
                return true;
            }
            return false;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            PutULong((ulong)(long)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (long)GetULong(i);
        }
    }

    /// <summary>
    /// Values up to 2^53 go as numbers and larger ones as decimal strings; Get reads both forms.
    /// </summary>
    private class Converter_ulong : IConverter<ulong>, IVarObjectConverter
    {
        void IConverter<ulong>.Put(ulong v)
        {
            PutULong(v);
        }

        ulong IConverter<ulong>.Get(int i)
        {
            return GetULong(i);
        }

        ulong IConverter<ulong>.SafeGet(int i)
        {
            return GetULong(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            if (t == LuaTypes.LUA_TNUMBER || t == LuaTypes.LUA_TSTRING)
            {
                return true;
            }
            return false;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            PutULong((ulong)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetULong(i);
        }
    }

    private class Converter_float : IConverter<float>, IVarObjectConverter
    {
        void IConverter<float>.Put(float v)
        {
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, v);
        }

        float IConverter<float>.Get(int i)
        {
            // Narrowing a double to float rounds to the nearest float.
            return (float)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        float IConverter<float>.SafeGet(int i)
        {
            return (float)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, (float)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return (float)LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    private class Converter_double : IConverter<double>, IVarObjectConverter
    {
        void IConverter<double>.Put(double v)
        {
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, v);
        }

        double IConverter<double>.Get(int i)
        {
            return LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        double IConverter<double>.SafeGet(int i)
        {
            return LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return LuaDLL.lua_isnumber(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushnumber(LuaToAddonMgr.m_L, (double)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return LuaDLL.lua_tonumber(LuaToAddonMgr.m_L, i);
        }
    }

    // string

    private class Converter_string : IConverter<string>, IVarObjectConverter
    {
        void IConverter<string>.Put(string v)
        {
            // lua_pushstring stops at an embedded zero byte; LuaStringBuffer below carries an
            // explicit length instead.
            LuaDLL.lua_pushstring(LuaToAddonMgr.m_L, v);
        }

        string IConverter<string>.Get(int i)
        {
            // lua_tostring also converts a number in the slot to a string.
            return LuaDLL.lua_tostring(LuaToAddonMgr.m_L, i);
        }

        string IConverter<string>.SafeGet(int i)
        {
            return LuaDLL.lua_tostring(LuaToAddonMgr.m_L, i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            // lua_isstring is true for numbers as well, matching what Get accepts.
            return LuaDLL.lua_isstring(LuaToAddonMgr.m_L, i);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushstring(LuaToAddonMgr.m_L, (string)v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return LuaDLL.lua_tostring(LuaToAddonMgr.m_L, i);
        }
    }

    /// <summary>
    /// Byte buffer converter: pushing uses the buffer length, so zero bytes survive, and reading
    /// takes a pointer and length from lua_tolstring.
    /// </summary>
    private class Converter_LuaStringBuffer : IConverter<LuaStringBuffer>, IVarObjectConverter
    {
        void IConverter<LuaStringBuffer>.Put(LuaStringBuffer v)
        {
            LuaDLL.lua_pushlstring(LuaToAddonMgr.m_L, v.buffer, v.buffer.Length);
        }

        private LuaStringBuffer BufferGet(int i)
        {
            int count = 0;
            // count receives the byte length of the Lua string.
            IntPtr p = LuaDLL.lua_tolstring(LuaToAddonMgr.m_L, i, out count);
            return new LuaStringBuffer(p, count);
        }

        LuaStringBuffer IConverter<LuaStringBuffer>.Get(int i)
        {
            return BufferGet(i);
        }

        LuaStringBuffer IConverter<LuaStringBuffer>.SafeGet(int i)
        {
            return BufferGet(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            // Only a real string passes, unlike Converter_string, which also accepts numbers.
            return t == LuaTypes.LUA_TSTRING;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaStringBuffer x = v as LuaStringBuffer;
            LuaDLL.lua_pushlstring(LuaToAddonMgr.m_L, x.buffer, x.buffer.Length);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return BufferGet(i);
        }
    }

    // enum

    private class ConverterE<T> : IConverter<T>, IVarObjectConverter
    {
        /// <summary>
        /// Per enum type: true pushes the member name, and false pushes the value cast to int.
        /// </summary>
        public static bool putString = true;

        private void PutValue(object v)
        {
            if (putString)
            {
                LuaDLL.lua_pushstring(LuaToAddonMgr.m_L, v.ToString());
            }
            else
            {
                LuaDLL.lua_pushinteger(LuaToAddonMgr.m_L, (int)v);
            }
        }

        void IConverter<T>.Put(T v)
        {
            PutValue(v);
        }

        private T GetValue(int idx)
        {
            // GetEnum takes a name, a number or a boxed enum of this type and returns null for any
            // other slot.
            object o = LuaRgsHelper.GetEnum(idx, typeof(T));
            return (T)o;
        }

        T IConverter<T>.Get(int i)
        {
            return GetValue(i);
        }

        T IConverter<T>.SafeGet(int i)
        {
            // A bad name makes Enum.Parse throw, and a nil slot makes the unboxing cast of null
            // throw; SafeGet logs either case and returns default(T).
            try
            {
                return GetValue(i);
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("ConverterE : {0}", e.ToString());
            }
            return default(T);
        }

        bool IVarObjectConverter.Check(int i)
        {
            return IsEnum(i, typeof(T));
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            PutValue(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetValue(i);
        }
    }

    /// <summary>
    /// Untyped converter for an enum type that has no typed converter yet; it always pushes the
    /// member name.
    /// </summary>
    private class VarObjectConverter_enum : IVarObjectConverter
    {
        public Type type;

        bool IVarObjectConverter.Check(int i)
        {
            return IsEnum(i, type);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaDLL.lua_pushstring(LuaToAddonMgr.m_L, v.ToString());
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetEnum(i, type);
        }
    }

    /// <summary>
    /// Untyped converter for any other type with no registered converter, structs included; values
    /// travel through the weak object table.
    /// </summary>
    private class VarObjectConverter_class : IVarObjectConverter
    {
        public Type type;

        bool IVarObjectConverter.Check(int i)
        {
            object o = LuaToAddonMgr.Weak.GetObject(i);
            // A nil or unresolved slot passes the check, so an optional object argument can be
            // nil.
            if (o == null) return true;
            return type.IsInstanceOfType(o);
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.Weak.Push(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            object o = LuaToAddonMgr.Weak.GetObject(i);
            // An object of the wrong type reads as null instead of raising an error.
            if (type.IsInstanceOfType(o)) return o;
            return null;
        }
    }

    // base class

    private class Converter_Component<T> : IConverter<T>, IVarObjectConverter
    {
        void IConverter<T>.Put(T v)
        {
            LuaToAddonMgr.PushObject(v);
        }

        T IConverter<T>.Get(int i)
        {
            return GetComponent<T>(i);
        }

        T IConverter<T>.SafeGet(int i)
        {
            return GetComponent<T>(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
            if (o == null) return false;
            // Check is narrower than Get: it needs the slot to hold a T itself, while Get can find
            // a T on the same GameObject.
            T nt = o is T ? (T)o : default(T);
            return nt != null;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.PushObject(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetComponent<T>(i);
        }
    }

    /// <summary>
    /// Reading accepts a GameObject or any component, which yields its gameObject.
    /// </summary>
    private class Converter_GameObject : IConverter<GameObject>, IVarObjectConverter
    {
        void IConverter<GameObject>.Put(GameObject v)
        {
            LuaToAddonMgr.Weak.Push(v);
        }

        GameObject IConverter<GameObject>.Get(int i)
        {
            return GetGameObject(i);
        }

        GameObject IConverter<GameObject>.SafeGet(int i)
        {
            return GetGameObject(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            // Check accepts only a GameObject, not a component that Get would turn into one.
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
            if (o == null) return false;
            GameObject nt = o as GameObject;
            return nt != null;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.PushObject(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetGameObject(i);
        }
    }

    /// <summary>
    /// Reading accepts a Transform, a GameObject or any component, each mapped to its transform.
    /// </summary>
    private class Converter_Transform : IConverter<Transform>, IVarObjectConverter
    {
        void IConverter<Transform>.Put(Transform v)
        {
            LuaToAddonMgr.Weak.Push(v);
        }

        Transform IConverter<Transform>.Get(int i)
        {
            return GetTransform(i);
        }

        Transform IConverter<Transform>.SafeGet(int i)
        {
            return GetTransform(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
            if (o == null) return false;
            Transform nt = o as Transform;
            return nt != null;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.PushObject(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetTransform(i);
        }
    }

    // LuaFunction

    private class Converter_LuaFunction : IConverter<LuaFunction>, IVarObjectConverter
    {
        void IConverter<LuaFunction>.Put(LuaFunction v)
        {
            v.push();
        }

        /// <summary>
        /// Nil reads as null without an error; any other non-function goes to RgsError, which
        /// raises in Lua when safe is false and only logs when safe is true.
        /// </summary>
        private LuaFunction LuaFunction_Get(int i, bool safe)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            LuaTypes t = LuaDLL.lua_type(L, i);
            if (t != LuaTypes.LUA_TFUNCTION)
            {
                if (t == LuaTypes.LUA_TNIL) return null;
                RgsError(safe, "Converter : bad function");
                return null;
            }
            // Only reached when the slot holds a function.
            return LuaScriptMgr.ToLuaFunction(L, i);
        }

        LuaFunction IConverter<LuaFunction>.Get(int i)
        {
            return LuaFunction_Get(i, false);
        }

        LuaFunction IConverter<LuaFunction>.SafeGet(int i)
        {
            return LuaFunction_Get(i, true);
        }

        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            return t == LuaTypes.LUA_TFUNCTION;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaFunction x = v as LuaFunction;
            x.push();
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return LuaFunction_Get(i, false);
        }
    }

    /// <summary>
    /// Wraps a Lua function as a parameterless CLR callback; EventDelegate_Get creates it with no
    /// function.
    /// </summary>
    public class ConvertionDelegateV
    {
        public LuaFunction m_function;

        public void Invoke()
        {
            // An entry that EventDelegate_Get added empty has no function yet and does nothing.
            if (m_function != null)
                LuaRgsHelper.VCall(m_function);
        }
    }

    public class ConvertionDelegateV<P1>
    {
        public LuaFunction m_function;

        /// <summary>
        /// Runs on the shared m_L: PCallCreate pushes the traceback and the function, Put pushes
        /// p1, and PCall runs the call, logs a failure and restores the top.
        /// </summary>
        public void Invoke(P1 p1)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            int top = LuaRgsHelper.PCallCreate(L, m_function);
            LuaRgsHelper.Put(p1);
            LuaRgsHelper.PCall(L, top, 1);
        }

        public void InvokeL(IntPtr L, P1 p1)
        {
            // Put writes to the shared m_L, so m_L points at L for the call, as in SafeCall.
            IntPtr L0 = LuaToAddonMgr.m_L;
            LuaToAddonMgr.m_L = L;
            try
            {
                int top = LuaRgsHelper.PCallCreate(L, m_function);
                LuaRgsHelper.Put(p1);
                LuaRgsHelper.PCall(L, top, 1);
            }
            finally
            {
                LuaToAddonMgr.m_L = L0;
            }
        }
    }

    public class ConvertionDelegateV<P1, P2>
    {
        public LuaFunction m_function;

        /// <summary>
        /// Same sequence with two arguments, in order.
        /// </summary>
        public void Invoke(P1 p1, P2 p2)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            int top = LuaRgsHelper.PCallCreate(L, m_function);
            LuaRgsHelper.Put(p1);
            LuaRgsHelper.Put(p2);
            LuaRgsHelper.PCall(L, top, 2);
        }

        /// <summary>
        /// The Vector2 is split into two numbers, so the Lua function receives three arguments: p1,
        /// x and y.
        /// </summary>
        public void InvokeVector2(P1 p1, Vector2 p2)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            int top = LuaRgsHelper.PCallCreate(L, m_function);
            LuaRgsHelper.Put(p1);
            LuaRgsHelper.Put(p2.x);
            LuaRgsHelper.Put(p2.y);
            LuaRgsHelper.PCall(L, top, 3);
        }
    }

    public class ConvertionDelegateV<P1, P2, P3>
    {
        public LuaFunction m_function;

        /// <summary>
        /// Same sequence with three arguments; errors are logged, not thrown to the caller.
        /// </summary>
        public void Invoke(P1 p1, P2 p2, P3 p3)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            int top = LuaRgsHelper.PCallCreate(L, m_function);
            LuaRgsHelper.Put(p1);
            LuaRgsHelper.Put(p2);
            LuaRgsHelper.Put(p3);
            LuaRgsHelper.PCall(L, top, 3);
        }
    }

    // LuaTable

    private class Converter_LuaTable : IConverter<LuaTable>, IVarObjectConverter
    {
        /// <summary>
        /// Pushes the table that the LuaTable refers to onto m_L.
        /// </summary>
        void IConverter<LuaTable>.Put(LuaTable v)
        {
            v.push(LuaToAddonMgr.m_L);
        }

        private LuaTable GetValue(int i)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            LuaTypes t = LuaDLL.lua_type(L, i);
            // Any non-table slot, nil included, reads as null without an error.
            if (t != LuaTypes.LUA_TTABLE) return null;
            return LuaToAddonMgr.mTranslator.getTable(L, i);
        }

        LuaTable IConverter<LuaTable>.Get(int i)
        {
            return GetValue(i);
        }

        LuaTable IConverter<LuaTable>.SafeGet(int i)
        {
            return GetValue(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            return t == LuaTypes.LUA_TTABLE;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            var x = v as LuaTable;
            x.push(LuaToAddonMgr.m_L);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetValue(i);
        }
    }

    /// <summary>
    /// Per-type cache: the static initializer calls GetConverter&lt;T&gt; once for each T, so Get,
    /// Put and IsType&lt;T&gt; skip the dictionary. For a non-enum struct not registered in the
    /// static constructor, c stays null.
    /// </summary>
    public class ConvertionX<T>
    {
        public static IConverter<T> c = LuaRgsHelper.GetConverter<T>();
    }

    /// <summary>
    /// Converter for LuaRgsTableX, which holds a registry reference made by GetTable.
    /// </summary>
    private class Converter_LuaRgsTableX : IConverter<LuaRgsTableX>, IVarObjectConverter
    {
        void IConverter<LuaRgsTableX>.Put(LuaRgsTableX v)
        {
            v.Push();
        }

        private LuaRgsTableX GetValue(int i)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            LuaTypes t = LuaDLL.lua_type(L, i);
            if (t != LuaTypes.LUA_TTABLE) return null;
            // Each read creates a new registry reference for the table.
            return LuaRgsHelper.GetTable(L, i);
        }

        LuaRgsTableX IConverter<LuaRgsTableX>.Get(int i)
        {
            return GetValue(i);
        }

        LuaRgsTableX IConverter<LuaRgsTableX>.SafeGet(int i)
        {
            return GetValue(i);
        }

        bool IVarObjectConverter.Check(int i)
        {
            LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, i);
            return t == LuaTypes.LUA_TTABLE;
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            var x = v as LuaRgsTableX;
            x.Push();
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return GetValue(i);
        }
    }

    // Type

    private class Converter_Type : IConverter<Type>, IVarObjectConverter
    {
        void IConverter<Type>.Put(Type v)
        {
            LuaScriptMgr.Push(LuaToAddonMgr.m_L, v);
        }

        /// <summary>
        /// Strings are looked up by name through LuaToAddonMgr.GetType; userdata may hold a Type or
        /// a ProxyType, which yields its UnderlyingSystemType. Any other Lua type returns null
        /// without an error.
        /// </summary>
        private Type Type_Get(int i, bool safe)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            LuaTypes t = LuaDLL.lua_type(L, i);

            switch (t)
            {
                case LuaTypes.LUA_TSTRING:
                    {
                        string s = LuaDLL.lua_tostring(L, i);
                        Type type = LuaToAddonMgr.GetType(s);
                        if (type == null)
                        {
                            // After the error is reported, the case breaks out and the method
                            // returns null.
                            RgsError(safe, "bad type name : " + s);
                        }
                        else
                        {
                            return type;
                        }
                    }
                    break;

                case LuaTypes.LUA_TUSERDATA:
                    {
                        object o = LuaToAddonMgr.mTranslator.getRawNetObject(L, i);
                        if (o == null)
                        {
                            RgsError(safe, "null type");
                        }
                        else
                        {
                            Type type = o as Type;
                            if (type != null)
                            {
                                return type;
                            }
                            ProxyType proxyType = o as ProxyType;
                            if (proxyType != null)
                            {
                                return proxyType.UnderlyingSystemType;
                            }
                            // Reached for an object that is neither a Type nor a ProxyType.
                            RgsError(safe, "need Type, got " + o.GetType().Name);
                        }
                    }
                    break;
            }
            return null;
        }

        Type IConverter<Type>.Get(int i)
        {
            return Type_Get(i, false);
        }

        Type IConverter<Type>.SafeGet(int i)
        {
            return Type_Get(i, true);
        }

        /// <summary>
        /// Mirrors Type_Get without reporting errors, except that a ProxyType here fails the check
        /// because only a plain Type passes.
        /// </summary>
        bool IVarObjectConverter.Check(int i)
        {
            IntPtr L = LuaToAddonMgr.m_L;
            LuaTypes t = LuaDLL.lua_type(L, i);
            switch (t)
            {
                case LuaTypes.LUA_TSTRING:
                    {
                        string s = LuaDLL.lua_tostring(L, i);
                        Type type = LuaToAddonMgr.GetType(s);
                        return type != null;
                    }
                case LuaTypes.LUA_TUSERDATA:
                    {
                        object o = LuaToAddonMgr.mTranslator.getRawNetObject(L, i);
                        if (o == null) return false;
                        Type type = o as Type;
                        return type != null;
                    }
                default:
                    return false;
            }
        }

        void IVarObjectConverter.PutVarObject(object v)
        {
            LuaToAddonMgr.PushObject(v);
        }

        object IVarObjectConverter.GetVarObject(int i)
        {
            return Type_Get(i, false);
        }
    }

    /// <summary>
    /// Scope guard for registration: the constructor records the top of m_L and pushes the named
    /// module table, and Dispose sets the top back, dropping the module table and anything left
    /// above it.
    /// </summary>
    public struct RgsModule : IDisposable
    {
        private int origTop;

        public RgsModule(string name)
        {
            this.origTop = LuaDLL.lua_gettop(LuaToAddonMgr.m_L);
            LuaRgsHelper.PushModule(name);
        }

        public void Dispose()
        {
            LuaDLL.lua_settop(LuaToAddonMgr.m_L, origTop);
        }
    }

    /// <summary>
    /// Like RgsModule, but it leaves the module table and its metatable on the stack, so FunctionX
    /// and PropertyX calls in the scope write into the metatable.
    /// </summary>
    public struct RgsObject : IDisposable
    {
        private int origTop;

        public RgsObject(string n, Type type = null, Type baseType = null)
        {
            this.origTop = LuaDLL.lua_gettop(LuaToAddonMgr.m_L);
            LuaRgsHelper.PushObjectMetatable(n, type, baseType);
        }

        public void Dispose()
        {
            LuaDLL.lua_settop(LuaToAddonMgr.m_L, origTop);
        }
    }

    /// <summary>
    /// Holds one Type for a "GetClassType" function; the bound Getter method is kept alive through
    /// the SafeCall table.
    /// </summary>
    private class ClassTypeF
    {
        internal Type mType;

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        internal int Getter(IntPtr L)
        {
            // Returns the stored Type to Lua as one value, whatever arguments were passed.
            LuaRgsHelper.Put(mType);
            return 1;
        }
    }

    /// <summary>
    /// Dispatches calls from Lua to C#: each function is stored in an array, and Lua gets a C
    /// closure whose first upvalue is the function's 1-based index as light userdata.
    /// </summary>
    internal class SafeCall
    {
        /// <summary>
        /// The static field keeps the delegate alive, so the native pointer taken from it in the
        /// next line stays valid for as long as Lua holds closures.
        /// </summary>
        private static LuaCSFunction mCallFn = Call;
        private static IntPtr mCallPtr = Marshal.GetFunctionPointerForDelegate(mCallFn);

        /// <summary>
        /// Starts with room for 200 entries and doubles when full; entries are never removed.
        /// </summary>
        private static SafeCall.Info[] mCacheInfos = new SafeCall.Info[200];
        private static int mCount = 0;

        public class Info
        {
            public string name;
            public LuaCSFunction function;
        }

        /// <summary>
        /// Every call adds a new entry, even for a name and function already stored.
        /// </summary>
        public static int Make(string name, LuaCSFunction fn)
        {
            SafeCall.Info info = new Info();
            info.name = name;
            info.function = fn;
            // Example: when the 201st entry arrives with mCount at 200, the array grows to 400 and
            // the first 200 entries are copied over.
            if (mCount >= mCacheInfos.Length)
            {
                SafeCall.Info[] t = new Info[mCount * 2];
                Array.Copy(mCacheInfos, 0, t, 0, mCount);
                mCacheInfos = t;
            }

            mCacheInfos[mCount] = info;
            // Indexes are 1-based, so 0 never names a function and PushClosure uses it for nil.
            return ++mCount;
        }

        public static void Push(string name, LuaCSFunction fn)
        {
            var c = SafeCall.Make(name, fn);
            var L = LuaToAddonMgr.m_L;
            LuaDLL.lua_pushlightuserdata(L, (IntPtr)c);
            LuaDLL.lua_pushcclosure(L, mCallPtr, 1);
        }

        /// <summary>
        /// Expects upCount values already on the stack; the index is moved below them so it stays
        /// upvalue 1. Example: with a and b on top and upCount 2, the stack becomes index, a, b and
        /// the closure gets 3 upvalues.
        /// </summary>
        public static void Push(string name, LuaCSFunction fn, int upCount)
        {
            var c = SafeCall.Make(name, fn);
            var L = LuaToAddonMgr.m_L;
            LuaDLL.lua_pushlightuserdata(L, (IntPtr)c);
            LuaDLL.lua_insert(L, -1 - upCount);
            LuaDLL.lua_pushcclosure(L, mCallPtr, 1 + upCount);
        }

        /// <summary>
        /// Reuses an index returned earlier by Make instead of storing the function again; 0 pushes
        /// nil.
        /// </summary>
        public static void PushClosure(int fnIdx)
        {
            var L = LuaToAddonMgr.m_L;
            if (fnIdx == 0)
            {
                LuaDLL.lua_pushnil(L);
                return;
            }

            LuaDLL.lua_pushlightuserdata(L, (IntPtr)fnIdx);
            LuaDLL.lua_pushcclosure(L, mCallPtr, 1);
        }

        public static void PushClosure(int fnIdx, int upCount)
        {
            var L = LuaToAddonMgr.m_L;
            if (fnIdx == 0)
            {
                LuaDLL.lua_pushnil(L);
                return;
            }

            // Same layout as Push with upvalues: the index goes below the upCount values already
            // on the stack.
            int tupCount = upCount + 1;
            LuaDLL.lua_pushlightuserdata(L, (IntPtr)fnIdx);
            LuaDLL.lua_insert(L, -tupCount);
            LuaDLL.lua_pushcclosure(L, mCallPtr, tupCount);
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        private static int Call(IntPtr L)
        {
            // Recovers the index stored in upvalue 1.
            int ri = (int)LuaDLL.lua_touserdata(L, LuaDLL.lua_upvalueindex(1));
            // Indexes outside 1 to mCount are rejected before the array is read.
            if (ri <= 0 || ri > mCount)
            {
                LuaDLL.luaL_error(L, "SafeCallApi : bad function index " + ri);
                return 0;
            }

            Info info = mCacheInfos[ri - 1];

            // A failure in the C# function reaches Lua as a Lua error carrying the exception text,
            // never as a CLR exception crossing the native boundary.
            try
            {
                // Converters and helpers always read the shared LuaToAddonMgr.m_L, so when Lua
                // calls on another state, m_L is switched to L for the call and restored in
                // finally.
                if (L != LuaToAddonMgr.m_L)
                {
                    // 跨线程调用，设置环境
                    GuardL g;
                    g.L = LuaToAddonMgr.m_L;
                    try
                    {
                        LuaToAddonMgr.m_L = L;
                        return info.function(L);
                    }
                    finally
                    {
                        g.Dispose();
                    }
                }

                return info.function(L);
            }
            catch (Exception e)
            {
                LuaDLL.luaL_error(L, "[SafeCall] : exception \n" + e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Stores the previous state and writes it back to LuaToAddonMgr.m_L on Dispose.
        /// </summary>
        private struct GuardL : System.IDisposable
        {
            public IntPtr L;

            public void Dispose()
            {
                LuaToAddonMgr.m_L = this.L;
            }
        }
    }

    // helper

    internal static void RgsError(bool safe, string msg)
    {
        // safe only logs and returns to the caller; otherwise luaL_error raises a Lua error on
        // m_L.
        if (safe)
        {
            FWDebugUtil.LogError(msg);
        }
        else
        {
            LuaDLL.luaL_error(LuaToAddonMgr.m_L, msg);
        }
    }

    /// <summary>
    /// Accepts a GameObject or any component and returns its GameObject; any other slot, nil
    /// included, gives null.
    /// </summary>
    public static GameObject GetGameObject(int i)
    {
        object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
        if (o == null) return null;

        GameObject go = o as GameObject;
        if (go != null) return go;

        Component c = o as Component;
        if (c != null) return c.gameObject;
        return null;
    }

    /// <summary>
    /// A component that is itself a T is returned as is; any other component or GameObject is asked
    /// for a T. Example: a Transform slot read as a Renderer gives the Renderer on the same
    /// GameObject, or null.
    /// </summary>
    public static T GetComponent<T>(int i)
    {
        object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
        if (o == null) return default(T);

        Component c = o as Component;
        if (c != null)
        {
            if (o is T)
            {
                return (T)o;
            }
            return c.gameObject.GetComponent<T>();
        }

        GameObject go = o as GameObject;
        if (go != null)
        {
            return go.GetComponent<T>();
        }
        return default(T);
    }

    /// <summary>
    /// Checks Transform first so a Transform comes back without a lookup; GameObjects and other
    /// components give their transform.
    /// </summary>
    public static Transform GetTransform(int i)
    {
        object o = LuaToAddonMgr.mTranslator.getRawNetObject(LuaToAddonMgr.m_L, i);
        if (o == null) return null;

        Transform tf = o as Transform;
        if (tf != null) return tf;

        GameObject go = o as GameObject;
        if (go != null) return go.transform;

        Component c = o as Component;
        if (c != null) return c.transform;
        return null;
    }

    /// <summary>
    /// Writes both tables; a converter that does not implement IVarObjectConverter is stored as
    /// null in the untyped table.
    /// </summary>
    private static void RgsConverter(Type t, object obj)
    {
        mConverters[t] = obj;
        mVarConverters[t] = obj as IVarObjectConverter;
    }
    /// <summary>
    /// C must have a parameterless constructor; one instance is shared by every caller of that
    /// type.
    /// </summary>
    private static void RgsConverter<T, C>() where C : class, new()
    {
        RgsConverter(typeof(T), new C());
    }

    /// <summary>
    /// Lazy lookup: a stored converter is returned, otherwise one is chosen by the kind of type and
    /// stored in both tables.
    /// </summary>
    internal static IConverter<T> GetConverter<T>()
    {
        Type t = typeof(T);

        // X_TryGetValue's result is treated as missing when null.
        object o = mConverters.X_TryGetValue(t);
        if (o != null)
        {
            return o as IConverter<T>;
        }

        IConverter<T> c = null;

        // Value types get a converter only when they are enums; any other struct leaves c null,
        // and that null is stored too.
        if (t.IsValueType)
        {
            if (t.IsEnum)
            {
                c = new ConverterE<T>();
            }
        }
        else if (typeof(Component).IsAssignableFrom(t))
        {
            // Component subtypes go to the converter that can also read from a GameObject.
            c = new Converter_Component<T>();
        }
        else
        {
            // Any other reference type uses the generic raw-object converter.
            c = new Converter0<T>();
        }

        mConverters[t] = c;
        mVarConverters[t] = c as IVarObjectConverter;
        return c;
    }

    /// <summary>
    /// Untyped lookup by a runtime type: registered converters first, then a new enum or class
    /// fallback that is stored for later calls.
    /// </summary>
    internal static IVarObjectConverter GetVarConverter(Type type)
    {
        IVarObjectConverter c = mVarConverters.X_TryGetValue(type);
        if (c != null) return c;

        if (type.IsEnum)
        {
            c = new VarObjectConverter_enum() { type = type };
        }
        else
        {
            c = new VarObjectConverter_class() { type = type };
        }
        mVarConverters[type] = c;
        return c;
    }

    /// <summary>
    /// Reads slot stackPos of m_L as T through the cached converter; negative indexes count from
    /// the top.
    /// </summary>
    public static T Get<T>(int stackPos)
    {
        return ConvertionX<T>.c.Get(stackPos);
    }

    /// <summary>
    /// Always returns 1, so a binding can end with return Put(x) to report one result.
    /// </summary>
    public static int Put<T>(T v)
    {
        ConvertionX<T>.c.Put(v);
        return 1;
    }

    public static void PutNil()
    {
        LuaDLL.lua_pushnil(LuaToAddonMgr.m_L);
    }

    /// <summary>
    /// Reads a slot by its Lua type: numbers as double, strings, userdata through the weak table,
    /// booleans, and functions as a new LuaFunction. Tables, nil and absent slots give null.
    /// </summary>
    public static object GetVarObject(int idx)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        LuaTypes type = LuaDLL.lua_type(L, idx);

        switch (type)
        {
            case LuaTypes.LUA_TNUMBER:
                {
                    return LuaDLL.lua_tonumber(L, idx);
                }
            case LuaTypes.LUA_TSTRING:
                {
                    return LuaDLL.lua_tostring(L, idx);
                }
            case LuaTypes.LUA_TUSERDATA:
                {
                    return LuaToAddonMgr.Weak.GetObject(idx);
                }
            case LuaTypes.LUA_TBOOLEAN:
                {
                    return LuaDLL.lua_toboolean(L, idx);
                }
            case LuaTypes.LUA_TFUNCTION:
                {
                    // luaL_ref pops the copy pushed here and keeps a registry reference, so every
                    // call creates a new reference even for the same function.
                    LuaDLL.lua_pushvalue(L, idx);
                    return new LuaFunction(LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX), LuaToAddonMgr.mBaseState);
                }
            default:
                {
                    return null;
                }
        }
    }

    /// <summary>
    /// Only a slot beyond the top fails; nil counts as an argument.
    /// </summary>
    public static bool IsArg(int idx)
    {
        LuaTypes t = LuaDLL.lua_type(LuaToAddonMgr.m_L, idx);
        if (t == LuaTypes.LUA_TNONE)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For a type without a converter, the value is read untyped and compared by assignability. A
    /// nil or absent slot yields null, which fails the check.
    /// </summary>
    public static bool IsType(int idx, Type type)
    {
        // Registered types, from the static constructor or an earlier GetConverter, answer through
        // their converter's Check.
        object o = mConverters.X_TryGetValue(type);
        if (o != null)
        {
            IVarObjectConverter c = o as IVarObjectConverter;
            return c.Check(idx);
        }

        {
            // Example: a Lua number gives a boxed double, so it matches typeof(double) or
            // typeof(object) but not typeof(int).
            object vo = GetVarObject(idx);
            if (vo == null) return false;
            Type vt = vo.GetType();
            if (vt == type) return true;
            return type.IsAssignableFrom(vt);
        }
    }

    /// <summary>
    /// Uses the per-type cache, so the converter is created on first use if needed.
    /// </summary>
    public static bool IsType<T>(int idx)
    {
        return ConvertionX<T>.c.Check(idx);
    }

    public static bool IsTable(int idx)
    {
        LuaTypes lt = LuaDLL.lua_type(LuaToAddonMgr.m_L, idx);
        return lt == LuaTypes.LUA_TTABLE;
    }

    public static bool IsNil(int idx)
    {
        LuaTypes lt = LuaDLL.lua_type(LuaToAddonMgr.m_L, idx);
        return lt == LuaTypes.LUA_TNIL;
    }

    /// <summary>
    /// Null becomes nil; other values are pushed by the converter for their runtime type, so a
    /// boxed enum goes out as its name through VarObjectConverter_enum when no typed converter
    /// exists.
    /// </summary>
    public static void PutVarObject(object v)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        if (v == null)
        {
            LuaDLL.lua_pushnil(L);
            return;
        }

        Type t = v.GetType();
        GetVarConverter(t).PutVarObject(v);
    }

    public static object GetVarObject(int idx, System.Type type)
    {
        return GetVarConverter(type).GetVarObject(idx);
    }

    /// <summary>
    /// Pushes the traceback handler, then the function, and returns the top from before both, so
    /// PCall can find the handler and restore the stack.
    /// </summary>
    public static int PCallCreate(IntPtr L, LuaFunction fn)
    {
        int top = LuaDLL.lua_gettop(L);

        LuaScriptMgr.PushTraceBack(L);

        fn.push(L);

        return top;
    }

    public static void PCall(IntPtr L, int top, int args, int ret)
    {
        // The handler sits just below the function and its args, at -(args+2); with 2 args the
        // stack ends in handler, function, a1, a2 and the handler is at -4.
        if (LuaDLL.lua_pcall(L, args, ret, -args - 2) != 0)
        {
            string error = LuaDLL.lua_tostring(L, -1);

            // On failure the stack is cut back to the top from before PCallCreate, then ret nils
            // are pushed, so a caller reading ret results finds nil values.
            LuaDLL.lua_settop(L, top);
            if (error == null)
            {
                error = "Unknown Lua Error";
            }
            FWDebugUtil.LogError("[PCall error]{0}", error);

            for (int i = 0; i < ret; i++)
            {
                LuaDLL.lua_pushnil(L);
            }
        }
    }

    /// <summary>
    /// Discards any results and leaves the stack as it was before PCallCreate.
    /// </summary>
    public static void PCall(IntPtr L, int top, int args)
    {
        PCall(L, top, args, 0);
        LuaDLL.lua_settop(L, top);
    }

    /// <summary>
    /// Reads one result with SafeGet at -1, which on failure is the nil pushed by PCall, then
    /// restores the stack top.
    /// </summary>
    public static R PCall<R>(IntPtr L, int top, int args)
    {
        PCall(L, top, args, 1);
        R r = ConvertionX<R>.c.SafeGet(-1);
        LuaDLL.lua_settop(L, top);
        return r;
    }

    public static R RCall<R>(LuaFunction fn)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = PCallCreate(L, fn);
        return PCall<R>(L, top, 0);
    }

    /// <summary>
    /// Arguments go through LuaToAddonMgr.PushObject instead of the typed converters.
    /// </summary>
    public static R RCall<R>(LuaFunction fn, object obj1, object obj2)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = PCallCreate(L, fn);
        LuaToAddonMgr.PushObject(obj1);
        LuaToAddonMgr.PushObject(obj2);
        return PCall<R>(L, top, 2);
    }

    /// <summary>
    /// The no-argument form uses the LuaFunction's own BeginPCall, PCall and EndPCall pair instead
    /// of PCallCreate.
    /// </summary>
    public static void VCall(this LuaFunction fn)
    {
        int top = fn.BeginPCall();
        fn.PCall(top, 0);
        fn.EndPCall(top);
    }

    /// <summary>
    /// Arguments are pushed by their static type's converter; errors are logged and the stack top
    /// restored.
    /// </summary>
    public static void VCall<P0>(this LuaFunction fn, P0 p0)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = PCallCreate(L, fn);
        Put(p0);
        PCall(L, top, 1);
    }

    public static void VCall<P0, P1>(this LuaFunction fn, P0 p0, P1 p1)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = PCallCreate(L, fn);
        Put(p0);
        Put(p1);
        PCall(L, top, 2);
    }

    public static void VCall<P0, P1, P2>(this LuaFunction fn, P0 p0, P1 p1, P2 p2)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = PCallCreate(L, fn);
        Put(p0);
        Put(p1);
        Put(p2);
        PCall(L, top, 3);
    }

    /// <summary>
    /// A null function gives a null wrapper, so callers can skip adding a callback.
    /// </summary>
    public static ConvertionDelegateV MakeDelegateV(LuaFunction fn)
    {
        if (fn == null) return null;
        return new ConvertionDelegateV() { m_function = fn };
    }

    public static ConvertionDelegateV<P1> MakeDelegateV<P1>(LuaFunction fn)
    {
        if (fn == null) return null;
        return new ConvertionDelegateV<P1>() { m_function = fn };
    }

    public static ConvertionDelegateV<P1, P2> MakeDelegateV<P1, P2>(LuaFunction fn)
    {
        if (fn == null) return null;
        return new ConvertionDelegateV<P1, P2>() { m_function = fn };
    }

    public static ConvertionDelegateV<P1, P2, P3> MakeDelegateV<P1, P2, P3>(LuaFunction fn)
    {
        if (fn == null) return null;
        return new ConvertionDelegateV<P1, P2, P3>() { m_function = fn };
    }

    /// <summary>
    /// Pushes a copy of the slot because luaL_ref pops its operand; the original slot stays in
    /// place.
    /// </summary>
    public static LuaRgsTableX GetTable(IntPtr L, int idx)
    {
        LuaDLL.lua_pushvalue(L, idx);
        return new LuaRgsTableX(LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX));
    }

    /// <summary>
    /// Same rules as GetEnum, but any exception from Enum.Parse or Enum.ToObject makes it answer
    /// false.
    /// </summary>
    private static bool IsEnum(int idx, Type type)
    {
        try
        {
            object e = null;
            IntPtr L = LuaToAddonMgr.m_L;
            switch (LuaDLL.lua_type(L, idx))
            {
                case LuaTypes.LUA_TSTRING:

                    string estr = LuaDLL.lua_tostring(L, idx);
                    e = Enum.Parse(type, estr);
                    break;

                case LuaTypes.LUA_TNUMBER:
                    {
                        // Numbers are truncated to int, and Enum.ToObject accepts values that name
                        // no member, so any number passes.
                        int einit = (int)LuaDLL.lua_tonumber(L, idx);
                        e = Enum.ToObject(type, einit);
                    }
                    break;

                case LuaTypes.LUA_TUSERDATA:
                    {
                        e = LuaToAddonMgr.mTranslator.getRawNetObject(L, idx);
                        if (e != null)
                        {
                            // A userdata passes only when it already holds a value of this enum
                            // type.
                            if (!type.IsInstanceOfType(e))
                            {
                                e = null;
                            }
                        }
                    }
                    break;
            }

            return e != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike IsEnum, exceptions propagate to the caller; nil, tables and other Lua types give
    /// null.
    /// </summary>
    private static object GetEnum(int idx, Type type)
    {
        object e = null;
        IntPtr L = LuaToAddonMgr.m_L;
        switch (LuaDLL.lua_type(L, idx))
        {
            // Enum.Parse matches member names case-sensitively, and a name it does not know
            // throws.
            case LuaTypes.LUA_TSTRING:

                string estr = LuaDLL.lua_tostring(L, idx);
                e = Enum.Parse(type, estr);
                break;

            case LuaTypes.LUA_TNUMBER:
                {
                    int einit = (int)LuaDLL.lua_tonumber(L, idx);
                    e = Enum.ToObject(type, einit);
                }
                break;

            case LuaTypes.LUA_TUSERDATA:
                {
                    e = LuaToAddonMgr.mTranslator.getRawNetObject(L, idx);
                    if (e != null)
                    {
                        if (!type.IsInstanceOfType(e))
                        {
                            e = null;
                        }
                    }
                }
                break;
        }

        return e;
    }

    /// <summary>
    /// Reads both forms written by PutULong; any other Lua type gives 0.
    /// </summary>
    private static unsafe ulong GetULong(int idx)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        LuaTypes t = LuaDLL.lua_type(L, idx);
        ulong value = 0;

        switch (t)
        {
            case LuaTypes.LUA_TNUMBER:
                {
                    // Going through long keeps negatives: -5.0 becomes -5L, whose bits cast to
                    // long again by Converter_long give -5.
                    value = (ulong)(long)LuaDLL.lua_tonumber(L, idx);
                }
                break;

            case LuaTypes.LUA_TSTRING:
                {
                    int len = 0;
                    // The string's bytes and length go to LuaToMB.ParseULong.
                    byte* strptr = SLuaDLL.lua_tolstring(L, idx, out len);
                    value = LuaToMB.ParseULong(strptr, len);
                }
                break;
        }
        return value;
    }

    /// <summary>
    /// Values up to 2^53 go out as numbers, which are exact in a double. Larger ones, negative
    /// longs among them, go out as unsigned decimal text that GetULong parses back.
    /// </summary>
    private static void PutULong(ulong v)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        if (v <= (1UL << 53))
        {
            LuaDLL.lua_pushnumber(L, v);
            return;
        }

        int n = 0;
        // Writes the digits least significant first, then reverses them; 123 is stored as 3, 2, 1
        // and reversed to "123".
        do
        {
            bufferUlong[n++] = (byte)('0' + (int)(v % 10));
            v /= 10;
        } while (v != 0);
        Array.Reverse(bufferUlong, 0, n);
        // Pushed by length, so no terminator is needed in the shared buffer.
        LuaDLL.lua_pushlstring(L, bufferUlong, n);
    }

    // convenience function

    public static int luaL_argcheck(IntPtr L, int count, string usage)
    {
        // Needs exactly count values on the stack; any other count raises a Lua error with the
        // usage text.
        int n = LuaDLL.lua_gettop(L);
        if (n != count)
        {
            LuaDLL.luaL_error(L, usage);
        }
        return n;
    }

    public static bool CheckTypes(int begin, Type type0)
    {
        return IsType(begin, type0);
    }

    /// <summary>
    /// Checks consecutive slots starting at begin and stops at the first mismatch.
    /// </summary>
    public static bool CheckTypes(int begin, Type type0, Type type1)
    {
        return IsType(begin, type0) && IsType(begin + 1, type1);
    }

    public static bool CheckTypes(int begin, Type type0, Type type1, Type type2)
    {
        return IsType(begin, type0) && IsType(begin + 1, type1) && IsType(begin + 2, type2);
    }


    /// <summary>
    /// Expects the target value on top of the stack; it receives a metatable registered under the
    /// type's assembly-qualified name, made if missing. The stack top is restored at the end.
    /// </summary>
    private static void CreateMetatable(Type type, Type baseType)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        int top = LuaDLL.lua_gettop(L);
        LuaDLL.luaL_getmetatable(L, type.AssemblyQualifiedName);
        if (LuaDLL.lua_isnil(L, -1))
        {
            LuaDLL.lua_pop(L, 1);
            // luaL_newmetatable leaves the new table on the stack, like a successful
            // luaL_getmetatable above, so the type's metatable is at -1 in both branches.
            LuaDLL.luaL_newmetatable(L, type.AssemblyQualifiedName);
        }

        if (baseType != null)
        {
            LuaDLL.luaL_getmetatable(L, baseType.AssemblyQualifiedName);
            if (LuaDLL.lua_isnil(L, -1))
            {
                LuaDLL.lua_pop(L, 1);
                LuaDLL.luaL_newmetatable(L, baseType.AssemblyQualifiedName);
            }

            // The base type's metatable becomes the metatable of this type's metatable, linking
            // the two for lookups.
            LuaDLL.lua_setmetatable(L, -2);
        }

        LuaDLL.tolua_setindex(L);
        LuaDLL.tolua_setnewindex(L);
        LuaDLL.lua_pushstring(L, "__call");
        LuaDLL.lua_pushstring(L, "ToLua_TableCall");
        // The __call handler is fetched from the registry key "ToLua_TableCall"; rawset at -3
        // stores it in the type's metatable.
        LuaDLL.lua_rawget(L, LuaIndexes.LUA_REGISTRYINDEX);
        LuaDLL.lua_rawset(L, -3);
        LuaDLL.lua_pushstring(L, "__gc");
        LuaDLL.lua_pushstdcallcfunction(L, LuaScriptMgr.__gc, 0);
        LuaDLL.lua_rawset(L, -3);
        // The finished metatable is popped and set on the value that was on top when the method
        // started.
        LuaDLL.lua_setmetatable(L, -2);

        LuaDLL.lua_settop(L, top);
    }

    /// <summary>
    /// Walks a dotted name from the globals table, creating missing tables on the way, and leaves
    /// exactly one table, the last field, on the stack. Example: "a.b" makes globals.a and a.b as
    /// needed and pushes a.b.
    /// </summary>
    private static void PushModule(string name)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        string[] fields = name.Split(LuaToAddonMgr.mDotSep);
        LuaDLL.lua_pushvalue(L, LuaIndexes.LUA_GLOBALSINDEX);

        for (int i = 0; i < fields.Length; i++)
        {
            LuaDLL.lua_pushstring(L, fields[i]);
            LuaDLL.lua_rawget(L, -2);

            switch (LuaDLL.lua_type(L, -1))
            {
                case LuaTypes.LUA_TNIL:
                    {
                        LuaDLL.lua_pop(L, 1);

                        // Creates the missing table and stores it under the field name in the
                        // parent, which sits at -4 after the name and a copy of the new table are
                        // pushed.
                        LuaDLL.lua_newtable(L);
                        LuaDLL.lua_pushstring(L, fields[i]);
                        LuaDLL.lua_pushvalue(L, -2);
                        LuaDLL.lua_rawset(L, -4);
                    }
                    break;

                case LuaTypes.LUA_TTABLE:
                    {
                    }
                    break;

                default:
                    {
                        // Pops the non-table value and its parent so the stack is as it was before
                        // the call, then throws.
                        LuaDLL.lua_pop(L, 2);
                        throw new Exception("Bad module name " + name);
                    }
            }
            // Drops the parent table so only the current level stays on the stack.
            LuaDLL.lua_remove(L, -2);
        }
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int __tostring(IntPtr L)
    {
        object o = GetVarObject(1);
        if (o != null)
        {
            // Appends the hash code as 8 hex digits, so a hash of 255 shows as "000000FF".
            Put(o.ToString() + ": " + o.GetHashCode().ToString("X8"));
        }
        else
        {
            Put("(bad type)");
        }
        return 1;
    }

    /// <summary>
    /// Meant for a using block: the module table stays on the stack for FunctionX and PropertyX
    /// until Dispose.
    /// </summary>
    public static RgsModule RgsM(string name)
    {
        return new RgsModule(name);
    }

    /// <summary>
    /// Pushes the module table, then its metatable, creating one through CreateMetatable when the
    /// table has none; both stay on the stack for the caller to clear.
    /// </summary>
    private static void PushObjectMetatable(string name, Type type, Type baseType)
    {
        IntPtr L = LuaToAddonMgr.m_L;

        PushModule(name);
        if (LuaDLL.lua_getmetatable(L, -1) == 0)
        {
            CreateMetatable(type, baseType);
            // CreateMetatable restored the top, so the new metatable is fetched again to put it on
            // the stack.
            LuaDLL.lua_getmetatable(L, -1);
        }

        // The __tostring closure is created once and kept in the registry; every later class
        // reuses the same reference.
        if (RgsRef_tostring < 0)
        {
            LuaRgsHelper.SafeCall.Push("__tostring", __tostring);
            RgsRef_tostring = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        }
        // The key comes from the registry slot LuaToAddonMgr.m_ref___tostring, and rawset at -3
        // stores the shared closure under it in the metatable.
        LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, LuaToAddonMgr.m_ref___tostring);
        LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, RgsRef_tostring);
        LuaDLL.lua_rawset(L, -3);
    }

    private static void ClassType(Type type)
    {
        // Registers the type with LuaToAddonMgr before the getter function is added to the table
        // on top of the stack.
        LuaToAddonMgr.AddType(type);

        ClassTypeF f = new ClassTypeF() { mType = type };
        FunctionX("GetClassType", f.Getter);
    }

    public static void ClassType<C>()
    {
        ClassType(typeof(C));
    }

    public static RgsObject RgsClass<T>(string name) where T : class
    {
        return new RgsObject(name, typeof(T));
    }

    /// <summary>
    /// B becomes the base whose metatable is chained under T's metatable.
    /// </summary>
    public static RgsObject RgsClass<T, B>(string name)
        where T : class, B
        where B : class
    {
        return new RgsObject(name, typeof(T), typeof(B));
    }

    /// <summary>
    /// Stores a SafeCall closure under name in the table that was on top before the call; rawset at
    /// -3 skips metamethods.
    /// </summary>
    public static void FunctionX(string name, LuaCSFunction func)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        LuaDLL.lua_pushstring(L, name);
        LuaRgsHelper.SafeCall.Push(name, func);
        LuaDLL.lua_rawset(L, -3);
    }

    /// <summary>
    /// Stores under name a table with the getter at index 1 and the setter at index 2; a null
    /// accessor leaves its index empty.
    /// </summary>
    public static void PropertyX(string name, LuaCSFunction getter, LuaCSFunction setter)
    {
        IntPtr L = LuaToAddonMgr.m_L;
        LuaDLL.lua_pushstring(L, name);

        LuaDLL.lua_createtable(L, 2, 0);
        {
            if (getter != null)
            {
                LuaRgsHelper.SafeCall.Push(name, getter);
                LuaDLL.lua_rawseti(L, -2, 1);
            }
            if (setter != null)
            {
                LuaRgsHelper.SafeCall.Push(name, setter);
                LuaDLL.lua_rawseti(L, -2, 2);
            }
        }
        LuaDLL.lua_rawset(L, -3);
    }
}
