/*
 * Turns rows of a loaded Excel.RawTable into typed values. Mapping resolves the column names
 * listed in an MBInfo to field indices, and the Get methods parse the raw characters of a mapped
 * cell as numbers, strings or arrays. Init reads a table from JSON, while Load(name, tb) takes an
 * existing table, maps it and then loads its rows. Parsing shares static state across all
 * contexts: a chunk heap, a string cache and per-type array caches. LoadEnter creates that state
 * and LoadLeave drops it, so the caches only exist between those two calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Reflection;

namespace Waste
{
	public unsafe partial class MBContext
	{
		public MBInfo info;
		public Excel.RawTable table;
		public EventWaitHandle wait;

		/// <summary>
		/// One code per name passed to Mapping: a field index when the name has one field, 1000 and
		/// up when it has several (1000 plus its slot in mappingValue), or -1 when the table has no
		/// such name.
		/// </summary>
		private int[] mapping;
		private int mappingCount;
		/// <summary>
		/// Field index lists for the multi-field names, in the order Mapping met them.
		/// </summary>
		private int[][] mappingValue;
		private int mappingValueCount;
		private string[][] mappingTextValue;
		private unsafe Excel.RawLine* mRawLine;

		static RawTextComparer mRawTextComparer = new RawTextComparer();
		static TinyNativeHeap mChunkHeap = new TinyNativeHeap();
		private static unsafe Excel.RawText* mEmptyText;
		private static unsafe Excel.RawText* mTempText;
		private static Dictionary<IntPtr, string> mStringCache;
		/// <summary>
		/// Starting capacity of the string cache and the size above which LoadLeave logs an error;
		/// the dictionary itself still grows past it.
		/// </summary>
		private static int mStringCacheSize = 15000;

		// ----------------------------------------------------------------------

		private interface IParserArray
		{
			/// <summary>
			/// Sets up the per-load cache; LoadEnter calls it for every registered parser.
			/// </summary>
			void Reset();
			void Clear();
		}

		private partial class RawTextComparer : IEqualityComparer<IntPtr>
		{
		}

		// ----------------------------------------------------------------------

		private partial class ParserArray<T> : IParserArray
		{
			// SUPPRESS  FAST_CREF
			public int cacheSize;
			public int cacheHit;
			/// <summary>
			/// Parsed arrays keyed by raw text pointer and compared with the shared
			/// RawTextComparer; it is null outside a LoadEnter/LoadLeave pair, and also when
			/// cacheSize is 0.
			/// </summary>
			public Dictionary<IntPtr, T[]> cache;
			public T[] emptyArray = new T[0];
			/// <summary>
			/// Shared zero-length result that GetMultiArray returns for unmapped columns, so those
			/// cases allocate nothing.
			/// </summary>
			public T[][] emptyMulti = new T[0][];

			/// <summary>
			/// The base versions return default(T) and null; the int, float and string subclasses
			/// below do the real parsing and allocation.
			/// </summary>
			public virtual unsafe T Parse(char* p, int c)
			{
				return default(T);
			}

			public virtual T[] New(int len)
			{
				return null;
			}

			public void Reset()
			{
				// A cacheSize of 0 turns caching off: cache stays null, and Clear then returns at
				// once.
				if (cacheSize == 0) {
					return;
				}
				cache = new Dictionary<IntPtr, T[]>(cacheSize, mRawTextComparer);
			}

			public void Clear()
			{
				// SUPPRESS  FAST_CRASH
				if (cache == null) {
					return;
				}
				// cacheSize is only a starting capacity, so going past it still works; the logged
				// error gives T, the entry count and the size.
				if (cache.Count > cacheSize) {
					UnityEngine.Debug.LogErrorFormat("MB数组缓存不够用了，修改：{0}, {1} > {2}",
						(object)typeof(T).Name, (object)cache.Count, (object)cacheSize);
				}
				cache = null;
				cacheHit = 0;
			}
		}

		// ----------------------------------------------------------------------

		private class ParserArrayX<T>
		{
			// helper for run-time calculation, but cached
			// int, float, string
			public static ParserArray<T> parser = parsers[typeof(T)] as ParserArray<T>;
		}

		private class ParserArray_Int32 : ParserArray<int>
		{
			public override unsafe int Parse(char* p, int c)
			{
				return ParseInt(p, c);
			}

			public override int[] New(int len)
			{
				return new int[len];
			}
		}

		private class ParserArray_Single : ParserArray<float>
		{
			public override unsafe float Parse(char* p, int c)
			{
				return ParseFloatFull(p, c);
			}

			public override float[] New(int len)
			{
				return new float[len];
			}
		}

		private class ParserArray_String : ParserArray<string>
		{
			public override unsafe string Parse(char* p, int c)
			{
				return CacheString(p, c);
			}

			public override string[] New(int len)
			{
				return new string[len];
			}
		}

		/// <summary>
		/// One parser per element type; each cacheSize sets the cache capacity and the limit
		/// checked in Clear. ParserArrayX&lt;T&gt; reads its parser from this table, so a T with no
		/// entry here makes that lookup throw the first time ParserArrayX&lt;T&gt; is used.
		/// </summary>
		private static Dictionary<Type, IParserArray> parsers = new Dictionary<Type, IParserArray>()
		{
			{ typeof(int), new ParserArray_Int32() { cacheSize = 12000 } },
			{ typeof(float), new ParserArray_Single() { cacheSize = 200 } },
			{ typeof(string), new ParserArray_String() { cacheSize = 200 } },
		};

		/// <summary>
		/// Separator between the elements of an array cell, as counted by CountArray: "1#2#3" holds
		/// three elements.
		/// </summary>
		private static char arraysep = '#';

		const int cSmallSize = 16;

		/// <summary>
		/// Looks up the MBInfo by the file-name part of uri and loads the table from "mb/json/" +
		/// uri. It neither maps columns nor loads rows; Load does that. Returns false, after
		/// logging, when either step fails.
		/// </summary>
		public bool Init(string uri)
		{
			string name = Path.GetFileName(uri);
			info = MBInfoMgr.Find(name);
			if (info == null) {
				FWDebugUtil.LogError("MB : bad class name, {0}", name);
				return false;
			}
			table = new Excel.RawTable();
			if (table.LoadJson("mb/json/" + uri, "mb/") == false) {
				FWDebugUtil.LogError("MB : failed load table, {0}", uri);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Like Init, but with a table already in memory. Returns true once the MBInfo is found,
		/// even if Load then fails, because Load logs its exceptions and does not rethrow them.
		/// </summary>
		public bool Load(string name, Excel.RawTable tb)
		{
			info = MBInfoMgr.Find(name);
			if (info == null) {
				FWDebugUtil.LogError("MB : bad class name {0}", name);
				return false;
			}
			table = tb;
			Load();
			return true;
		}

		/// <summary>
		/// Starts a batch of loads: it allocates the two shared empty RawText values on the chunk
		/// heap, rebuilds every parser cache and creates the string cache.
		/// </summary>
		internal static unsafe void LoadEnter()
		{
			mEmptyText = Excel.RawText.Create(mChunkHeap, null, 0);
			mTempText = Excel.RawText.Create(mChunkHeap, null, 0);
			using (var en = parsers.GetEnumerator()) {
				while (en.MoveNext()) {
					en.Current.Value.Reset();
				}
			}
			mStringCache = new Dictionary<IntPtr, string>(mStringCacheSize, mRawTextComparer);
		}

		/// <summary>
		/// Ends the batch: it logs any cache that outgrew its size and drops all the caches. It
		/// then nulls the static text pointers before clearing the chunk heap they came from.
		/// </summary>
		internal static unsafe void LoadLeave()
		{
			using (var en = parsers.GetEnumerator()) {
				while (en.MoveNext()) {
					en.Current.Value.Clear();
				}
			}
			if (mStringCache.Count > mStringCacheSize) {
				UnityEngine.Debug.LogErrorFormat("MB的string缓存不够用了，修改：{0}, {1} > {2}",
					nameof(String), mStringCache.Count, mStringCacheSize);
			}
			mStringCache = null;
			mEmptyText = null;
			mTempText = null;
			mChunkHeap.Clear();
		}

		/// <summary>
		/// Example: names {"sounds", "id"}, where the table has two "sounds" fields at indices 3
		/// and 4 and one "id" field at 0, give mapping {1000, 0} and mappingValue {{3, 4}}.
		/// </summary>
		public void Mapping(string[] names)
		{
			mappingValue = null;
			mappingValueCount = 0;
			mappingCount = names.Length;
			mapping = new int[mappingCount];
			List<int[]> lister = null;
			for (int i = 0; i < names.Length; ++i) {
				Excel.Field[] fs;
				if (table.Fields.NameFields.TryGetValue(names[i], out fs)) {
					int count = fs.Length;
					if (count > 1) {
						int[] ints = new int[count];
						for (int j = 0; j < count; ++j) {
							ints[j] = fs[j].Index;
						}
						if (lister == null) {
							lister = new List<int[]>(8);
						}
						lister.Add(ints);
						// The first list entry gets 1000 and the second 1001; GetMultiArray
						// subtracts 1000 to find the slot.
						mapping[i] = 999 + lister.Count;
					} else {
						mapping[i] = fs[0].Index;
					}
				} else {
					mapping[i] = -1;
				}
			}
			if (lister != null) {
				mappingValue = lister.ToArray();
				mappingValueCount = lister.Count;
				mappingTextValue = new string[mappingValueCount][];
				for (int i = 0; i < mappingValueCount; ++i) {
					mappingTextValue[i] = new string[mappingValue[i].Length];
				}
			}
		}

		/// <summary>
		/// Each getter reads the cell behind mapping code m and parses it with the matching static
		/// parser; m is the position of the name in MBInfo.mapping.
		/// </summary>
		public int GetInt32(int m)
		{
			return ParseInt(GetData(m));
		}

		public uint GetUInt32(int m)
		{
			return ParseUInt(GetData(m));
		}

		public ulong GetUlong(int m)
		{
			return ParseUlong(GetData(m));
		}

		public float GetSingle(int m)
		{
			return ParseFloatFull(GetData(m));
		}

		/// <summary>
		/// Newline escapes are rewritten inside the cell's own buffer before the string is cached.
		/// </summary>
		public string GetString(int m)
		{
			return CacheStringLine(GetData(m));
		}

		public int[] GetArrayInt32(int m)
		{
			return GetArray<int>(m);
		}

		public float[] GetArraySingle(int m)
		{
			return GetArray<float>(m);
		}

		public string[] GetArrayString(int m)
		{
			return GetArray<string>(m);
		}

		public int[][] GetMultiArrayInt32(int m)
		{
			return GetMultiArray<int>(m);
		}

		public float[][] GetMultiArraySingle(int m)
		{
			return GetMultiArray<float>(m);
		}

		public string[][] GetMultiArrayString(int m)
		{
			return GetMultiArray<string>(m);
		}

		/// <summary>
		/// Mapping runs first so that row loading can resolve columns; MBLoader.ForceDoReload
		/// chooses between the dynamic and the static load path.
		/// </summary>
		public void Load()
		{
			try {
				this.Mapping(info.mapping);
				if (MBLoader.ForceDoReload) {
					LoadDynamic();
				} else {
					LoadStatic();
				}
			}
			catch (Exception ex) {
				FWDebugUtil.LogError("MB err : {0}", ex);
			}
		}

		/// <summary>
		/// Copies the value of each given field from s to d by reflection; every FieldInfo must be
		/// valid for both objects.
		/// </summary>
		private static void CopyObject(object s, object d, FieldInfo[] fields)
		{
			for (int i = 0; i < fields.Length; ++i) {
				var fi = fields[i];
				var value = fi.GetValue(s);
				fi.SetValue(d, value);
			}
		}

		#region 新分割器用到的

		private static int CV_FOURCC(char c1, char c2, char c3, char c4)
		{
			// Packs four characters into one int, first character in the high byte.
			return (c1 << 24) | (c2 << 16) | (c3 << 8) | c4;
		}

		// SUPPRESS  CodeNaming
		public static unsafe int ParseInt(char* p, int c)
		{
			if (c == 0) {
				return 0;
			}
			// Exactly four characters starting with a letter are read as a packed code, not a
			// number: "ABCD" gives 0x41424344.
			if (char.IsLetter(*p) && c == 4) {
				return CV_FOURCC(p[0], p[1], p[2], p[3]);
			}
			bool negative = false;
			int i = 0;
			// One leading sign is allowed, and digits are then read up to the first non-digit:
			// "-12x" gives -12, and "+" alone gives 0.
			switch (*p) {
				case '+':
					++i;
					break;
				case '-':
					++i;
					negative = true;
					break;
			}
			int value = 0;
			for (; i < c; ++i) {
				char ch = p[i];
				if (ch < '0' || ch > '9') {
					break;
				}
				value = value * 10 + (ch - '0');
			}
			if (negative) {
				value = -value;
			}
			return value;
		}

		/// <summary>
		/// No sign is accepted, so "-5" stops at once and gives 0; "42abc" gives 42.
		/// </summary>
		public static unsafe uint ParseUInt(char* p, int c)
		{
			if (c == 0) {
				return 0u;
			}
			uint value = 0u;
			for (int i = 0; i < c; ++i) {
				char ch = p[i];
				if (ch < '0' || ch > '9') {
					break;
				}
				value = value * 10u + (uint)(ch - '0');
			}
			return value;
		}

		public static unsafe ulong ParseUlong(char* p, int c)
		{
			if (c == 0) {
				return 0ul;
			}
			ulong value = 0ul;
			for (int i = 0; i < c; ++i) {
				char ch = p[i];
				if (ch < '0' || ch > '9') {
					break;
				}
				value = value * 10ul + (uint)(ch - '0');
			}
			return value;
		}

		public static unsafe float ParseFloatFull(char* p, int c)
		{
			// The invariant culture makes '.' the decimal point, and thousands separators are
			// allowed: "1,234.5" gives 1234.5. Text that fails to parse gives 0.
			string s = new string(p, 0, c);
			float value = 0f;
			float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
			return value;
		}

		/// <summary>
		/// Separators plus one, so an empty cell counts as 1.
		/// </summary>
		private static unsafe int CountArray(char* p, int c)
		{
			int count = 1;
			for (int i = 0; i < c; ++i) {
				if (p[i] == arraysep) {
					++count;
				}
			}
			return count;
		}

		/// <summary>
		/// Each field of a multi-field column becomes one parsed array. An m past the mapped names,
		/// or a name the table lacks, returns the shared empty result. A name backed by a single
		/// field logs an error and returns null.
		/// </summary>
		private unsafe T[][] GetMultiArray<T>(int m)
		{
			ParserArray<T> parser = ParserArrayX<T>.parser;
			if (m >= mappingCount) {
				return parser.emptyMulti;
			}
			int index = mapping[m];
			if (index < 0) {
				return parser.emptyMulti;
			}
			if (index < 1000) {
				FWDebugUtil.LogError("bad field config of multi array");
				return null;
			}
			index -= 1000;
			int[] indices = mappingValue[index];
			int count = indices.Length;
			T[][] ts = new T[count][];
			for (int i = 0; i < count; ++i) {
				ts[i] = parser.ParseArray(GetCell(indices[i]));
			}
			return ts;
		}

		/// <summary>
		/// Rewrites the buffer in place, turning each backslash followed by 'n' into a single
		/// newline, and returns the shortened length; for example "a\\nb" (4 chars) becomes "a\nb"
		/// (3 chars).
		/// </summary>
		public static unsafe int MakeStringNewline(char* p, int c)
		{
			// Nothing is written until the first escape is found; from there the rest of the
			// buffer is compacted in one pass, with i as the write position and j as the read
			// position.
			int loop = c - 1;
			for (int i = 0; i < loop; ++i) {
				if (p[i] == '\\' && p[i + 1] == 'n') {
					p[i] = '\n';
					int j = i + 2;
					++i;
					while (j < c) {
						char ch = p[j];
						// The j < loop test keeps p[j + 1] in range, so a backslash in the last
						// position is copied as it is.
						if (ch == '\\' && j < loop && p[j + 1] == 'n') {
							p[i++] = '\n';
							j += 2;
						} else {
							p[i++] = ch;
							++j;
						}
					}
					return i;
				}
			}
			return c;
		}

		#endregion

		private static unsafe string CacheStringLine(char* p, int c)
		{
			// Empty cells return string.Empty without touching the buffer or the cache.
			if (c == 0) {
				return string.Empty;
			}

			int len = MakeStringNewline(p, c);

			return CacheString(p, len);
		}
	}
}
