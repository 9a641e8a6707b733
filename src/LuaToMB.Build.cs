/*
 * Turns the cells gathered in a RawTable into the Lua values a table load returns.
 * RawTable.AppendLine and AppendText build a linked list of lines whose cells point into the
 * source bytes. Context.Build walks that list, parses each cell by its field's type and pushes one
 * Lua table per row, sharing one metatable that names the fields and holds defaults. Columns that
 * share a name are first read into native buffers by LoadGroup, then turned into one ArrayMulti
 * userdata per row by PushGroupCell. Build leaves ids, rows and fields in the three stack slots
 * just above the caller's top.
 */
using System;
using System.Collections.Generic;
using LuaInterface;
using Waste;

using LC = LuaInterface.LuaDLL;
using lua_State = System.IntPtr;

unsafe partial class LuaToMB
{
    internal partial class RawTable
    {
        /// <summary>
        /// Closes prev and opens a new line with room for one cell per field. A closed line is
        /// linked into the table unless it is one of the first mTitleSize lines of its file or all
        /// its cells are empty; a dropped line's storage is used for the new one.
        /// </summary>
        private RawLine* AppendLine(RawLine* prev)
        {
            // With no previous line (the first call) there is nothing to close, so only a new line
            // is allocated.
            if (prev != null)
            {
                bool keep = false;
                // Title lines are counted off first and never kept, whatever their cells hold;
                // keep stays false for them.
                if (mTitleIndex < mTitleSize)
                {
                    ++mTitleIndex;
                }
                else
                {
                    RawText* texts = (RawText*)prev->mTexts;
                    // A line counts as data once any cell is non-empty; a line of only separators
                    // is dropped.
                    for (int i = 0; i < prev->mCount; ++i)
                    {
                        if (texts[i].mSize > 0)
                        {
                            keep = true;
                            break;
                        }
                    }
                }
                // A dropped line is cleared and handed back as the next line to fill, so no new
                // chunk is taken from mHeap for it.
                if (!keep)
                {
                    prev->mCount = 0;
                    return prev;
                }
                // Lines are appended at mTail, so the list keeps file order; mCount counts only
                // linked lines.
                if (mTail == null)
                    mHead = prev;
                else
                    mTail->mNext = prev;
                mTail = prev;
                ++mCount;
            }
            // The cell array is sized to mFieldCount, which is why AppendText refuses cells beyond
            // that count.
            RawLine* line = (RawLine*)mHeap.AllocateChunk(sizeof(RawLine));
            line->mTexts = mHeap.AllocateChunk(mFieldCount * sizeof(RawText));
            return line;
        }

        /// <summary>
        /// Adds the cell [begin, end) to line without copying. Cells past the field count are
        /// dropped.
        /// </summary>
        private void AppendText(RawLine* line, byte* begin, byte* end)
        {
            if (line->mCount >= mFieldCount)
                return;
            // mData points into the source bytes, so a cell stays valid only as long as those
            // bytes do.
            RawText* t = (RawText*)line->mTexts + line->mCount;
            t->mData = begin;
            t->mSize = (int)(end - begin);
            ++line->mCount;
        }
    }

    public partial class Context
    {
        const string IdFieldName = "id";

        /// <summary>
        /// The columns sharing one name, loaded into one ArrayMulti per row.
        /// </summary>
        private struct MultiGroup
        {
            /// <summary>
            /// Indices into the config's fields, in ascending order; the first one names the
            /// group's key in each row.
            /// </summary>
            public int[] columns;
            public DataType kind;
            public DataType store;
            /// <summary>
            /// lineCount * columns.Length stored cells, row by row (float bits for Single).
            /// </summary>
            public int* values;
            /// <summary>
            /// Stack index of the list that strings and arrays are positions in; 0 for numbers.
            /// </summary>
            public int list;
        }

        /// <summary>
        /// The field types of the config: int, float, string, int[], float[], string[]; anything
        /// else is a string.
        /// </summary>
        private static DataType FieldType(string type)
        {
            switch (type)
            {
                case "int": return DataType.Int4;
                case "float": return DataType.Single;
                case "int[]": return DataType.ArrayInt;
                case "float[]": return DataType.ArrayFloat;
                case "string[]": return DataType.ArrayString;
            }
            return DataType.String;
        }

        /// <summary>
        /// Pushes the Lua value of cell t (null for a missing cell) read as kind. Array caches sit
        /// at the stack indices cacheBase + 0..2 (int, float, string).
        /// </summary>
        private void PushCell(lua_State L, DataType kind, RawText* t, int cacheBase)
        {
            // A missing cell (t null) is read like an empty one: p null and length 0.
            byte* p = t == null ? null : t->mData;
            int c = t == null ? 0 : t->mSize;
            switch (kind)
            {
                case DataType.Int4:
                    LC.lua_pushnumber(L, ParseLong(p, c));
                    break;
                case DataType.Single:
                    // An empty float cell is 0 without calling ParseFloat.
                    LC.lua_pushnumber(L, c == 0 ? 0f : ParseFloat(p, c));
                    break;
                case DataType.ArrayInt:
                case DataType.ArrayFloat:
                case DataType.ArrayString:
                    {
                        // Maps ArrayInt, ArrayFloat and ArrayString to 0, 1 and 2, which relies on
                        // those three values being consecutive in DataType.
                        int k = kind - DataType.ArrayInt;
                        ArrayStruct info = arrayInfos[k];
                        // Every empty array cell pushes the one value held by the registry
                        // reference info.empty, rather than building a new array.
                        if (c == 0)
                            LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, info.empty);
                        else
                            MakeArray(info, cacheBase + k, p, c);
                    }
                    break;
                default:
                    // An empty string cell is "" rather than nil, so every pushed cell has a
                    // value.
                    if (c == 0)
                        LC.lua_pushstring(L, string.Empty);
                    else
                        PushString(p, c);
                    break;
            }
        }

        /// <summary>
        /// Reads a multi-column field's cells for every line. Numbers are stored as they are (ints
        /// in the narrowest width that holds them); strings and arrays go once each into a list
        /// left on the stack, and the cells store their 1-based positions in it.
        /// </summary>
        private void LoadGroup(lua_State L, ref MultiGroup g, RawLine** lines, int lineCount, int cacheBase, TinyNativeHeap heap)
        {
            int k = g.columns.Length;
            // One int per cell, row by row: cell (r, j) sits at r * k + j. For 3 columns, row 2
            // column 1 is slot 7.
            int* values = (int*)heap.AllocateChunk(lineCount * k * sizeof(int));
            g.values = values;
            g.list = 0;
            switch (g.kind)
            {
                case DataType.Int4:
                    {
                        // min and max start at 0, so the store width is chosen over a range that
                        // always includes 0. For cells 3 and 200 the range is [0, 200], giving
                        // Int1; any negative cell gives Int4.
                        int min = 0, max = 0;
                        for (int r = 0; r < lineCount; ++r)
                        {
                            for (int j = 0; j < k; ++j)
                            {
                                RawText* t = lines[r]->GetText(g.columns[j]);
                                int v = t == null ? 0 : ParseInt(t->mData, t->mSize);
                                values[r * k + j] = v;
                                if (v < min) min = v;
                                if (v > max) max = v;
                            }
                        }
                        g.store = IntDataType(min, max);
                    }
                    break;
                case DataType.Single:
                    for (int r = 0; r < lineCount; ++r)
                    {
                        for (int j = 0; j < k; ++j)
                        {
                            RawText* t = lines[r]->GetText(g.columns[j]);
                            ((float*)values)[r * k + j] = t == null || t->mSize == 0 ? 0f : ParseFloat(t->mData, t->mSize);
                        }
                    }
                    g.store = DataType.Single;
                    break;
                default:
                    {
                        // Strings and arrays cannot sit in an int buffer, so each distinct value
                        // goes once into list and the cell stores its position there.
                        LC.lua_newtable(L);
                        g.list = LC.lua_gettop(L);
                        LC.lua_newtable(L);
                        // lookup maps a value to its position in list and is pushed right above
                        // list, so its index is g.list + 1.
                        int lookup = g.list + 1;
                        int count = 0;
                        for (int r = 0; r < lineCount; ++r)
                        {
                            for (int j = 0; j < k; ++j)
                            {
                                RawText* t = lines[r]->GetText(g.columns[j]);
                                PushCell(L, g.kind, t, cacheBase);
                                // Stack now holds list, lookup, cell; the copy of the cell is the
                                // key looked up in lookup.
                                LC.lua_pushvalue(L, -1);
                                LC.lua_rawget(L, lookup);
                                int v;
                                // A value seen before reuses its position; popping two removes
                                // both the lookup result and the cell.
                                if (LC.lua_type(L, -1) == LuaTypes.LUA_TNUMBER)
                                {
                                    v = (int)LC.lua_tonumber(L, -1);
                                    LC.lua_pop(L, 2);
                                }
                                else
                                {
                                    // For a new value the nil result is dropped, the cell is
                                    // stored at list[count] and lookup[cell] = count; both raw
                                    // sets pop their arguments, leaving the stack as before the
                                    // cell was pushed.
                                    LC.lua_pop(L, 1);
                                    v = ++count;
                                    LC.lua_pushvalue(L, -1);
                                    LC.lua_rawseti(L, g.list, v);
                                    LC.lua_pushnumber(L, v);
                                    LC.lua_rawset(L, lookup);
                                }
                                values[r * k + j] = v;
                            }
                        }
                        // Only lookup is removed; list stays on the stack at g.list for
                        // PushGroupCell to use.
                        LC.lua_pop(L, 1);
                        // Positions run 1..count, so for cells "a", "b", "a" the positions are 1,
                        // 2, 1 and count 2 gives Int1.
                        g.store = IntDataType(0, count);
                    }
                    break;
            }
        }

        /// <summary>
        /// Pushes row r's ArrayMulti for group g.
        /// </summary>
        private static void PushGroupCell(lua_State L, ref MultiGroup g, int r)
        {
            int k = g.columns.Length;
            MBArrayMulti* m = MBArrayMulti_New(L, r, g.kind, g.store, k);
            // The cell data starts right after the MBColumn that MBArrayMulti_New places after the
            // header.
            byte* data = (byte*)(m->column + 1);
            int* src = g.values + r * k;
            // Float groups copy the float bits as they are; int and position groups are narrowed
            // to g.store's width by WriteInt.
            if (g.store == DataType.Single)
            {
                for (int j = 0; j < k; ++j)
                    ((float*)data)[j] = ((float*)src)[j];
            }
            else
            {
                for (int j = 0; j < k; ++j)
                    WriteInt(data, g.store, j, src[j]);
            }
            // Position cells only mean something with their list, so the list becomes the
            // userdata's environment, where MBArrayMulti_PushAt looks up each position.
            if (g.list != 0)
            {
                LC.lua_pushvalue(L, g.list);
                LC.lua_setfenv(L, -2);
            }
        }

        /// <summary>
        /// Turns rawTable into the three values Load returns (ids, rows, fields; see LuaToMB.Lua.cs),
        /// left on the stack. Everything is copied into Lua, since the table is disposed next. The
        /// id column is the field named "id", else the first.
        /// </summary>
        private bool Build()
        {
            lua_State L = LuaToAddonMgr.m_L;
            RawTable tb = rawTable;
            var fields = tb.mFields;
            int fieldCount = tb.mFieldCount;
            // With no fields there is no id column or row shape, so nothing is pushed and false is
            // returned.
            if (fields == null || fieldCount == 0)
            {
                FWDebugUtil.LogError("LuaToMB.Build : the config has no fields");
                return false;
            }
            int lineCount = tb.mCount;
            totalLineCount = lineCount;

            RawLine** lines = (RawLine**)tb.mHeap.AllocateChunk(lineCount * sizeof(RawLine*));
            cacheData = lines;
            int n = 0;
            // The array gives Build indexed access to the linked lines; it is capped at mCount
            // lines.
            for (RawLine* line = tb.mHead; line != null && n < lineCount; line = line->GetNext())
                lines[n++] = line;

            DataType[] kinds = new DataType[fieldCount];
            string[] names = new string[fieldCount];
            int idCol = -1;
            fieldMulti.Clear();
            for (int i = 0; i < fieldCount; ++i)
            {
                names[i] = fields[i].name ?? string.Empty;
                kinds[i] = FieldType(fields[i].type);
                int seen;
                // fieldMulti counts how often each name occurs; a count of 2 or more makes those
                // columns a group.
                fieldMulti[names[i]] = fieldMulti.TryGetValue(names[i], out seen) ? seen + 1 : 1;
                if (idCol < 0 && names[i] == IdFieldName)
                    idCol = i;
            }
            // With no field named "id", the first column supplies the ids.
            if (idCol < 0)
                idCol = 0;

            // Ids are parsed once per row here; a row without an id cell gets id 0, which
            // IdColumn_New leaves out of ids.
            cacheInt = (int*)tb.mHeap.AllocateChunk(lineCount * sizeof(int));
            for (int r = 0; r < lineCount; ++r)
            {
                RawText* t = lines[r]->GetText(idCol);
                cacheInt[r] = t == null ? 0 : ParseInt(t->mData, t->mSize);
            }

            var groups = new List<MultiGroup>();
            bool[] inGroup = new bool[fieldCount];
            for (int i = 0; i < fieldCount; ++i)
            {
                // Columns already taken by an earlier group are skipped, so each repeated name
                // makes exactly one group.
                if (inGroup[i] || fieldMulti[names[i]] < 2)
                    continue;
                var cols = new List<int>();
                for (int j = i; j < fieldCount; ++j)
                {
                    if (names[j] == names[i])
                    {
                        cols.Add(j);
                        inGroup[j] = true;
                    }
                }
                // The group's kind is the type of its first column; the types of its other columns
                // are not read.
                groups.Add(new MultiGroup { columns = cols.ToArray(), kind = kinds[i] });
            }
            totalArrayMulti = groups.Count;

            int top = LC.lua_gettop(L);
            try
            {
                // Room for the three array caches, one list per group and the tables Build pushes;
                // on failure nothing has been pushed yet.
                if (lua_checkstack(L, 40 + groups.Count) == 0)
                {
                    FWDebugUtil.LogError("LuaToMB.Build : Lua stack overflow");
                    return false;
                }

                // Caches sit right above the caller's stack at top + 1 onward, the cacheBase + k
                // slots PushCell reads.
                int cacheBase = top + 1;
                for (int i = 0; i < arrayInfos.Length; ++i)
                    LC.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, arrayInfos[i].cache);

                for (int i = 0; i < groups.Count; ++i)
                {
                    MultiGroup g = groups[i];
                    LoadGroup(L, ref g, lines, lineCount, cacheBase, tb.mHeap);
                    // List indexing returns a copy of the struct, so the filled group has to be
                    // written back.
                    groups[i] = g;
                }

                LC.lua_createtable(L, lineCount, 0);
                int rows = LC.lua_gettop(L);
                // The rows' shared metatable: field names at 1..n, and __index the defaults of the
                // cells rows leave out.
                LC.lua_createtable(L, fieldCount, 1);
                // rows, meta, defaults and fieldTable are pushed in a row, so their stack indices
                // follow from rows.
                int meta = rows + 1;
                LC.lua_newtable(L);
                int defaults = rows + 2;
                LC.lua_newtable(L);
                int fieldTable = rows + 3;
                LC.lua_pushstring(L, "__index");
                LC.lua_pushvalue(L, defaults);
                LC.lua_rawset(L, meta);
                // meta[c + 1] holds every column's name, duplicates included, while fieldTable
                // keeps only a name's first column. For fields id, a, a, fieldTable is {id = 1, a
                // = 2}.
                for (int c = 0; c < fieldCount; ++c)
                {
                    LC.lua_pushstring(L, names[c]);
                    LC.lua_pushvalue(L, -1);
                    LC.lua_rawseti(L, meta, c + 1);
                    if (HasKey(L, fieldTable, -1))
                    {
                        LC.lua_pop(L, 1);
                        continue;
                    }
                    LC.lua_pushnumber(L, c + 1);
                    LC.lua_rawset(L, fieldTable);
                }

                // A mostly empty column keeps its empty cells out of the rows.
                bool[] sparse = new bool[fieldCount];
                for (int c = 0; c < fieldCount; ++c)
                {
                    // Group columns and the id column are never made sparse; the id column always
                    // stays in every row.
                    if (inGroup[c] || c == idCol)
                        continue;
                    int valid = 0;
                    for (int r = 0; r < lineCount; ++r)
                    {
                        RawText* t = lines[r]->GetText(c);
                        if (t != null && t->mSize > 0)
                            ++valid;
                    }
                    // defaults[name] gets the column's empty value (0, "" or the shared empty
                    // array), which rows lacking the cell read through __index.
                    if (!IsSparse(lineCount, valid))
                        continue;
                    sparse[c] = true;
                    LC.lua_rawgeti(L, meta, c + 1);
                    PushCell(L, kinds[c], null, cacheBase);
                    LC.lua_rawset(L, defaults);
                }

                // Each row table gets its cells by name, so two columns of one name could only
                // meet as a group, never overwrite each other.
                for (int r = 0; r < lineCount; ++r)
                {
                    RawLine* line = lines[r];
                    LC.lua_createtable(L, 0, fieldCount);
                    for (int c = 0; c < fieldCount; ++c)
                    {
                        if (inGroup[c])
                            continue;
                        RawText* t = line->GetText(c);
                        // An empty cell in a sparse column is left out of the row; any other empty
                        // cell is stored as its empty value.
                        if (sparse[c] && (t == null || t->mSize == 0))
                            continue;
                        LC.lua_rawgeti(L, meta, c + 1);
                        PushCell(L, kinds[c], t, cacheBase);
                        LC.lua_rawset(L, -3);
                    }
                    for (int i = 0; i < groups.Count; ++i)
                    {
                        MultiGroup g = groups[i];
                        // A group's key is its first column's name, and its value is one
                        // ArrayMulti per row.
                        LC.lua_rawgeti(L, meta, g.columns[0] + 1);
                        PushGroupCell(L, ref g, r);
                        LC.lua_rawset(L, -3);
                    }
                    // All rows share meta, which also lets CopyLine and GetCell find the field
                    // names and defaults.
                    LC.lua_pushvalue(L, meta);
                    LC.lua_setmetatable(L, -2);
                    LC.lua_rawseti(L, rows, r + 1);
                }

                // IdColumn_New takes rows as its environment, so ids[id] and its iterator reach
                // the same row tables.
                IdColumn_New(L, rows, cacheInt, lineCount);
                LC.lua_pushvalue(L, rows);
                LC.lua_pushvalue(L, fieldTable);
                // ids, rows, fields move down to the first three slots above the caller's stack.
                LC.lua_replace(L, top + 3);
                LC.lua_replace(L, top + 2);
                LC.lua_replace(L, top + 1);
                // The caches and group lists above the three results are dropped; each group list
                // stays reachable as the environment of its ArrayMulti userdata.
                LC.lua_settop(L, top + 3);
                return true;
            }
            catch (Exception ex)
            {
                // A C# exception restores the caller's stack, so no partial results are left
                // behind.
                LC.lua_settop(L, top);
                FWDebugUtil.LogError("LuaToMB.Build : {0}", ex.ToString());
                return false;
            }
            finally
            {
                // Both point into the RawTable's heap, so they are cleared on every return,
                // success or failure.
                cacheData = null;
                cacheInt = null;
            }
        }
    }
}
