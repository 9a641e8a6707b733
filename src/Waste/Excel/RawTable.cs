using System;
using System.Collections.Generic;

namespace Waste.Excel
{
	/// <summary>
	/// One column of a table: its position in a line and its name from the field list.
	/// </summary>
	public class Field
	{
		public int Index;
		public string Name;
	}

	/// <summary>
	/// The field list of a table, in column order, and each name with every field that carries it
	/// (a repeated name is a multi-column field).
	/// </summary>
	public class FieldSet
	{
		public Field[] Fields;
		public Dictionary<string, Field[]> NameFields = new Dictionary<string, Field[]>();
	}

	public partial struct RawText
	{
		/// <summary>
		/// A cell allocated in heap holding its own copy of the size chars at data (none for null),
		/// so it stays valid while the heap lives.
		/// </summary>
		unsafe public static RawText* Create(TinyNativeHeap heap, char* data, int size)
		{
			var t = (RawText*)heap.AllocateChunk(sizeof(RawText));
			if (data != null && size > 0) {
				var p = (char*)heap.AllocateChunk(size * sizeof(char));
				Buffer.MemoryCopy(data, p, size * sizeof(char), size * sizeof(char));
				t->mData = p;
				t->mSize = size;
			}
			return t;
		}
	}

	public unsafe partial class RawTable
	{
		/// <summary>
		/// Closes prev and opens a new line. A closed line is kept unless it is one of the title
		/// lines still to skip (mTitleSize) or all its cells are empty; a dropped line's storage is
		/// used for the new one. Each line has room for one cell per field.
		/// </summary>
		private RawLine* AppendLine(RawLine* prev)
		{
			if (prev != null) {
				bool keep;
				if (mTitleSize > 0) {
					--mTitleSize;
					keep = false;
				} else {
					keep = false;
					var texts = (RawText*)prev->mTexts;
					for (int i = 0; i < prev->mCount; ++i) {
						if (texts[i].mSize > 0) {
							keep = true;
							break;
						}
					}
				}
				if (!keep) {
					prev->mCount = 0;
					return prev;
				}
				if (mTail == null) {
					mHead = prev;
				} else {
					mTail->mNext = prev;
				}
				mTail = prev;
				++mCount;
			}
			int capacity = Fields.Fields == null ? 0 : Fields.Fields.Length;
			var line = (RawLine*)mHeap.AllocateChunk(sizeof(RawLine));
			line->mTexts = mHeap.AllocateChunk(capacity * sizeof(RawText));
			return line;
		}

		/// <summary>
		/// Adds the cell chars[head..end) to line without copying. Cells past the field count are
		/// dropped.
		/// </summary>
		private void AppendText(RawLine* line, char* chars, int head, int end)
		{
			int capacity = Fields.Fields == null ? 0 : Fields.Fields.Length;
			if (line->mCount >= capacity) {
				return;
			}
			var t = (RawText*)line->mTexts + line->mCount;
			t->mData = chars + head;
			t->mSize = end - head;
			++line->mCount;
		}

		/// <summary>
		/// Patches a loaded table from "cell" files: tab-separated text whose title line names the
		/// table's fields, one of them "id"; every later line overwrites, in the table line with that
		/// id, the cells of the named fields (an empty cell leaves the table's cell as it is).
		/// </summary>
		public partial class Dict
		{
			const string cIdName = "id";

			public void Load(RawTable table, RawAsset[] files)
			{
				mTable = table;
				MakeItems();
				for (int i = 0; i < files.Length; ++i) {
					var file = files[i];
					mFileUri = file.name;
					int count = file.byteCount;
					// The chars live in the table's heap, because patched cells point into them.
					var c = (char*)table.mHeap.AllocateChunk((count + 2) * 2);
					int charLen = UTF8.Decode(c, count + 1, file.bytep, count);
					mTitleIndex = 0;
					mIdCol = -1;
					mMapping = null;
					mTextIndex = 0;
					Parse(c, charLen);
				}
			}

			/// <summary>
			/// The table's lines sorted by the id in their "id" column.
			/// </summary>
			private void MakeItems()
			{
				mCount = 0;
				mItems = null;
				Field[] idFields;
				if (!mTable.Fields.NameFields.TryGetValue(cIdName, out idFields)) {
					return;
				}
				int idIndex = idFields[0].Index;
				var items = new IdRawLine[mTable.mCount];
				int n = 0;
				for (RawLine* line = mTable.mHead; line != null; line = line->GetNext()) {
					var t = line->GetText(idIndex);
					items[n].id = t == null ? 0 : MBContext.ParseInt(t->mData, t->mSize);
					items[n].line = line;
					++n;
				}
				Array.Sort(items, 0, n, Comparer<IdRawLine>.Create((a, b) => a.id.CompareTo(b.id)));
				mItems = (IdRawLine*)mTable.mHeap.AllocateChunk(n * sizeof(IdRawLine));
				for (int i = 0; i < n; ++i) {
					mItems[i] = items[i];
				}
				mCount = n;
			}

			private RawLine* FindLine(int id)
			{
				int low = 0;
				int count = mCount;
				while (count > 0) {
					int half = count / 2;
					int mid = low + half;
					int v = mItems[mid].id;
					if (v == id) {
						return mItems[mid].line;
					}
					if (v < id) {
						low = mid + 1;
						count -= half + 1;
					} else {
						count = half;
					}
				}
				return null;
			}

			protected override void AppendText(char* pChars, int nSize)
			{
				if (mTextIndex >= mTextCount) {
					int size = mTextCount == 0 ? 32 : mTextCount * 2;
					var texts = (RawText*)mTable.mHeap.AllocateChunk(size * sizeof(RawText));
					for (int i = 0; i < mTextIndex; ++i) {
						texts[i] = mTexts[i];
					}
					mTexts = texts;
					mTextCount = size;
				}
				mTexts[mTextIndex].mData = pChars;
				mTexts[mTextIndex].mSize = nSize;
				++mTextIndex;
			}

			protected override void AppendLine()
			{
				int count = mTextIndex;
				mTextIndex = 0;
				if (count == 0) {
					return;
				}
				if (mTitleIndex == 0) {
					++mTitleIndex;
					mMapping = new int[count];
					for (int i = 0; i < count; ++i) {
						string name = new string(mTexts[i].mData, 0, mTexts[i].mSize);
						Field[] fs;
						mMapping[i] = mTable.Fields.NameFields.TryGetValue(name, out fs) ? fs[0].Index : -1;
						if (name == cIdName) {
							mIdCol = i;
						}
					}
					if (mIdCol < 0) {
						FWDebugUtil.LogError("RawTable.Dict : no id column in {0}", mFileUri);
					}
					return;
				}
				if (mIdCol < 0 || mIdCol >= count) {
					return;
				}
				int id = MBContext.ParseInt(mTexts[mIdCol].mData, mTexts[mIdCol].mSize);
				RawLine* line = FindLine(id);
				if (line == null) {
					FWDebugUtil.LogError("RawTable.Dict : no line with id {0} for {1}", id, mFileUri);
					return;
				}
				var texts = (RawText*)line->mTexts;
				for (int i = 0; i < count && i < mMapping.Length; ++i) {
					int col = mMapping[i];
					if (col < 0 || i == mIdCol || mTexts[i].mSize == 0) {
						continue;
					}
					texts[col] = mTexts[i];
					if (line->mCount <= col) {
						line->mCount = col + 1;
					}
				}
			}
		}
	}
}
