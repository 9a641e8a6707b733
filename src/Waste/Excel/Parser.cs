/*
 * Splits tab-separated UTF-16 text into cells and lines, treating each quoted cell specially by
 * collapsing its doubled quotes in place. Parser runs the scanner and reports results through
 * abstract AppendText/AppendLine callbacks. RawTable runs the same scanner over text it decodes
 * from UTF-8 assets, appending each cell to the current RawLine node. Field definitions come from
 * a JSON description, a config object, or the column count of the first line. Character buffers
 * are allocated from mHeap, which Dispose disposes.
 */
using System;
using System.Collections.Generic;

namespace Waste.Excel
{
	public abstract class Parser
	{
		unsafe protected abstract void AppendText(char* pChars, int nSize);
		protected abstract void AppendLine();

		/// <summary>
		/// Scans pChars[0..end) once and writes quoted cells back into the same buffer, so the
		/// buffer must be writable. Example: a\tb\nc gives AppendText(a), AppendText(b),
		/// AppendLine, then AppendText(c) and AppendLine at exit.
		/// </summary>
		unsafe protected void Parse(char* pChars, int end)
		{
            int col = 0;
            int head = col;
			for(; col<end; ){
				char ch = pChars[col];
				switch(ch){
				// Both col and head move past the tab, so two adjacent tabs produce an empty cell.
				case '\t':
                    AppendText(pChars + head, col - head);
                    col = head = ++col;
					break;
				case '\n':
					AppendText(pChars + head, col - head);
					AppendLine();
					col = col+1;
					head = col;
					break;
				// A \r\n pair counts as one break, and a lone \r is also a break. A \r as the very
				// last character jumps to exit, where the pending cell is flushed without it.
				case '\r':
					if(col+1<end){
						AppendText(pChars+head, col-head);
						AppendLine();
						if(pChars[col+1]=='\n'){
							col+=2;
						}else{
							col=col+1;
						}
                        head = col;
					}else{
						goto Label_Exit;
					}
					break;
				// p1 is the write cursor and col the read cursor. Content is copied down over
				// itself so each doubled quote becomes one, keeping p1 at or behind col. Example:
				// "x""y" leaves x"y with length 3.
				case '"':
					int p1 = ++col;
					head = p1;
					for(;;){
						// Unterminated quote: head steps back onto the opening quote and col
						// becomes p1, so the exit flushes the quote plus the compacted content as
						// one cell.
						if(col==end){
							col = p1;
							--head; goto Label_Exit;
						}
						if(pChars[col]=='"'){
							++col;
							if(pChars[col]!='"'){
								break;
							}
						}
						pChars[p1] = pChars[col];
						++col;
						++p1;
					}
					// Characters after the closing quote, up to the next delimiter, are appended
					// to the compacted content, so "ab"cd yields abcd. This loop stops on a '\0'
					// character rather than on end.
					for(;;){
						if(pChars[col]=='\0'){
							col = p1; goto Label_Exit;
						}
						ch = pChars[col];
						switch(ch){
						case '\t':
                            AppendText(pChars + head, p1 - head);
							col = col+1;
							head = col;
							goto Label_Loop;
						case '\n':
                            AppendText(pChars + head, p1 - head);
							AppendLine();
							col = col+1;
							head = col;
							goto Label_Loop;
						case '\r':
							if(col+1<end){
                                AppendText(pChars + head, p1 - head);
								AppendLine();
								if(pChars[col+1]=='\n'){
									col+=2;
								}else{
									++col;
								}
								head = col;
							}else{
								col = p1; goto Label_Exit;
							}
							goto Label_Loop;
						default:
							pChars[p1] = pChars[col];
							++col;
							++p1;
							break;
						}
					}
				// For an unquoted cell, the scanner only skips ahead to the next tab, \r or \n.
				// head still marks the cell start, and the delimiter case on the next pass emits
				// the cell.
				default:
					++col;
					for(; col < end; ++col)
					{
						if (pChars[col] == '\t' || pChars[col] == '\r' || pChars[col] == '\n')
							break;
					}
					break;
				}
				Label_Loop:
				continue;
			}
			// The last cell is emitted only when it is non-empty, but AppendLine always runs, so
			// text ending in \n calls AppendLine twice in a row.
			Label_Exit:
            if(head < col)
            {
                AppendText(pChars + head, col - head);
			}
			AppendLine();
		}

		/// <summary>
		/// Replaces each two-character sequence backslash-n with one newline, in place, and returns
		/// the new length. Example: a,\,n,b with c=4 becomes a,newline,b and returns 3. A buffer
		/// with no match is left untouched and c is returned.
		/// </summary>
		unsafe public static int MakeNewline(char* p, int c)
		{
			for (int i = 0; i < c; i++) {
				if(p[i]=='\\' && i+1<c && p[i+1]=='n'){
					// From the first match on, p2 trails i as the write cursor. On later matches,
					// the explicit ++i plus the loop increment skip both characters.
					char *p2 = p+i;
					*p2++ = '\n';
					i+=2;
					for (; i < c; i++) {
						if(p[i]=='\\' && i+1<c && p[i+1]=='n'){
							*(p2++) = '\n';
							++i;
						}else{
							*(p2++) = p[i];
						}
					}
					c = (int)(p2 - p);
					break;
				}
			}
			return c;
		}
	}

	public partial struct RawText
	{
		unsafe public char* mData;
		public int mSize;

		/// <summary>
		/// Passes this cell's pointer and size to Create, which allocates from the given heap.
		/// </summary>
		unsafe public RawText* Copy(TinyNativeHeap heap)
		{
			return Create(heap, mData, mSize);
		}
	}

	/// <summary>
	/// Node of a singly linked list through mNext; mTexts points to mCount RawText entries stored
	/// back to back.
	/// </summary>
	public struct RawLine
	{
		unsafe public void* mNext;
		unsafe public void* mTexts;
		public int mCount;

		/// <summary>
		/// Returns null when i is at or past mCount.
		/// </summary>
		unsafe public RawText* GetText(int i)
		{
			if (i >= mCount) {
				return null;
			}
			return ((RawText*)mTexts + i);
		}

		unsafe public RawLine* GetNext()
		{
			return (RawLine*)mNext;
		}
	}

	public unsafe partial class RawTable : IDisposable
	{
		public partial class Dict : Parser
		{
			public RawTable mTable;
			public int mIdCol = -1;
			unsafe public IdRawLine* mItems;
			public int mCount;
			public int mTitleIndex;
			unsafe public struct IdRawLine
			{
				public int id;
				public RawLine *line;
			}

			unsafe public RawText* mTexts;
			public int mTextCount;
			public int mTextIndex;
			public int[] mMapping;
			public string mFileUri;
        }

        unsafe RawLine* mTail;
        /// <summary>
        /// Set to 1 by LoadChars when IgnoreTitle holds, otherwise left at 0.
        /// </summary>
        int mTitleSize = 0;

		TinyNativeHeap mHeap = new TinyNativeHeap();
		unsafe public RawLine *mHead;
		public int mCount;
		public FieldSet Fields = new FieldSet();
		public bool IgnoreTitle = true; 

		/// <summary>
		/// Does nothing for null or empty input. Any exception from Dict.Load is logged and
		/// swallowed, so the caller gets no failure signal.
		/// </summary>
		public void LoadCell(RawAsset[] files)
		{
			if (files == null || files.Length == 0) {
				return;
			}

			try {
				var dict = new Dict();
				dict.Load(this, files);
			} catch (Exception e) {
                FWDebugUtil.LogError("RawTable.LoadCell error : {0}", e.ToString());
			}
		}

		/// <summary>
		/// Reads the "fields" array to build the schema, then loads each entry of "files" as text.
		/// Exceptions are logged and turned into false.
		/// </summary>
		public bool LoadJson(string fileUri, string fileDir)
		{
			try {
				string cfgText = AssetBundleManager.ABLoadText(fileUri, ".json"); 
				var jsonObject = LitJson.JsonMapper.ToObject(cfgText);
				var fieldArray = jsonObject["fields"];
				var fieldLen = fieldArray.Count;
				Fields.Fields = new Field[fieldLen];
				Fields.NameFields = new Dictionary<string, Field[]>(fieldLen);
				for (int i = 0; i < fieldLen; ++i) {
					var jfield = fieldArray[i];
					Field fd = new Field();
					fd.Index = i;
					fd.Name = jfield["name"].ToString();
					Fields.Fields[i] = fd;

					// Each name maps to every field carrying it, in index order, and the array
					// grows by one per repeat. Example: two fields named hp at indexes 2 and 5 map
					// to [field2, field5].
					var fields = Fields.NameFields.X_TryGetValue(fd.Name);
					if (fields == null) {
						fields = new Field[1]{fd};
					} else {
						var tempFields = new Field[fields.Length+1];
						Array.Copy(fields, tempFields, fields.Length);
						tempFields[fields.Length] = fd;
						fields = tempFields;
					}
					Fields.NameFields[fd.Name] = fields;
				}
                
				var rawFileArray = jsonObject["files"];
				var rawFileLen = rawFileArray.Count;
				for (int i = 0; i < rawFileLen; ++i) {
					var rawFile = rawFileArray[i].ToString();
					// The path is plain concatenation, so fileDir needs its own trailing
					// separator. The first failing file returns false, and files loaded before it
					// stay loaded.
					var rawFileUri = fileDir + rawFile;
					if (!LoadText(rawFileUri)){
						return false;
					}
				}
				return true;
			} catch (Exception e) {
                FWDebugUtil.LogError("failed load table : {0}\n{1}", fileUri, e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Builds the schema from cfg exactly as LoadJson does, then decodes each asset's bytes and
		/// parses them.
		/// </summary>
		internal bool LoadConfig(string fileUri, MBLoadAssistor.RawConfig cfg, RawAsset[] files)
		{
			try {
				var fieldArray = cfg.fields;
				var fieldLen = fieldArray.Length;
				Fields.Fields = new Field[fieldLen];
				Fields.NameFields = new Dictionary<string, Field[]>(fieldLen);
				for (int i = 0; i < fieldLen; ++i) {
					var jfield = fieldArray[i];
					Field fd = new Field();
					fd.Index = i;
					fd.Name = jfield.name;
					Fields.Fields[i] = fd;

					var fields = Fields.NameFields.X_TryGetValue(fd.Name);
					if (fields == null) {
						fields = new Field[1]{fd};
					} else {
						var tempFields = new Field[fields.Length+1];
						Array.Copy(fields, tempFields, fields.Length);
						tempFields[fields.Length] = fd;
						fields = tempFields;
					}
					Fields.NameFields[fd.Name] = fields;
				}

				var rawFileCount = files.Length;
				for (int i = 0; i < rawFileCount; ++i) {
					var rawFile = files[i];
					var b = rawFile.bytep;
					var count = rawFile.byteCount;
					// UTF-8 never decodes to more UTF-16 units than it has bytes, so count+2 chars
					// ((count+2)*2 bytes) always holds the result.
					var c = (char*)mHeap.AllocateChunk((count+2)*2);
					var charLen = UTF8.Decode(c, count+1, b, count);
					LoadChars(c, charLen);
				}
			} catch (Exception e) {
                FWDebugUtil.LogError("failed load table : {0}, {1}", fileUri, e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false only for an invalid asset; decode or parse exceptions propagate to the
		/// caller. data is disposed in finally on both paths.
		/// </summary>
		public bool LoadText(string fileUri)
		{
			var data = AssetBundleManager.ABLoadRaw(fileUri, ".txt");
			try{
				if(!data.valid){
					return false;
				}
				var count = data.byteCount;
				var pChars = (char*)mHeap.AllocateChunk((count+1)*2);
				var charLen = 0;
				if (data.data != null) {
					// A managed byte array is pinned for the decode; otherwise the asset's native
					// pointer is used directly.
					fixed (byte* p = data.data) {
						charLen = UTF8.Decode(pChars, count, p, count);
					}
				} else {
					var p = (byte*)data.raw.ToPointer();
					charLen = UTF8.Decode(pChars, count, p, count);
				}
                LoadChars(pChars, charLen);
            }finally{
				data.Dispose();
			}
			return true;
		}

        /// <summary>
        /// Counts tab-separated columns on the first line, stopping at \r or \n. Example:
        /// a\tb\tc\r\n returns 3, and an empty first line returns 1.
        /// </summary>
        private int ParseTitle(char* pChars, int end)
        {
            int col = 0;
            for (; col<end; ++col)
            {
                if(pChars[col]=='\r' || pChars[col]=='\n')
                {
                    break;
                }
            }
            var lineStr = new string(pChars, 0, col);
            return lineStr.Split('\t').Length;
        }

        /// <summary>
        /// Creates placeholder fields with empty names and indexes 0..fieldc-1; NameFields is left
        /// unchanged.
        /// </summary>
        private void CreateFields(int fieldc)
        {
            Fields.Fields = new Field[fieldc];
            for (int i = 0; i < fieldc; i++)
            {
                var fd = new Field();
                fd.Index = i;
                fd.Name = string.Empty;
                Fields.Fields[i] = fd;
            }
            
        }

		/// <summary>
		/// Same state machine as Parser.Parse, but AppendText here takes start and end indexes, not
		/// a length. Each line is the RawLine returned by AppendLine, which receives the previous
		/// line.
		/// </summary>
		private void LoadChars(char *pChars, int end)
		{
            int col = 0;
            int fieldc;
            // The column count is taken from the text only when no schema was loaded beforehand by
            // LoadJson or LoadConfig.
            if (Fields == null || Fields.Fields == null)
            {
                fieldc = ParseTitle(pChars, end);
                CreateFields(fieldc);
            }

            if(IgnoreTitle)
            {
                mTitleSize = 1;
            }
            // Passing null starts the first line; later calls chain from the current one.
            var ptLine = AppendLine(null);
            int head = col;

			for(; col<end; ){
				char ch = pChars[col];
				switch(ch){
				case '\t':
                    AppendText(ptLine, pChars, head, col);
                    col = head = ++col;
					break;
				case '\n':
                    AppendText(ptLine, pChars, head, col);
					ptLine = AppendLine(ptLine);
					col = col+1;
					head = col;
					break;
				case '\r':
					if(col+1<end){
                        AppendText(ptLine, pChars, head, col);
						ptLine = AppendLine(ptLine);
						if(pChars[col+1]=='\n'){
							col+=2;
						}else{
							col=col+1;
						}
                        head = col;
					}else{
						goto Label_Exit;
					}
					break;
				// Quoted cells are compacted as in Parse, with p1 passed as the cell's end index.
				case '"':
					int p1 = ++col;
					head = p1;
					for(;;){
						if(col==end){
							col = p1;
							--head; goto Label_Exit;
						}
						if(pChars[col]=='"'){
							++col;
							if(pChars[col]!='"'){
								break;
							}
						}
						pChars[p1] = pChars[col];
						++col;
						++p1;
					}
					for(;;){
						if(pChars[col]=='\0'){
							col = p1; goto Label_Exit;
						}
						ch = pChars[col];
						switch(ch){
						case '\t':
                            AppendText(ptLine, pChars, head, p1);
							col = col+1;
							head = col;
							goto Label_Loop;
						case '\n':
                            AppendText(ptLine, pChars, head, p1);
							ptLine = AppendLine(ptLine);
							col = col+1;
							head = col;
							goto Label_Loop;
						case '\r':
							if(col+1<end){
                                AppendText(ptLine, pChars, head, p1);
								ptLine = AppendLine(ptLine);
								if(pChars[col+1]=='\n'){
									col+=2;
								}else{
									++col;
								}
								head = col;
							}else{
								col = p1; goto Label_Exit;
							}
							goto Label_Loop;
						default:
							pChars[p1] = pChars[col];
							++col;
							++p1;
							break;
						}
					}
				default:
					++col;
					for(; col < end; ++col)
					{
						if (pChars[col] == '\t' || pChars[col] == '\r' || pChars[col] == '\n')
							break;
					}
					break;
				}
				Label_Loop:
				continue;
			}
			Label_Exit:
            if(head < col)
            {
                AppendText(ptLine, pChars, head, col);
			}
			// The line returned by this final call is not used further.
			AppendLine(ptLine);
		}

		/// <summary>
		/// Disposes mHeap, from which LoadText and LoadConfig allocate their character buffers.
		/// </summary>
		unsafe public void Dispose()
		{
			mHeap.Dispose();
		}
	}
}
