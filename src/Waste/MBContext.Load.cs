using System;
using System.Collections.Generic;
using System.Reflection;

namespace Waste
{
	public unsafe partial class MBContext
	{
		/// <summary>
		/// Compares the Excel.RawText cells the keys point at by their text, so equal cells share one
		/// cached array or string.
		/// </summary>
		private partial class RawTextComparer
		{
			public bool Equals(IntPtr a, IntPtr b)
			{
				if (a == b) {
					return true;
				}
				var ta = (Excel.RawText*)a;
				var tb = (Excel.RawText*)b;
				if (ta == null || tb == null) {
					return false;
				}
				int c = ta->mSize;
				if (c != tb->mSize) {
					return false;
				}
				char* pa = ta->mData;
				char* pb = tb->mData;
				for (int i = 0; i < c; ++i) {
					if (pa[i] != pb[i]) {
						return false;
					}
				}
				return true;
			}

			public int GetHashCode(IntPtr p)
			{
				var t = (Excel.RawText*)p;
				if (t == null) {
					return 0;
				}
				// FNV-1a over the chars.
				uint h = 2166136261u;
				int c = t->mSize;
				char* s = t->mData;
				for (int i = 0; i < c; ++i) {
					h = (h ^ s[i]) * 16777619u;
				}
				return (int)h;
			}
		}

		private partial class ParserArray<T>
		{
			/// <summary>
			/// Splits the cell on '#' and parses each part; "1#2#3" gives three values. An empty
			/// cell gives the shared empty array. Between LoadEnter and LoadLeave equal cells share
			/// one array.
			/// </summary>
			public T[] ParseArray(Excel.RawText* p)
			{
				int c = p->mSize;
				if (c == 0) {
					return emptyArray;
				}
				T[] ts;
				if (cache != null && cache.TryGetValue((IntPtr)p, out ts)) {
					++cacheHit;
					return ts;
				}
				char* s = p->mData;
				ts = New(CountArray(s, c));
				int n = 0;
				int head = 0;
				for (int i = 0; i < c; ++i) {
					if (s[i] == arraysep) {
						ts[n++] = Parse(s + head, i - head);
						head = i + 1;
					}
				}
				ts[n] = Parse(s + head, c - head);
				if (cache != null) {
					cache[(IntPtr)p->Copy(mChunkHeap)] = ts;
				}
				return ts;
			}
		}

		/// <summary>
		/// The cell of the current line for mapping slot m; an unmapped slot or a missing cell gives
		/// the empty text. A multi-column field gives its first column.
		/// </summary>
		private Excel.RawText* GetData(int m)
		{
			if (m >= mappingCount) {
				return mEmptyText;
			}
			int index = mapping[m];
			if (index < 0) {
				return mEmptyText;
			}
			if (index >= 1000) {
				index = mappingValue[index - 1000][0];
			}
			return GetCell(index);
		}

		/// <summary>
		/// The cell of the current line in raw column `column`.
		/// </summary>
		private Excel.RawText* GetCell(int column)
		{
			Excel.RawText* p = mRawLine->GetText(column);
			if (p == null) {
				return mEmptyText;
			}
			return p;
		}

		private T[] GetArray<T>(int m)
		{
			return ParserArrayX<T>.parser.ParseArray(GetData(m));
		}

		public static int ParseInt(Excel.RawText* p)
		{
			return ParseInt(p->mData, p->mSize);
		}

		public static uint ParseUInt(Excel.RawText* p)
		{
			return ParseUInt(p->mData, p->mSize);
		}

		public static ulong ParseUlong(Excel.RawText* p)
		{
			return ParseUlong(p->mData, p->mSize);
		}

		public static float ParseFloatFull(Excel.RawText* p)
		{
			return ParseFloatFull(p->mData, p->mSize);
		}

		/// <summary>
		/// The newline rewrite shortens the cell in place, so its size is updated too and a second
		/// read sees the same text.
		/// </summary>
		private static string CacheStringLine(Excel.RawText* p)
		{
			if (p->mSize == 0) {
				return string.Empty;
			}
			p->mSize = MakeStringNewline(p->mData, p->mSize);
			return CacheString(p->mData, p->mSize);
		}

		/// <summary>
		/// Between LoadEnter and LoadLeave equal texts give one shared string; outside that a new
		/// string is made each time.
		/// </summary>
		private static string CacheString(char* p, int c)
		{
			if (c == 0) {
				return string.Empty;
			}
			if (mStringCache == null) {
				return new string(p, 0, c);
			}
			mTempText->mData = p;
			mTempText->mSize = c;
			string s;
			if (mStringCache.TryGetValue((IntPtr)mTempText, out s)) {
				return s;
			}
			s = new string(p, 0, c);
			mStringCache[(IntPtr)mTempText->Copy(mChunkHeap)] = s;
			return s;
		}

		/// <summary>
		/// Makes one row object per line, in line order.
		/// </summary>
		private List<MBLine> LoadLines()
		{
			var lines = new List<MBLine>(table.mCount);
			for (Excel.RawLine* line = table.mHead; line != null; line = line->GetNext()) {
				mRawLine = line;
				MBLine item = info.fnLoad(this);
				if (item != null) {
					lines.Add(item);
				}
			}
			mRawLine = null;
			// Find is a binary search, so rows go in by ascending id; equal ids keep file order.
			for (int i = 1; i < lines.Count; ++i) {
				if (lines[i - 1].id > lines[i].id) {
					var order = new List<KeyValuePair<int, MBLine>>(lines.Count);
					for (int j = 0; j < lines.Count; ++j) {
						order.Add(new KeyValuePair<int, MBLine>(j, lines[j]));
					}
					order.Sort((a, b) => a.Value.id != b.Value.id ? a.Value.id.CompareTo(b.Value.id) : a.Key.CompareTo(b.Key));
					for (int j = 0; j < lines.Count; ++j) {
						lines[j] = order[j].Value;
					}
					break;
				}
			}
			return lines;
		}

		/// <summary>
		/// Fills the view afresh with this table's rows.
		/// </summary>
		private void LoadStatic()
		{
			var lines = LoadLines();
			MBTable view = info.mTable;
			view.Reset(lines.Count);
			for (int i = 0; i < lines.Count; ++i) {
				view.Add(lines[i]);
			}
		}

		/// <summary>
		/// Reload: a row whose id the view already holds is updated in place, so objects other code
		/// keeps stay current; new ids get the new objects and ids gone from the table drop out.
		/// </summary>
		private void LoadDynamic()
		{
			var lines = LoadLines();
			MBTable view = info.mTable;
			FieldInfo[] fields = info.mType.GetFields(BindingFlags.Public | BindingFlags.Instance);
			for (int i = 0; i < lines.Count; ++i) {
				MBLine line = lines[i];
				MBLine old = view[line.id];
				if (old != null && old.GetType() == line.GetType()) {
					CopyObject(line, old, fields);
					lines[i] = old;
				}
			}
			view.Reset(lines.Count);
			for (int i = 0; i < lines.Count; ++i) {
				view.Add(lines[i]);
			}
		}
	}
}
