using System;
using System.Runtime.InteropServices;
using LuaInterface;

using LC = LuaInterface.LuaDLL;
using lua_State = System.IntPtr;
using intptr_t = System.IntPtr;

/// <summary>
/// The values a table load hands to scripts, and the functions that read them.
///
/// Privedex.MB.Load(uri) and LoadData(json, bytes) return ids, rows, fields:
///   ids    IdColumn userdata: ids[id] is the row with that id (ids above 0), #ids the row count,
///          Privedex.MB.IdColumn.__pairs(ids) gives the iterator over (position, row) in file
///          order (Lua 5.1's pairs and ipairs do not read __pairs/__ipairs);
///   rows   the rows in file order, rows[i] (the table behind ids);
///   fields field name -> column number (1-based, the order of the config's fields).
/// A row is a table keyed by field name: int and float cells are numbers, strings are strings
/// (backslash-n becomes a newline), int[] and float[] cells are Array userdata (a[i], #a,
/// Privedex.MB.Array.__pairs(a); 0-based until Privedex.MB.Array.SetZeroIndex(false)), string[]
/// cells are 1-based tables, and a name given to several columns holds an ArrayMulti userdata of
/// those columns' cells. A column that is mostly empty keeps its empty cells out of the rows; they
/// read the default (0, "", empty array) through the rows' shared metatable.
/// Privedex.MB.Index(ids, id) gives the position of the row with that id and makes it the current
/// line, GetCell(column) reads the current line's cell in that column, and CopyLine(row) (the
/// current line when row is not a table) gives a plain table copy of a row, arrays included.
/// </summary>
unsafe partial class LuaToMB
{
    private const string LUADLL = "ulua";

    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr lua_newuserdata(IntPtr L, UIntPtr size);

    [DllImport(LUADLL, CallingConvention = CallingConvention.Cdecl)]
    private static extern int lua_checkstack(IntPtr L, int extra);

    /// <summary>
    /// The first int of a userdata is read as an ObjectTranslator index by the generic readers;
    /// MB userdata hold none.
    /// </summary>
    private const int NoNetObject = -1;

    /// <summary>
    /// The current line: a registry reference to the row Index found last (udata) and its 0-based
    /// position (index).
    /// </summary>
    static MBLuaLine mLine = new MBLuaLine { udata = LuaIndexes.LUA_NOREF, index = -1 };

    //================================================================
    // data widths
    //================================================================

    private static int DataSize(DataType t)
    {
        switch (t)
        {
            case DataType.Int1: return 1;
            case DataType.Int2: return 2;
            case DataType.Int4:
            case DataType.Single: return 4;
        }
        return minDataSize;
    }

    /// <summary>
    /// The narrowest storage for ints in [min, max]: unsigned 1 or 2 bytes when they fit, else 4.
    /// </summary>
    private static DataType IntDataType(int min, int max)
    {
        if (min >= 0)
        {
            if (max <= byte.MaxValue)
                return DataType.Int1;
            if (max <= ushort.MaxValue)
                return DataType.Int2;
        }
        return DataType.Int4;
    }

    private static int ReadInt(byte* data, DataType t, int i)
    {
        switch (t)
        {
            case DataType.Int1: return data[i];
            case DataType.Int2: return ((ushort*)data)[i];
        }
        return ((int*)data)[i];
    }

    private static void WriteInt(byte* data, DataType t, int i, int v)
    {
        switch (t)
        {
            case DataType.Int1: data[i] = (byte)v; return;
            case DataType.Int2: ((ushort*)data)[i] = (ushort)v; return;
        }
        ((int*)data)[i] = v;
    }

    private static bool IsMeta(lua_State L, int idx, intptr_t metaPtr)
    {
        if (LC.lua_type(L, idx) != LuaTypes.LUA_TUSERDATA || LC.lua_getmetatable(L, idx) == 0)
            return false;
        intptr_t p = LC.lua_topointer(L, -1);
        LC.lua_pop(L, 1);
        return p == metaPtr;
    }

    //================================================================
    // MBArray
    //================================================================

    /// <summary>
    /// Pushes a new Array userdata of count elements: the MBArray header, then the values.
    /// </summary>
    private static MBArray* MBArray_New(lua_State L, DataType type, int count)
    {
        MBArray* self = (MBArray*)lua_newuserdata(L, (UIntPtr)(sizeof(MBArray) + MBColumn_RoundSize(4, count)));
        self->udata = NoNetObject;
        self->type = (int)type;
        self->count = count;
        LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, MBArrayMetaRef);
        LC.lua_setmetatable(L, -2);
        return self;
    }

    private static void MBArray_Int(int[] data, int count)
    {
        MBArray* self = MBArray_New(LuaToAddonMgr.m_L, DataType.ArrayInt, count);
        int* p = (int*)(self + 1);
        for (int i = 0; i < count; ++i)
            p[i] = data[i];
    }

    private static void MBArray_Float(float[] data, int count)
    {
        MBArray* self = MBArray_New(LuaToAddonMgr.m_L, DataType.ArrayFloat, count);
        float* p = (float*)(self + 1);
        for (int i = 0; i < count; ++i)
            p[i] = data[i];
    }

    /// <summary>
    /// Pushes the element at 0-based slot, or nil outside the array.
    /// </summary>
    private static void MBArray_Push(MBArray* self, int slot)
    {
        lua_State L = LuaToAddonMgr.m_L;
        if (slot < 0 || slot >= self->count)
        {
            LC.lua_pushnil(L);
            return;
        }
        if (self->type == (int)DataType.ArrayFloat)
            LC.lua_pushnumber(L, ((float*)(self + 1))[slot]);
        else
            LC.lua_pushnumber(L, ((int*)(self + 1))[slot]);
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArray_Count(intptr_t L)
    {
        MBArray* self = MBArray_Ptr(L, 1);
        LC.lua_pushnumber(L, self->count);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArray_tostring(intptr_t L)
    {
        LC.lua_pushstring(L, "MBArray");
        return 1;
    }

    /// <summary>
    /// Iterator step (array, key) -> key + 1, element; nothing past the end.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArray_Next(intptr_t L)
    {
        MBArray* self = MBArray_Ptr(L, 1);
        int key = (int)LC.lua_tonumber(L, 2) + 1;
        int slot = MBArrayZeroIndex ? key : key - 1;
        if (slot < 0 || slot >= self->count)
            return 0;
        LC.lua_pushnumber(L, key);
        MBArray_Push(self, slot);
        return 2;
    }

    //================================================================
    // MBArrayMulti
    //================================================================

    /// <summary>
    /// Pushes a new ArrayMulti userdata for the cells of one row in a multi-column field: the
    /// MBArrayMulti header, its MBColumn (index = the field's DataType, value = how each cell is
    /// stored, count = the number of columns), then the stored cells. Strings and arrays are
    /// stored as 1-based positions in the list table set as the userdata's environment.
    /// </summary>
    private static MBArrayMulti* MBArrayMulti_New(lua_State L, int row, DataType kind, DataType store, int count)
    {
        int size = sizeof(MBArrayMulti) + sizeof(MBColumn) + MBColumn_RoundSize(DataSize(store), count);
        MBArrayMulti* self = (MBArrayMulti*)lua_newuserdata(L, (UIntPtr)size);
        self->udata = NoNetObject;
        self->index = row;
        self->column = (MBColumn*)(self + 1);
        self->column->index = (byte)kind;
        self->column->value = (byte)store;
        self->column->count = count;
        LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, MBArrayMultiMetaRef);
        LC.lua_setmetatable(L, -2);
        return self;
    }

    /// <summary>
    /// Pushes the element at 0-based slot of the ArrayMulti at stack index ud; nothing outside.
    /// </summary>
    private static int MBArrayMulti_PushAt(int ud, MBArrayMulti* self, int slot)
    {
        lua_State L = LuaToAddonMgr.m_L;
        MBColumn* column = self->column;
        if (slot < 0 || slot >= column->count)
            return 0;
        byte* data = (byte*)(column + 1);
        DataType kind = (DataType)column->index;
        if (kind == DataType.Single)
        {
            LC.lua_pushnumber(L, ((float*)data)[slot]);
            return 1;
        }
        int v = ReadInt(data, (DataType)column->value, slot);
        if (kind == DataType.Int4)
        {
            LC.lua_pushnumber(L, v);
            return 1;
        }
        LC.lua_getfenv(L, ud);
        LC.lua_rawgeti(L, -1, v);
        LC.lua_remove(L, -2);
        return 1;
    }

    /// <summary>
    /// The ArrayMulti is at stack index 1, as in its metamethods.
    /// </summary>
    private static int MBArrayMulti_Push(MBArrayMulti* self, int slot)
    {
        return MBArrayMulti_PushAt(1, self, slot);
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArrayMulti_Count(intptr_t L)
    {
        MBArrayMulti* self = MBArrayMulti_Ptr(1);
        LC.lua_pushnumber(L, self->column->count);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArrayMulti_tostring(intptr_t L)
    {
        LC.lua_pushstring(L, "MBArrayMulti");
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int MBArrayMulti_Next(intptr_t L)
    {
        MBArrayMulti* self = MBArrayMulti_Ptr(1);
        int key = (int)LC.lua_tonumber(L, 2) + 1;
        int slot = MBArrayZeroIndex ? key : key - 1;
        if (slot < 0 || slot >= self->column->count)
            return 0;
        LC.lua_pushnumber(L, key);
        MBArrayMulti_Push(self, slot);
        return 2;
    }

    //================================================================
    // IdColumn
    //================================================================

    /// <summary>
    /// Pushes a new IdColumn userdata over rows (the table at stack index rows, which becomes its
    /// environment). Its MBColumn holds value = how ids are stored, index = how row positions are
    /// stored (None when the rows are already in id order), count = the ids; then come the ids in
    /// ascending order and, unless index is None, each id's 0-based row position. Rows whose id is
    /// 0 or below are left out.
    /// </summary>
    private static void IdColumn_New(lua_State L, int rows, int* ids, int lineCount)
    {
        int count = 0;
        int max = 0;
        bool ordered = true;
        for (int i = 0; i < lineCount; ++i)
        {
            int id = ids[i];
            if (id <= 0)
            {
                ordered = false;
                continue;
            }
            if (count > 0 && id < max)
                ordered = false;
            if (id > max)
                max = id;
            ++count;
        }
        var pairs = new long[count];
        int n = 0;
        for (int i = 0; i < lineCount; ++i)
        {
            if (ids[i] > 0)
                pairs[n++] = ((long)ids[i] << 32) | (uint)i;
        }
        if (!ordered)
            Array.Sort(pairs);

        DataType valueType = IntDataType(0, max);
        DataType indexType = ordered ? DataType.None : IntDataType(0, lineCount);
        int valueSize = MBColumn_RoundSize(DataSize(valueType), count);
        int indexSize = ordered ? 0 : MBColumn_RoundSize(DataSize(indexType), count);
        MBColumn* self = (MBColumn*)lua_newuserdata(L, (UIntPtr)(sizeof(MBColumn) + valueSize + indexSize));
        self->value = (byte)valueType;
        self->index = (byte)indexType;
        self->count = count;
        byte* values = (byte*)(self + 1);
        byte* index = values + valueSize;
        for (int i = 0; i < count; ++i)
        {
            WriteInt(values, valueType, i, (int)(pairs[i] >> 32));
            if (!ordered)
                WriteInt(index, indexType, i, (int)(pairs[i] & 0xffffffff));
        }
        LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, IdColumnMetaRef);
        LC.lua_setmetatable(L, -2);
        LC.lua_pushvalue(L, rows);
        LC.lua_setfenv(L, -2);
    }

    private static MBColumn* IdColumn_Ptr(intptr_t L)
    {
        MBColumn* self = (MBColumn*)LC.lua_touserdata(L, 1);
        if (self == null)
        {
            LC.luaL_error(L, "bad IdColumn self pointer");
            return null;
        }
        if (LC.lua_getmetatable(L, 1) == 0)
        {
            LC.luaL_error(L, "bad IdColumn metatable");
            return null;
        }
        intptr_t metaPtr = LC.lua_topointer(L, -1);
        LC.lua_pop(L, 1);
        if (metaPtr != IdColumnMetaPtr)
        {
            LC.luaL_error(L, "bad IdColumn metatable pointer");
            return null;
        }
        return self;
    }

    /// <summary>
    /// The 0-based row position of id, or -1.
    /// </summary>
    private static int IdColumn_GetIndex(MBColumn* self, int id)
    {
        DataType valueType = (DataType)self->value;
        byte* values = (byte*)(self + 1);
        int count = self->count;
        int pos;
        switch (valueType)
        {
            case DataType.Int1: pos = BinaryFind(values, count, id); break;
            case DataType.Int2: pos = BinaryFind((ushort*)values, count, id); break;
            default: pos = BinaryFind((int*)values, count, id); break;
        }
        if (pos < 0)
            return -1;
        DataType indexType = (DataType)self->index;
        if (indexType == DataType.None)
            return pos;
        byte* index = values + MBColumn_RoundSize(DataSize(valueType), count);
        return ReadInt(index, indexType, pos);
    }

    /// <summary>
    /// Iterator step (ids, position) -> position + 1, row; nothing past the last row.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int IdColumn_Next(intptr_t L)
    {
        IdColumn_Ptr(L);
        int key = (int)LC.lua_tonumber(L, 2) + 1;
        if (key <= 0)
            return 0;
        LC.lua_getfenv(L, 1);
        LC.lua_pushnumber(L, key);
        LC.lua_rawgeti(L, -2, key);
        if (LC.lua_type(L, -1) == LuaTypes.LUA_TNIL)
            return 0;
        return 2;
    }

    //================================================================
    // Lua API: current line
    //================================================================

    private static void MBLuaLine_Set(lua_State L, int rowRef, int index)
    {
        if (mLine.udata != LuaIndexes.LUA_NOREF)
            LC.lua_unref(L, mLine.udata);
        mLine.udata = rowRef;
        mLine.index = index;
    }

    /// <summary>
    /// Index(ids, id): the 1-based position of the row with that id, which becomes the current
    /// line; nothing (and no current line) when there is no such row.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int Index(intptr_t L)
    {
        MBColumn* self = IdColumn_Ptr(L);
        int id = (int)LC.lua_tonumber(L, 2);
        int idx = id > 0 ? IdColumn_GetIndex(self, id) : -1;
        if (idx < 0)
        {
            MBLuaLine_Set(L, LuaIndexes.LUA_NOREF, -1);
            return 0;
        }
        LC.lua_getfenv(L, 1);
        LC.lua_rawgeti(L, -1, idx + 1);
        MBLuaLine_Set(L, LC.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX), idx);
        LC.lua_pushnumber(L, idx + 1);
        return 1;
    }

    /// <summary>
    /// Pushes the current line's value for field `name` (on the stack top, replaced), reading the
    /// rows' defaults for a cell the row leaves out. row and meta are stack indices.
    /// </summary>
    private static void PushLineValue(lua_State L, int row, int meta)
    {
        LC.lua_pushvalue(L, -1);
        LC.lua_rawget(L, row);
        if (LC.lua_type(L, -1) == LuaTypes.LUA_TNIL)
        {
            LC.lua_pop(L, 1);
            LC.lua_pushstring(L, "__index");
            LC.lua_rawget(L, meta);
            if (LC.lua_type(L, -1) == LuaTypes.LUA_TTABLE)
            {
                LC.lua_pushvalue(L, -2);
                LC.lua_rawget(L, -2);
                LC.lua_remove(L, -2);
            }
            else
            {
                LC.lua_pop(L, 1);
                LC.lua_pushnil(L);
            }
        }
        LC.lua_remove(L, -2);
    }

    /// <summary>
    /// GetCell(column): the current line's cell in that column (1-based); nothing without a
    /// current line or outside the fields.
    /// </summary>
    private static int MBColumn_Push(int index)
    {
        lua_State L = LuaToAddonMgr.m_L;
        if (mLine.udata == LuaIndexes.LUA_NOREF)
            return 0;
        int top = LC.lua_gettop(L);
        LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, mLine.udata);
        if (LC.lua_getmetatable(L, top + 1) == 0)
        {
            LC.lua_settop(L, top);
            return 0;
        }
        LC.lua_rawgeti(L, top + 2, index);
        if (LC.lua_type(L, -1) != LuaTypes.LUA_TSTRING)
        {
            LC.lua_settop(L, top);
            return 0;
        }
        PushLineValue(L, top + 1, top + 2);
        LC.lua_replace(L, top + 1);
        LC.lua_settop(L, top + 1);
        return 1;
    }

    /// <summary>
    /// Pushes a plain copy of the value at stack index v: Array and ArrayMulti become 1-based
    /// tables, a table (string array) a new table, anything else itself.
    /// </summary>
    private static void PushPlainValue(lua_State L, int v)
    {
        if (IsMeta(L, v, MBArrayMetaPtr))
        {
            MBArray* a = (MBArray*)LC.lua_touserdata(L, v);
            LC.lua_createtable(L, a->count, 0);
            for (int i = 0; i < a->count; ++i)
            {
                MBArray_Push(a, i);
                LC.lua_rawseti(L, -2, i + 1);
            }
        }
        else if (IsMeta(L, v, MBArrayMultiMetaPtr))
        {
            MBArrayMulti* m = (MBArrayMulti*)LC.lua_touserdata(L, v);
            int count = m->column->count;
            LC.lua_createtable(L, count, 0);
            for (int i = 0; i < count; ++i)
            {
                MBArrayMulti_PushAt(v, m, i);
                PushPlainValue(L, LC.lua_gettop(L));
                LC.lua_remove(L, -2);
                LC.lua_rawseti(L, -2, i + 1);
            }
        }
        else if (LC.lua_type(L, v) == LuaTypes.LUA_TTABLE)
        {
            int count = LC.lua_objlen(L, v);
            LC.lua_createtable(L, count, 0);
            for (int i = 1; i <= count; ++i)
            {
                LC.lua_rawgeti(L, v, i);
                LC.lua_rawseti(L, -2, i);
            }
        }
        else
        {
            LC.lua_pushvalue(L, v);
        }
    }

    /// <summary>
    /// CopyLine(row): a new plain table with every field of the row (defaults included, arrays
    /// copied); without a row table it copies the current line. Nothing when there is neither.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int CopyLine(intptr_t L)
    {
        lua_checkstack(L, 20);
        int top = LC.lua_gettop(L);
        if (top >= 1 && LC.lua_type(L, 1) == LuaTypes.LUA_TTABLE)
        {
            LC.lua_pushvalue(L, 1);
        }
        else
        {
            if (mLine.udata == LuaIndexes.LUA_NOREF)
                return 0;
            LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, mLine.udata);
        }
        int row = top + 1;
        if (LC.lua_getmetatable(L, row) == 0)
            LC.lua_newtable(L);
        int meta = top + 2;
        LC.lua_newtable(L);
        int copy = top + 3;
        // The rows' metatable lists the field names at 1..n; a name seen twice (multi-column) is
        // copied once.
        for (int c = 1; ; ++c)
        {
            LC.lua_rawgeti(L, meta, c);
            if (LC.lua_type(L, -1) != LuaTypes.LUA_TSTRING)
            {
                LC.lua_pop(L, 1);
                break;
            }
            if (HasKey(L, copy, -1))
            {
                LC.lua_pop(L, 1);
                continue;
            }
            LC.lua_pushvalue(L, -1);
            PushLineValue(L, row, meta);
            PushPlainValue(L, LC.lua_gettop(L));
            LC.lua_remove(L, -2);
            LC.lua_rawset(L, copy);
        }
        // Cells of a row built without the metatable (a plain table) are copied as they are.
        LC.lua_pushnil(L);
        while (LC.lua_next(L, row) != 0)
        {
            if (HasKey(L, copy, -2))
            {
                LC.lua_pop(L, 1);
                continue;
            }
            PushPlainValue(L, LC.lua_gettop(L));
            LC.lua_remove(L, -2);
            LC.lua_pushvalue(L, -2);
            LC.lua_insert(L, -2);
            LC.lua_rawset(L, copy);
        }
        return 1;
    }

    /// <summary>
    /// Whether the table at index t holds the key at stack index key (relative); the stack is left as it was.
    /// </summary>
    private static bool HasKey(lua_State L, int t, int key)
    {
        LC.lua_pushvalue(L, key);
        LC.lua_rawget(L, t);
        bool has = LC.lua_type(L, -1) != LuaTypes.LUA_TNIL;
        LC.lua_pop(L, 1);
        return has;
    }
}
