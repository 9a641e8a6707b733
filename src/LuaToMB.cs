/*
 * Lets Lua scripts read tab-separated text tables held in native memory. A RawTable splits raw
 * bytes into a linked list of lines and cells, rewriting quoted cells in place, taking its bytes
 * from bundle files, from preloaded assets kept in cacheTables, or from a Lua string. A Context
 * owns one RawTable, then calls Build, and shares '#'-separated array cells through per-text
 * caches. Register must run before any Context is created: Context copies the empty-array refs
 * that Register stores last, and the userdata callbacks compare metatables with the pointers
 * Register records. All Lua work goes through the single state LuaToAddonMgr.m_L.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LuaInterface;
using UnityEngine;

using LNumber = System.Double;
using LInteger = System.Int32;
using LUnsigned = System.UInt32;
using LC = LuaInterface.LuaDLL;
using lua_State = System.IntPtr;
using intptr_t = System.IntPtr;
using Waste;


unsafe partial class LuaToMB
{
    /// <summary>
    /// Pointed to by MBArrayMulti.column, and the type that IdColumn_Ptr returns for an IdColumn
    /// userdata.
    /// </summary>
    struct MBColumn
    {
        public byte index;
        public byte value;
        public int count;
    }

    /// <summary>
    /// Layout of the userdata that MBArrayMulti_Ptr returns after its metatable check.
    /// </summary>
    struct MBArrayMulti
    {
        public int udata;
        public int index;
        public MBColumn* column;
    }

    /// <summary>
    /// Layout of the userdata that MBArray_Ptr returns; MBArray_Index hands it, with a slot, to
    /// MBArray_Push.
    /// </summary>
    struct MBArray
    {
        public int udata;
        public int type;
        public int count;
    }

    /// <summary>
    /// Codes are packed values, not independent flags: Int4 (0x3) equals Int1|Int2, and only the
    /// three array kinds have bit 0x8 set, so that bit alone separates arrays from scalar kinds.
    /// ArrayStruct.type stores these codes as int.
    /// </summary>
    [FlagsAttribute]
    private enum DataType : byte
    {
        None = 0,
        // ビットに意味あるので修正しない事。
        Int1 = 0x1,
        Int2 = 0x2,
        Int4 = 0x3,
        Single = 0x4,
        Table = 0x5,
        Field = 0x6,
        String = 0x7,
        ArrayInt = 0x8,
        ArrayFloat = 0x9,
        ArrayString = 0xA,
    }

    /// <summary>
    /// Tables loaded ahead of time, keyed by uri. Context.GetTable takes each entry out once, and
    /// Clear disposes the tables left and drops the whole dictionary.
    /// </summary>
    internal static Dictionary<string, RawTable> cacheTables;

    //================================================================
    // util
    //================================================================

    public static int ParseInt(byte* p, int c)
    {
        // Reads an optional leading sign and then decimal digits, stopping at the first non-digit,
        // with no range check. Examples: "-12" gives -12 and "7x" gives 7. " 5" and "abc" give 0,
        // because a space or letter stops the scan before any digit. A lone "-" and an empty range
        // also give 0.
        if (c == 0)
            return 0;
        bool neg = false;
        int i = 0;
        switch ((char)*p)
        {
            case '-': ++i; neg = true; break;
            case '+': ++i; break;
        }
        int v = 0;
        while (i < c)
        {
            char ch = (char)p[i];
            if (ch < '0' || ch > '9')
                break;
            v = v * 10 + (ch - '0');
            ++i;
        }
        if (neg)
            v = -v;
        return v;
    }

    private static long ParseLong(byte* p, int c)
    {
        // Same sign handling as ParseInt, into a long, but spaces after the sign are skipped
        // wherever they occur, so "1 000" gives 1000 and "- 5" gives -5.
        if (c == 0)
            return 0;
        bool neg = false;
        int i = 0;
        switch ((char)*p)
        {
            case '-': ++i; neg = true; break;
            case '+': ++i; break;
        }
        long v = 0;
        while (i < c)
        {
            char ch = (char)p[i];
            if (ch == ' ')
            {
                ++i;
                continue;
            }
            // Subtracting in unsigned arithmetic wraps bytes below '0' to huge values, so one
            // comparison rejects both sides of the digit range: '/' (47) becomes 4294967295, while
            // '9' becomes 9.
            uint d = (uint)ch - '0';
            if (d > '9' - '0')
                break;
            v = v * 10 + d;
            ++i;
        }
        if (neg)
            v = -v;
        return v;
    }

    public static ulong ParseULong(byte* p, int c)
    {
        // Unsigned variant: no sign is accepted, so "-5" stops at once and gives 0, while spaces
        // are skipped as in ParseLong.
        if (c == 0)
            return 0;
        ulong v = 0;
        int i = 0;
        while (i < c)
        {
            char ch = (char)p[i];
            if (ch == ' ')
            {
                ++i;
                continue;
            }
            uint d = (uint)ch - '0';
            if (d > '9' - '0')
                break;
            v = v * 10 + d;
            ++i;
        }
        return v;
    }

    private static float ParseFloat(byte* p, int c)
    {
        // Converts through Lua rather than a C# parser: the bytes are pushed as a Lua string, read
        // with lua_tonumber and popped. The stack is left as it was, and text Lua cannot convert
        // yields 0.
        lua_State L = LuaToAddonMgr.m_L;
        SLuaDLL.lua_pushlstring(L, p, c);
        LNumber n = LC.lua_tonumber(L, -1);
        LC.lua_pop(L, 1);
        return (float)n;
    }

    public static void PushString(byte* p, int c)
    {
        // Turns each two-byte sequence of backslash and 'n' into one newline byte before pushing.
        // The rewrite happens in the caller's buffer: the outer loop only finds the first match,
        // then the inner loop compacts the rest behind the write pointer d. Example: bytes a,
        // backslash, n, b with c = 4 become a, LF, b, and 3 bytes are pushed. A range with no
        // match is pushed unchanged.
        for (int i = 0; i < c; ++i)
            // \\n => \n
            if (p[i] == '\\' && i + 1 < c && p[i + 1] == 'n')
            {
                byte* d = p + i;
                *d++ = (byte)'\n';
                i += 2;
                for (; i < c; ++i)
                    // \n
                    if (p[i] == '\\' && i + 1 < c && p[i + 1] == 'n')
                    {
                        *d++ = (byte)'\n';
                        ++i;
                    }
                    else
                    {
                        *d++ = p[i];
                    }
                // The new length is how far the write pointer got; bytes after it in the buffer
                // keep their old values and are not pushed.
                c = (int)(d - p);
                break;
            }
        SLuaDLL.lua_pushlstring(LuaToAddonMgr.m_L, p, c);
    }

    private static int BinaryFind(byte* b, int c, int v)
    {
        // Binary search over c ascending values starting at b; returns the matching offset from b,
        // or -1. Example with {2, 5, 9} and v = 9: mh = 1 reads 5 < 9, so s moves to offset 2 and
        // c becomes 1; then mh = 0 reads 9 and 2 is returned. With duplicates, any matching offset
        // may come back.
        byte* s = b;
        while (c > 0)
        {
            int mh = c / 2;
            byte* m = s + mh;
            int vm = *m;
            if (vm == v)
                return (int)(m - b);
            else if (vm < v)
            {
                s = m + 1;
                c -= mh + 1;
            }
            else
                c = mh;
        }
        return -1;
    }

    private static int BinaryFind(ushort* b, int c, int v)
    {
        // Same search as the byte overload, over 16-bit values.
        ushort* s = b;
        while (c > 0)
        {
            int mh = c / 2;
            ushort* m = s + mh;
            int vm = *m;
            if (vm == v)
                return (int)(m - b);
            else if (vm < v)
            {
                s = m + 1;
                c -= mh + 1;
            }
            else
                c = mh;
        }
        return -1;
    }

    private static int BinaryFind(int* b, int c, int v)
    {
        // Same search again, over 32-bit values.
        int* s = b;
        while (c > 0)
        {
            int mh = c / 2;
            int* m = s + mh;
            int vm = *m;
            if (vm == v)
                return (int)(m - b);
            else if (vm < v)
            {
                s = m + 1;
                c -= mh + 1;
            }
            else
                c = mh;
        }
        return -1;
    }

    //================================================================
    // MBArray
    //================================================================

    private static MBArray* MBArray_Ptr(intptr_t L, int idx)
    {
        // Returns the MBArray behind the userdata at idx, raising a Lua error when there is no
        // userdata or its metatable is not the one registered as Privedex.MB.Array. The metatable
        // is taken from stack slot 1, the self argument of the metamethods.
        MBArray* self = (MBArray*)LC.lua_touserdata(L, idx);
        if (self == null)
        {
            LC.luaL_error(L, "bad MBArray self pointer");
            return null;
        }
        if (LC.lua_getmetatable(L, 1) == 0)
        {
            LC.luaL_error(L, "bad MBArray metatable");
            return null;
        }
        // Identity, not content, is compared: the table address must equal MBArrayMetaPtr captured
        // in Register. The metatable copy is popped first, so the stack is unchanged on success.
        intptr_t metaPtr = LC.lua_topointer(L, -1);
        LC.lua_pop(L, 1);
        if (metaPtr != MBArrayMetaPtr)
        {
            LC.luaL_error(L, "bad MBArray metatable pointer");
            return null;
        }
        return self;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArray_Index(intptr_t L)
    {
        MBArray* self = MBArray_Ptr(L, 1);
        LInteger idx = (LInteger)LC.lua_tonumber(L, 2);
        // With MBArrayZeroIndex set, Lua keys are used as slots directly; otherwise they are
        // shifted down by one, so with it cleared arr[1] reads slot 0. A non-numeric key converts
        // to 0 and so to slot 0 or -1.
        LInteger slot = MBArrayZeroIndex ? idx : idx - 1;
        MBArray_Push(self, slot);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArray_Pairs(intptr_t L)
    {
        // Returns the generic-for triple: the iterator found in upvalue 2, the userdata, and a
        // starting control value one below the first key, -1 with zero-based keys and 0 otherwise.
        LC.lua_pushvalue(L, LC.lua_upvalueindex(2));
        LC.lua_pushvalue(L, 1);
        LC.lua_pushnumber(L, MBArrayZeroIndex ? -1 : 0);
        return 3;
    }

    //================================================================
    // MBArrayMulti
    //================================================================

    private static MBArrayMulti* MBArrayMulti_Ptr(int idx)
    {
        // Same checks as MBArray_Ptr, against MBArrayMultiMetaPtr, but the state comes from
        // LuaToAddonMgr.m_L instead of a parameter.
        lua_State L = LuaToAddonMgr.m_L;
        MBArrayMulti* self = (MBArrayMulti*)LC.lua_touserdata(L, idx);
        if (self == null)
        {
            LC.luaL_error(L, "bad MBArrayMulti self pointer");
            return null;
        }
        if (LC.lua_getmetatable(L, 1) == 0)
        {
            LC.luaL_error(L, "bad MBArrayMulti metatable");
            return null;
        }
        intptr_t metaPtr = LC.lua_topointer(L, -1);
        LC.lua_pop(L, 1);
        if (metaPtr != MBArrayMultiMetaPtr)
        {
            LC.luaL_error(L, "bad MBArrayMulti metatable pointer");
            return null;
        }
        return self;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArrayMulti_Index(intptr_t L)
    {
        MBArrayMulti* self = MBArrayMulti_Ptr(1);
        LInteger idx = (LInteger)LC.lua_tonumber(L, 2);
        LInteger slot = MBArrayZeroIndex ? idx : idx - 1;
        // The number of results comes from MBArrayMulti_Push rather than a fixed 1.
        return MBArrayMulti_Push(self, slot);
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArrayMulti_Pairs(intptr_t L)
    {
        // Mirrors MBArray_Pairs, including the start value that follows MBArrayZeroIndex.
        LC.lua_pushvalue(L, LC.lua_upvalueindex(2));
        LC.lua_pushvalue(L, 1);
        LC.lua_pushnumber(L, MBArrayZeroIndex ? -1 : 0);
        return 3;
    }

    //================================================================
    // MBArray Common
    //================================================================

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    public static int MBArray_SetZeroIndex(intptr_t L)
    {
        // One static switch for every MBArray and MBArrayMulti: it changes both key translation in
        // the __index callbacks and the start value of their Pairs callbacks. Through
        // lua_toboolean, nil and false clear it and any other value sets it; it starts true.
        MBArrayZeroIndex = LC.lua_toboolean(L, 1);
        return 0;
    }

    //================================================================
    // MBColumn
    //================================================================

    private static int MBColumn_RoundSize(int dataSize, int dataCount)
    {
        // Byte size of dataCount items of dataSize bytes, rounded up to a multiple of 4 by adding
        // 3 and clearing the low two bits. Example: 2 bytes × 3 items = 6 becomes 8, while 4 × 3 =
        // 12 stays 12. No overflow check is made on the product.
        int size = dataSize * dataCount;
        // 4 byte align
        return (size + 3) & ~3;
    }

    //================================================================
    // Public
    //================================================================

    internal static void AddCache(string uri, MBLoadAssistor.RawConfig cfg, RawAsset[] files)
    {
        // Parses preloaded assets for uri into a fresh RawTable and stores it in cacheTables,
        // where a later Context.GetTable for the same uri takes it instead of reading bundles. A
        // table that fails to load is disposed at once. cacheTables must already exist, since it
        // is not created here.
        RawTable table = new RawTable();
        if (!table.LoadConfig(uri, cfg, files))
        {
            table.Dispose();
        }
        else
        {
            cacheTables[uri] = table;
        }
    }

    public static void Register(intptr_t L)
    {
        // Builds the Lua side in order: the Privedex.MB function table, then one metatable each
        // for IdColumn, Array and ArrayMulti userdata, then registry refs to three shared empty
        // arrays. It must run once the state exists and before any Context is made.
        using (var _ = LuaRgsHelper.RgsM(libName)) // Privedex.MB
        {
            LuaRgsHelper.FunctionX("Load", Load);
            LuaRgsHelper.FunctionX("LoadData", LoadData);
            LuaRgsHelper.FunctionX("LoadCheck", LoadCheck);
            LuaRgsHelper.FunctionX("Clear", Clear);
            LuaRgsHelper.FunctionX("Index", Index);
            LuaRgsHelper.FunctionX("GetCell", GetCell);
            LuaRgsHelper.FunctionX("CopyLine", CopyLine);
        }

        using (var _ = LuaRgsHelper.RgsM(libColumn)) // Privedex.MB.IdColumn
        {
            // The table is duplicated so luaL_ref can pop the copy into the registry while the
            // original stays for the scope. Its address is kept for the identity checks, and the
            // ref keeps it reachable.
            LC.lua_pushvalue(L, -1);
            IdColumnMetaPtr = SLuaDLL.lua_topointer(L, -1);
            IdColumnMetaRef = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);

            LuaRgsHelper.FunctionX("__index", IdColumn_Index);
            LuaRgsHelper.FunctionX("__len", IdColumn_Count);
            LuaRgsHelper.FunctionX("__tostring", IdColumn_tostring);

            // Next is pushed right before Pairs, whose callbacks fetch their iterator from upvalue
            // 2. The rawset index -4 assumes the Pairs function sits just above the metatable, so
            // after pushing a key and a copy of the function the metatable is four slots down. The
            // same function becomes both __pairs and __ipairs.
            using (var _x = LuaToAddonMgr.MakeGuard())
            {
                LuaRgsHelper.SafeCall.Push("Next", IdColumn_Next);
                LuaRgsHelper.SafeCall.Push("Pairs", IdColumn_Pairs, 1);
                LC.lua_pushstring(L, "__pairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
                LC.lua_pushstring(L, "__ipairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
            }
        }

        using (var _ = LuaRgsHelper.RgsM(libArray)) // Privedex.MB.Array
        {
            LC.lua_pushvalue(L, -1);
            MBArrayMetaPtr = SLuaDLL.lua_topointer(L, -1);
            MBArrayMetaRef = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);

            LuaRgsHelper.FunctionX("__index", MBArray_Index);
            LuaRgsHelper.FunctionX("__len", MBArray_Count);
            LuaRgsHelper.FunctionX("__tostring", MBArray_tostring);
            LuaRgsHelper.FunctionX("SetZeroIndex", MBArray_SetZeroIndex);

            using (var _x = LuaToAddonMgr.MakeGuard())
            {
                LuaRgsHelper.SafeCall.Push("Next", MBArray_Next);
                LuaRgsHelper.SafeCall.Push("Pairs", MBArray_Pairs, 1);
                LC.lua_pushstring(L, "__pairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
                LC.lua_pushstring(L, "__ipairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
            }
        }

        // Same setup as the Array metatable, registered under a literal name instead of a
        // constant.
        using (var _ = LuaRgsHelper.RgsM("Privedex.MB.ArrayMulti"))
        {
            LC.lua_pushvalue(L, -1);
            MBArrayMultiMetaPtr = SLuaDLL.lua_topointer(L, -1);
            MBArrayMultiMetaRef = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);

            LuaRgsHelper.FunctionX("__index", MBArrayMulti_Index);
            LuaRgsHelper.FunctionX("__len", MBArrayMulti_Count);
            LuaRgsHelper.FunctionX("__tostring", MBArrayMulti_tostring);

            using (var _x = LuaToAddonMgr.MakeGuard())
            {
                LuaRgsHelper.SafeCall.Push("Next", MBArrayMulti_Next);
                LuaRgsHelper.SafeCall.Push("Pairs", MBArrayMulti_Pairs, 1);
                LC.lua_pushstring(L, "__pairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
                LC.lua_pushstring(L, "__ipairs");
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, -4);
            }
        }

        // array empty
        MBArray_Int(null, 0);
        // luaL_ref pops the empty array just pushed and keeps it alive in the registry; each
        // Context copies these refs into its ArrayStruct.empty when constructed.
        EmptyMBArrayInt = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        MBArray_Float(null, 0);
        EmptyMBArrayFloat = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
        // The empty string array is a plain table, matching ArrayQueueString.Make, which builds
        // ordinary tables rather than MBArray userdata.
        LC.lua_newtable(L);
        EmptyMBArrayString = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
    }

    //================================================================
    // Lua API
    //================================================================

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int Load(intptr_t L)
    {
        // Loads the table named by the string at argument 1 into the shared mContext, creating
        // that context on first use. On success, three values are returned from the top of the
        // stack as the build left them. On failure nothing is returned, so Lua sees nil.
        string uri = LC.lua_tostring(L, 1);
        if (mContext == null)
            mContext = new Context();
        if (mContext.LoadConfig(uri))
            return 3;
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int LoadData(intptr_t L)
    {
        // Loads from a JSON config string at argument 1 and a data string at argument 2 instead of
        // bundle files, returning three results on success as Load does. The Context lives only
        // for this call; disposing it releases its array caches and raw table.
        string json = LC.lua_tostring(L, 1);
        int len;
        byte* ptr = SLuaDLL.lua_tolstring(L, 2, out len);
        using (var context = new Context())
        {
            if (context.LoadData(json, ptr, len))
                return 3;
        }
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int LoadCheck(intptr_t L)
    {
        LuaRgsHelper.Put<bool>(MBLoadAssistor.LoadCheck());
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int Clear(intptr_t L)
    {
        // Everything here happens only when a shared context exists: if Load was never called,
        // Clear leaves cacheTables and its tables untouched. Afterwards, the next Load creates a
        // new Context, and AddCache needs cacheTables to be created again.
        if (mContext != null)
        {
            mContext.Dispose();
            mContext = null;
            // Also disposes and drops every preloaded table that has not been used yet.
            if (cacheTables != null)
            {
                foreach (var kv in cacheTables)
                    kv.Value.Dispose();
            }
            cacheTables = null;
        }
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int GetCell(intptr_t L)
    {
        // Non-numeric arguments convert to 0; the result count comes from MBColumn_Push.
        int index = (int)LC.lua_tonumber(L, 1);
        return MBColumn_Push(index);
    }

    //================================================================
    // IdColumn
    //================================================================

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int IdColumn_Index(intptr_t L)
    {
        // Looks up a row by id. Ids of 0 or below, including non-numbers, and ids that
        // IdColumn_GetIndex does not find return no value. A found position is zero-based, and the
        // row is read from the userdata's environment table at position + 1, so position 4 reads
        // element 5.
        MBColumn* self = IdColumn_Ptr(L);
        int id = (int)LC.lua_tonumber(L, 2);
        if (id <= 0)
            return 0;
        int idx = IdColumn_GetIndex(self, id);
        if (idx < 0)
            return 0;
        LC.lua_getfenv(L, 1);
        LC.lua_rawgeti(L, -1, idx + 1);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int IdColumn_Count(intptr_t L)
    {
        // The length is that of the environment table holding the rows, as lua_objlen measures it.
        LC.lua_getfenv(L, 1);
        int count = LC.lua_objlen(L, -1);
        LC.lua_pushnumber(L, count);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int IdColumn_tostring(intptr_t L)
    {
        LC.lua_pushstring(L, "IdColumn");
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int IdColumn_Pairs(intptr_t L)
    {
        // Unlike the array Pairs callbacks, the start value is always 0, whatever MBArrayZeroIndex
        // holds.
        LC.lua_pushvalue(L, LC.lua_upvalueindex(2));
        LC.lua_pushvalue(L, 1);
        LC.lua_pushnumber(L, 0);
        return 3;
    }

    //================================================================
    // Inline -> MBLuaLine
    //================================================================

    internal struct MBLuaLine
    {
        public int udata;
        public int index;
    }

    //================================================================
    // Inline -> RawTable
    //================================================================

    internal struct RawText
    {
        public byte* mData;
        public int mSize;
    }

    /// <summary>
    /// A node of a singly linked line list: mNext is the following RawLine, and mTexts points at
    /// mCount RawText cells. GetText returns null for an index at or past mCount.
    /// </summary>
    internal struct RawLine
    {
        public void* mNext;
        public void* mTexts;
        public int mCount;
        public RawText* GetText(int idx)
        {
            if (idx >= this.mCount)
                return null;
            return (RawText*)mTexts + idx;
        }
        public RawLine* GetNext()
        {
            return (RawLine*)mNext;
        }
    }

    internal partial class RawTable : IDisposable
    {
        public Waste.MBLoadAssistor.RawField[] mFields;
        public int mFieldCount;
        /// <summary>
        /// mHead and mTail bound the line list; Dispose clears them together with mCount.
        /// </summary>
        public RawLine* mHead;
        RawLine* mTail;
        public int mCount;
        public TinyNativeHeap mHeap = new TinyNativeHeap();
        /// <summary>
        /// Buffers loaded from bundles by LoadText; they are kept until Dispose.
        /// </summary>
        List<RawData> mRawDatas = new List<RawData>(10);
        /// <summary>
        /// Preloaded assets handed over through LoadConfig(uri, cfg, files) and disposed with the
        /// table.
        /// </summary>
        RawAsset[] mRawFiles;
        /// <summary>
        /// Copied from the config's ignoreTitle; it stays 1 until a config is read.
        /// </summary>
        int mTitleSize = 1;
        int mTitleIndex;

        public RawTable()
        {
        }

        public bool LoadConfig(string uri)
        {
            try
            {
                // Reads the JSON config for uri from a bundle, then every file it lists from the
                // mb/ folder as .txt, appending all of them to this table. The first file that
                // fails stops the load with false, and lines already parsed stay until Dispose.
                // Any exception is logged and also returns false.
                var json = AssetBundleManager.ABLoadText(uri, ".json");
                var cfg = LoadJsonConfig(json);
                foreach (var file in cfg.files)
                {
                    var path = @"mb/" + file;
                    if (!LoadText(path))
                    {
                        FWDebugUtil.LogError("LuaToMB failed load table text : {0}", path);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                FWDebugUtil.LogError("LuaToMB.RawTable failed LoadJson : {0}\n{1}", uri, ex.ToString());
                return false;
            }
            return true;
        }

        public bool LoadConfig(string uri, MBLoadAssistor.RawConfig cfg, RawAsset[] files)
        {
            try
            {
                // Same outcome as the bundle path, but with a config and file data already in
                // memory.
                mTitleSize = cfg.ignoreTitle;
                mFields = cfg.fields;
                mFieldCount = mFields.Length;
                // Ownership of the assets is taken before parsing, so Dispose releases them even
                // when a file fails.
                mRawFiles = files;
                for (int i = 0; i < files.Length; ++i)
                {
                    var file = files[i];
                    var pos = file.bytep;
                    // A null data pointer means the asset has no bytes to read; the load stops
                    // without parsing later files.
                    if (pos == null)
                    {
                        FWDebugUtil.LogError("LuaToMB file data is null, may be multiple used : {0}", file.name);
                        return false;
                    }
                    var end = pos + file.byteCount;
                    if (!Parse(pos, end))
                    {
                        FWDebugUtil.LogError("LuaToMB failed load table text : {0}", file.name);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                FWDebugUtil.LogError("LuaToMB.RawTable failed load table : {0}\n{1}", uri, ex.ToString());
                return false;
            }
            return true;
        }

        public bool LoadData(string json, byte* ptr, int len)
        {
            try
            {
                // The buffer is added to neither mRawDatas nor mRawFiles, so this table never
                // frees it.
                LoadJsonConfig(json);
                if (!Parse(ptr, ptr + len))
                    return false;
            }
            catch (Exception ex)
            {
                FWDebugUtil.LogError("LuaToMB.RawTable failed LoadConfig : {0}\n{1}", json, ex.ToString());
                return false;
            }
            return true;
        }

        MBLoadAssistor.RawConfig LoadJsonConfig(string json)
        {
            // Sets the table's title size and columns; callers run this inside a try block, so an
            // exception becomes a false result.
            var cfg = UnityEngine.JsonUtility.FromJson<Waste.MBLoadAssistor.RawConfig>(json);
            mTitleSize = cfg.ignoreTitle;
            mFields = cfg.fields;
            mFieldCount = mFields.Length;
            return cfg;
        }

        bool LoadText(string uri)
        {
            // A buffer that did not load leaves the table unchanged and returns false.
            RawData rawData = AssetBundleManager.ABLoadRaw(uri, ".txt");
            if (!rawData.valid)
                return false;
            // Stored before parsing, so Dispose frees it even when parsing stops early.
            mRawDatas.Add(rawData);
            var pos = rawData.bytep;
            var end = pos + rawData.byteCount;
            return this.Parse(pos, end);
        }

        bool Parse(byte* pos, byte* end)
        {
            // Splits one buffer into lines and cells. A tab ends a cell; LF, CR or CR LF ends a
            // line; NUL, or a CR that is the last byte or is followed by NUL, ends the input.
            // Quoted cells are unescaped in place, so the buffer must be writable and no longer
            // holds the original text afterwards. Example: 1, TAB, "a""b", CR, LF gives a line
            // with cells 1 and a"b.
            mTitleIndex = 0;

            RawLine* rawLine = AppendLine(null);
            byte* p = pos;
            byte* e = end;
            while (p < e)
            {
                // This switch sees the first byte of a cell; a delimiter here closes an empty
                // cell, so two tabs in a row yield an empty cell between them.
                switch ((char)*p)
                {
                    case '\r':
                        if (p + 1 >= e || *(p + 1) == 0)
                            goto EOF;
                        AppendText(rawLine, pos, p);
                        rawLine = AppendLine(rawLine);
                        // CR LF is consumed as one break; a lone CR also ends the line.
                        p = *(p + 1) == '\n' ? p + 2 : p + 1;
                        pos = p;
                        continue;
                    case '\n':
                        AppendText(rawLine, pos, p);
                        rawLine = AppendLine(rawLine);
                        p = p + 1;
                        pos = p;
                        continue;
                    case '\t':
                        AppendText(rawLine, pos, p);
                        p = p + 1;
                        pos = p;
                        continue;
                    case '\0':
                        goto EOF;
                    // Quoted cell: the content is copied down over itself from just after the
                    // opening quote, with d as the write pointer, and each doubled quote collapses
                    // to one.
                    case '"':
                        p = p + 1;
                        byte* d = p;
                        pos = d;
                        while (true)
                        {
                            if (p >= e)
                            {
                                p = d;
                                // Unterminated quote: pos steps back onto the opening quote, so
                                // the final cell keeps it; "abc at the end of the buffer becomes
                                // the cell "abc.
                                pos--;
                                goto EOF;
                            }
                            else if (*p == '"')
                            {
                                // A quote followed by another quote is an escaped quote, and the
                                // second one is copied; any other byte ends the quoted part.
                                p++;
                                if (p >= e)
                                {
                                    // Closing quote as the last byte: the cell ends at d and the
                                    // input ends.
                                    p = d;
                                    goto EOF;
                                }
                                else if (*p != '"')
                                {
                                    break;
                                }
                            }
                            *d++ = *p++;
                        }
                        // Bytes between the closing quote and the next delimiter are appended to
                        // the same cell, so "ab"cd becomes abcd. The cell ends at d, not p,
                        // because unescaping has shifted it left.
                        while (true)
                        {
                            if (p >= e)
                            {
                                p = d;
                                goto EOF;
                            }
                            char c = (char)*p;
                            switch (c)
                            {
                                case '\t':
                                    AppendText(rawLine, pos, d);
                                    p++;
                                    pos = p;
                                    goto Continue2;
                                case '\n':
                                    AppendText(rawLine, pos, d);
                                    rawLine = AppendLine(rawLine);
                                    p++;
                                    pos = p;
                                    goto Continue2;
                                case '\r':
                                    if (p + 1 >= e || *(p + 1) == 0)
                                    {
                                        p = d;
                                        goto EOF;
                                    }
                                    AppendText(rawLine, pos, d);
                                    rawLine = AppendLine(rawLine);
                                    p = *(p + 1) == '\n' ? p + 2 : p + 1;
                                    pos = p;
                                    goto Continue2;
                                default:
                                    *d++ = *p++;
                                    break;
                            }
                        }
                    // Unquoted cell: scan to the next delimiter without copying; the cell spans
                    // pos to p.
                    default:
                        p += 1;
                        while (p < e)
                        {
                            switch ((char)*p)
                            {
                                case '\r':
                                    if (p + 1 >= e || *(p + 1) == 0)
                                        goto EOF;
                                    AppendText(rawLine, pos, p);
                                    rawLine = AppendLine(rawLine);
                                    p = *(p + 1) == '\n' ? p + 2 : p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\n':
                                    AppendText(rawLine, pos, p);
                                    rawLine = AppendLine(rawLine);
                                    p = p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\t':
                                    AppendText(rawLine, pos, p);
                                    p = p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\0':
                                    goto EOF;
                            }
                            p += 1;
                        }
                        break;
                }
            // Both NUL and running out of input leave the loop here; the Continue labels skip this
            // break and resume scanning.
            EOF:
                break;
            Continue:
            Continue2:
                ;
            }
            // Whatever cell was open when scanning stopped is kept; a trailing CR is excluded
            // because p still points at it.
            if (pos < p)
            {
                AppendText(rawLine, pos, p);
            }
            // AppendLine is called once more after the last cell, whether or not the input ended
            // with a line break.
            rawLine = AppendLine(rawLine);

            // Parsing never reports failure; the result is always true.
            return true;
        }

        public void Dispose()
        {
            // Drops the line list and frees the heap and every buffer the table owns; buffers
            // given to LoadData are not freed here.
            mHead = null;
            mCount = 0;
            mTail = null;
            mHeap.Dispose();
            int rawDatasCount = mRawDatas.Count;
            if (rawDatasCount > 0)
            {
                for (int i = 0; i < rawDatasCount; ++i)
                {
                    mRawDatas[i].Dispose();
                }
                mRawDatas.Clear();
            }
            if (mRawFiles != null)
            {
                for (int i = 0; i < mRawFiles.Length; ++i)
                {
                    mRawFiles[i].Dispose();
                }
                mRawFiles = null;
            }
        }

        //================================================================
        // Inline -> RawTable Dict
        //================================================================

        public class Dict
        {
            /// <summary>
            /// Links an id to its RawLine; mItems holds mCount of these pairs.
            /// </summary>
            public struct IdRawLine
            {
                public int id;
                public RawLine* line;
            }
            public IdRawLine* mItems;
            public int mCount;
            public int mTitleIndex;
        }
    }

    //================================================================
    // Inline -> ArrayInfo
    //================================================================

    private class ArrayStruct
    {
        /// <summary>
        /// DataType code of the arrays this entry builds.
        /// </summary>
        public int type;
        /// <summary>
        /// Counts every MakeArray call, cached or not.
        /// </summary>
        public int hit;
        /// <summary>
        /// Registry ref to a Lua table mapping cell text to the array built from it; Context
        /// creates one per kind and frees it in Dispose.
        /// </summary>
        public int cache = LuaIndexes.LUA_NOREF;
        /// <summary>
        /// Registry ref to the shared empty array of this kind.
        /// </summary>
        public int empty = LuaIndexes.LUA_NOREF;
        /// <summary>
        /// Counts the distinct texts actually built, that is, cache misses.
        /// </summary>
        public int count;
        public ArrayQueue queue;
    }

    private class ArrayQueue
    {
        /// <summary>
        /// Number of values queued for the array being built; MakeArray resets it to 0 before each
        /// split.
        /// </summary>
        public int m_pos;
        /// <summary>
        /// Subclasses parse one '#'-separated piece here; the base versions do nothing.
        /// </summary>
        public virtual void Push(byte* p, int c) { }
        /// <summary>
        /// Must push exactly one Lua value built from the first m_pos queued values, since
        /// MakeArray relies on the stack growing by one.
        /// </summary>
        public virtual void Make() { }
    }

    private class ArrayQueueX<T> : ArrayQueue where T : struct
    {
        public T[] m_data;
        public int m_end;

        public void Add(T v)
        {
            // Appends v, growing the storage by 100 slots when full. Array.Resize also creates the
            // first array from null, so the first Add allocates 100 slots. The storage is reused
            // across arrays, and slots past m_pos may hold values from an earlier array.
            if (m_pos < m_end)
            {
                m_data[m_pos++] = v;
            }
            else
            {
                int newSize = m_end + 100;
                Array.Resize(ref m_data, newSize);
                m_end = newSize;
                m_data[m_pos++] = v;
            }
        }
    }

    private class ArrayQueueInt : ArrayQueueX<int>
    {
        /// <summary>
        /// Pieces are parsed with ParseInt, so an empty piece becomes 0.
        /// </summary>
        public override void Push(byte* p, int c)
        {
            Add(ParseInt(p, c));
        }
        public override void Make()
        {
            // Passes the whole storage with m_pos as the count of values to use.
            MBArray_Int(m_data, m_pos);
        }
    }

    private class ArrayQueueFloat : ArrayQueueX<float>
    {
        /// <summary>
        /// Pieces go through Lua's number conversion, so anything it cannot read becomes 0.
        /// </summary>
        public override void Push(byte* p, int c)
        {
            Add(ParseFloat(p, c));
        }
        public override void Make()
        {
            MBArray_Float(m_data, m_pos);
        }
    }

    private struct StringRange
    {
        public byte* data;
        public int size;
    }

    private class ArrayQueueString : ArrayQueueX<StringRange>
    {
        /// <summary>
        /// Only the pointer and length are queued; the bytes are read at Make time, so they must
        /// stay valid until then.
        /// </summary>
        public override void Push(byte* p, int c)
        {
            StringRange s;
            s.data = p;
            s.size = c;
            Add(s);
        }
        public override void Make()
        {
            // Builds a plain 1-based Lua table, rewriting backslash-n pairs through PushString in
            // the source bytes on the way.
            lua_State L = LuaToAddonMgr.m_L;
            int count = m_pos;
            LC.lua_createtable(L, count, 0);
            for (int i = 0; i < count; ++i)
            {
                StringRange x = m_data[i];
                PushString(x.data, x.size);
                // rawseti pops each string into slot i + 1, leaving only the table on the stack.
                LC.lua_rawseti(L, -2, i + 1);
            }
        }
    }

    //================================================================
    // Context
    //================================================================

    static System.IntPtr IdColumnMetaPtr = System.IntPtr.Zero;
    /// <summary>
    /// For each metatable, Register sets both the address used by the identity checks and a
    /// registry ref that keeps it reachable.
    /// </summary>
    static int IdColumnMetaRef = LuaIndexes.LUA_NOREF;

    static System.IntPtr MBArrayMetaPtr = System.IntPtr.Zero;
    static int MBArrayMetaRef = LuaIndexes.LUA_NOREF;

    static System.IntPtr MBArrayMultiMetaPtr = System.IntPtr.Zero;
    static int MBArrayMultiMetaRef = LuaIndexes.LUA_NOREF;

    /// <summary>
    /// Shared context used by Load and released by Clear.
    /// </summary>
    static Context mContext = null;

    private static int minDataSize = 1; // noneも含める
    /// <summary>
    /// Default for MBArray_SetZeroIndex: keys start at 0 until Lua clears it.
    /// </summary>
    static bool MBArrayZeroIndex = true;
    /// <summary>
    /// Registry refs to shared empty arrays, set at the end of Register; they stay LUA_NOREF until
    /// then.
    /// </summary>
    static int EmptyMBArrayInt = LuaIndexes.LUA_NOREF;
    static int EmptyMBArrayFloat = LuaIndexes.LUA_NOREF;
    static int EmptyMBArrayString = LuaIndexes.LUA_NOREF;

    /// <summary>
    /// When false, IsSparse always reports false.
    /// </summary>
    static bool useSparse = true;

    public const string libName = "Privedex.MB";
    public const string libColumn = "Privedex.MB.IdColumn";
    public const string libArray = "Privedex.MB.Array";

    public partial class Context : IDisposable
    {
        private int totalLineCount;
        private int totalArrayMulti;
        private RawTable rawTable;
        /// <summary>
        /// Per-kind array builders; each empty field copies the static ref at the moment this
        /// Context is constructed.
        /// </summary>
        private ArrayStruct arrayInfoInt = new ArrayStruct {
            type = (int)DataType.ArrayInt,
            empty = EmptyMBArrayInt,
            queue = new ArrayQueueInt(),
        };
        private ArrayStruct arrayInfoFloat = new ArrayStruct {
            type = (int)DataType.ArrayFloat,
            empty = EmptyMBArrayFloat,
            queue = new ArrayQueueFloat(),
        };
        private ArrayStruct arrayInfoString = new ArrayStruct {
            type = (int)DataType.ArrayString,
            empty = EmptyMBArrayString,
            queue = new ArrayQueueString(),
        };
        private Dictionary<string, int> fieldMulti = new Dictionary<string, int>(10);
        private ArrayStruct[] arrayInfos;
        private void* cacheData;
        private int* cacheInt;

        /// <summary>
        /// Needs the Lua state. Each array kind gets a fresh cache table in the registry, so
        /// identical texts are shared within one Context but never across contexts.
        /// </summary>
        public Context()
        {
            rawTable = new RawTable();
            {
                lua_State L = LuaToAddonMgr.m_L;
                arrayInfos = new ArrayStruct[] { arrayInfoInt, arrayInfoFloat, arrayInfoString };
                for (int i = 0; i < arrayInfos.Length; ++i)
                {
                    LC.lua_newtable(L);
                    arrayInfos[i].cache = LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
                }
            }
        }

        /// <summary>
        /// Each ref is set to LUA_NOREF before it is released, so a second Dispose does not release
        /// it twice; the raw table is disposed last.
        /// </summary>
        public void Dispose()
        {
            lua_State L = LuaToAddonMgr.m_L;
            for (int i = 0; i < arrayInfos.Length; ++i)
            {
                int cache = arrayInfos[i].cache;
                if (cache != LuaIndexes.LUA_NOREF)
                {
                    arrayInfos[i].cache = LuaIndexes.LUA_NOREF;
                    LC.lua_unref(L, cache);
                }
            }
            rawTable.Dispose();
        }

        /// <summary>
        /// Prefers a preloaded table: it is removed from cacheTables, so it is used once, and
        /// becomes this context's raw table. Otherwise the context's own table loads from bundles;
        /// on failure it is disposed and null is returned.
        /// </summary>
        private RawTable GetTable(string uri)
        {
            RawTable otherTable = null;
            if (cacheTables != null && cacheTables.TryGetValue(uri, out otherTable))
            {
                // send to main
                cacheTables.Remove(uri);
                rawTable = otherTable;
                return otherTable;
            }
            else
            {
                if (rawTable.LoadConfig(uri))
                    otherTable = rawTable;
                else
                    rawTable.Dispose();
                return otherTable;
            }
        }

        public bool LoadConfig(string uri)
        {
            // using accepts null, so a failed GetTable returns false without a second dispose.
            // Otherwise the table is disposed after Build, whether Build succeeds or not.
            using (var table = GetTable(uri))
            {
                if (table == null)
                    return false;
                bool ret = Build();
                if (!ret)
                    FWDebugUtil.LogError("failed build table : config={0}", uri);
                return ret;
            }
        }

        public bool LoadConfig(string uri, MBLoadAssistor.RawConfig cfg, RawAsset[] files)
        {
            // Loads into this context's own table and disposes it after Build, even on failure.
            using (RawTable tbl = this.rawTable)
            {
                if (!tbl.LoadConfig(uri, cfg, files))
                    return false;
                bool ret = Build();
                if (!ret)
                    FWDebugUtil.LogError("failed build table : config={0}", uri);
                return ret;
            }
        }

        /// <summary>
        /// Same flow, with a JSON config and a data buffer instead of files.
        /// </summary>
        public bool LoadData(string json, byte* ptr, int len)
        {
            using (RawTable tbl = this.rawTable)
            {
                if (!tbl.LoadData(json, ptr, len))
                    return false;
                bool ret = Build();
                if (!ret)
                    FWDebugUtil.LogError("failed build table : json={0}", json);
                return ret;
            }
        }

        /// <summary>
        /// Leaves on the stack the array for cell text p..p+c, building it only the first time that
        /// text is seen in this context. cache must be an absolute stack index of the cache table,
        /// since two values are pushed before it is used.
        /// </summary>
        private void MakeArray(ArrayStruct info, int cache, byte* p, int c)
        {
            lua_State L = LuaToAddonMgr.m_L;

            info.hit++;

            // Stack after the rawget: the text, then the cached value or nil.
            SLuaDLL.lua_pushlstring(L, p, c);
            LC.lua_pushvalue(L, -1);
            LC.lua_rawget(L, cache);

            // Hit: the text is removed, leaving only the cached array.
            if (LC.lua_type(L, -1) != LuaTypes.LUA_TNIL)
            {
                LC.lua_remove(L, -2);
            }
            else
            {
                // Miss: the nil is popped, leaving the text as the key for storing the new array.
                LC.lua_pop(L, 1);

                info.count++;

                var queue = info.queue;

                queue.m_pos = 0;

                var pp = p;
                int i = 0;
                char ArrayValueSep = '#';
                // Splits on '#': "1#2#3" queues 1, 2 and 3, "1##2" queues an empty piece between
                // them, and "#1" queues an empty first piece. Empty text queues nothing, giving an
                // array of length 0.
                for (; i < c; ++i)
                {
                    if (p[i] == ArrayValueSep)
                    {
                        queue.Push(pp, i - (int)(pp - p));
                        pp = &p[i + 1];
                    }
                }
                // The last piece is queued only if it is not empty, which is why a trailing '#'
                // adds nothing.
                if (pp < &p[i])
                {
                    queue.Push(pp, i - (int)(pp - p));
                }

                queue.Make();

                // The stack of text and array becomes array, text, array; rawset then stores text
                // → array in the cache and pops both, leaving the array.
                LC.lua_insert(L, -2);
                LC.lua_pushvalue(L, -2);
                LC.lua_rawset(L, cache);
            }
        }

        /// <summary>
        /// Sparse means fewer than a quarter of the lines hold values. With 100 lines, 24 valid
        /// gives 96 &lt; 100 and true, while 25 valid gives 100 and false.
        /// </summary>
        private static bool IsSparse(int lineCount, int validCount)
        {
            if (!useSparse)
                return false;
            if (validCount * 4 < lineCount)
                return true;
            return false;
        }

    }

    //================================================================
    // Parser
    //================================================================

    public abstract class Parser
    {
        /// <summary>
        /// Receives one cell as the half-open range p to e.
        /// </summary>
        protected abstract void AppendText(byte* p, byte* e);
        protected abstract void AppendLine();

        /// <summary>
        /// Same tokenizer as RawTable.Parse, reporting cells and line ends through the two hooks
        /// instead of a line list. It also rewrites quoted cells in place and always returns true;
        /// AppendLine is called after every line break and once more at the end.
        /// </summary>
        protected bool Parse(byte* pos, byte* end)
        {
            byte* p = pos;
            byte* e = end;
            while (p < e)
            {
                switch ((char)*p)
                {
                    case '\r':
                        if (p + 1 >= e || *(p + 1) == 0)
                            goto Finish;
                        AppendText(pos, p);
                        AppendLine();
                        p = *(p + 1) == '\n' ? p + 2 : p + 1;
                        pos = p;
                        continue;
                    case '\n':
                        AppendText(pos, p);
                        AppendLine();
                        p = p + 1;
                        pos = p;
                        continue;
                    case '\t':
                        AppendText(pos, p);
                        p = p + 1;
                        pos = p;
                        continue;
                    case '\0':
                        goto Finish;
                    // Doubled quotes inside a quoted cell collapse to one: "a""b" yields a"b.
                    case '"':
                        p = p + 1;
                        byte* d = p;
                        pos = d;
                        while (true)
                        {
                            if (p >= e)
                            {
                                p = d;
                                // An unterminated quote keeps its opening quote in the final cell.
                                pos--;
                                goto Finish;
                            }
                            else if (*p == '"')
                            {
                                p++;
                                if (p >= e)
                                {
                                    p = d;
                                    goto Finish;
                                }
                                else if (*p != '"')
                                {
                                    break;
                                }
                            }
                            *d++ = *p++;
                        }
                        while (true)
                        {
                            if (p >= e)
                            {
                                p = d;
                                goto Finish;
                            }
                            char c = (char)*p;
                            switch (c)
                            {
                                case '\t':
                                    AppendText(pos, d);
                                    p++;
                                    pos = p;
                                    goto Continue2;
                                case '\n':
                                    AppendText(pos, d);
                                    AppendLine();
                                    p++;
                                    pos = p;
                                    goto Continue2;
                                case '\r':
                                    if (p + 1 >= e || *(p + 1) == 0)
                                    {
                                        p = d;
                                        goto Finish;
                                    }
                                    AppendText(pos, d);
                                    AppendLine();
                                    p = *(p + 1) == '\n' ? p + 2 : p + 1;
                                    pos = p;
                                    goto Continue2;
                                default:
                                    *d++ = *p++;
                                    break;
                            }
                        }
                    default:
                        p += 1;
                        while (p < e)
                        {
                            switch ((char)*p)
                            {
                                case '\r':
                                    if (p + 1 >= e || *(p + 1) == 0)
                                        goto Finish;
                                    AppendText(pos, p);
                                    AppendLine();
                                    p = *(p + 1) == '\n' ? p + 2 : p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\n':
                                    AppendText(pos, p);
                                    AppendLine();
                                    p = p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\t':
                                    AppendText(pos, p);
                                    p = p + 1;
                                    pos = p;
                                    goto Continue;
                                case '\0':
                                    goto Finish;
                            }
                            p += 1;
                        }
                        break;
                }
            Finish:
                break;
            Continue:
            Continue2:
                ;
            }
            if (pos < p)
                AppendText(pos, p);
            AppendLine();
            return true;
        }

        /// <summary>
        /// Same backslash-n rewrite as PushString, but it returns the new length instead of
        /// pushing: a, backslash, n, b with c = 4 becomes a, LF, b and returns 3. Without a match,
        /// c comes back unchanged.
        /// </summary>
        public static int MakeNewline(byte* p, int c)
        {
            for (int i = 0; i < c; ++i)
                // \\n => \n
                if (p[i] == '\\' && i + 1 < c && p[i + 1] == 'n')
                {
                    byte* d = p + i;
                    *d++ = (byte)'\n';
                    i += 2;
                    for (; i < c; ++i)
                        // \n
                        if (p[i] == '\\' && i + 1 < c && p[i + 1] == 'n')
                        {
                            *d++ = (byte)'\n';
                            ++i;
                        }
                        else
                        {
                            *d++ = p[i];
                        }
                    c = (int)(d - p);
                    break;
                }
            return c;
        }
    }
}
