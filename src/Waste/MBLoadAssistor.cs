using System;
using System.Collections.Generic;

namespace Waste
{
	/// <summary>
	/// Loads the data tables at start-up. Every table the C# side knows (MBInfoMgr) is read once:
	/// its config mb/json/NAME.json and the text files it lists (mb/FILE.txt) fill the typed views
	/// (mb_data_*), and the same bytes are parsed for the scripts and kept in LuaToMB's cache under
	/// the uri "mb/json/NAME", which the first Privedex.MB.Load of that uri takes.
	/// </summary>
	public static class MBLoadAssistor
	{
		/// <summary>
		/// A table's config, mb/json/NAME.json: { "ignoreTitle": 1, "fields": [ { "name": "id",
		/// "type": "int" }, ... ], "files": [ "NAME" ] }.
		/// </summary>
		[Serializable]
		public class RawConfig
		{
			/// <summary>
			/// Leading title lines to skip in each file.
			/// </summary>
			public int ignoreTitle = 1;
			public RawField[] fields;
			/// <summary>
			/// Text files under mb/, without the .txt extension.
			/// </summary>
			public string[] files;
		}

		/// <summary>
		/// One column, in file order. A name given to several columns makes one multi-column field.
		/// type is int, float, string, int[], float[] or string[] ('#'-separated lists); the scripts'
		/// loader reads it, an empty or unknown type is a string.
		/// </summary>
		[Serializable]
		public class RawField
		{
			public string name;
			public string type;
		}

		const string cJsonDir = "mb/json/";
		const string cTextDir = "mb/";

		private static bool mDone;

		/// <summary>
		/// True once Init has loaded the tables.
		/// </summary>
		public static bool LoadCheck()
		{
			return mDone;
		}

		public static void Init()
		{
			// Rows from an earlier start may be held elsewhere: a second preload updates them.
			MBLoader.ForceDoReload = mDone;
			mDone = false;

			var cache = LuaToMB.cacheTables;
			if (cache != null) {
				foreach (var kv in cache) {
					kv.Value.Dispose();
				}
				cache.Clear();
			} else {
				LuaToMB.cacheTables = new Dictionary<string, LuaToMB.RawTable>();
			}

			var tables = new List<Excel.RawTable>(MBInfoMgr.infos.Count);
			MBContext.LoadEnter();
			try {
				foreach (var kv in MBInfoMgr.infos) {
					string name = kv.Key;
					string uri = cJsonDir + name;
					RawConfig cfg;
					RawAsset[] files;
					if (!LoadFiles(uri, out cfg, out files)) {
						continue;
					}
					// The C# side decodes the bytes first: the scripts' table parses them in place and
					// frees them when it is disposed.
					var tb = new Excel.RawTable();
					tb.IgnoreTitle = cfg.ignoreTitle > 0;
					tables.Add(tb);
					if (tb.LoadConfig(uri, cfg, files)) {
						new MBContext().Load(name, tb);
					}
					LuaToMB.AddCache(uri, cfg, files);
				}
			} finally {
				MBContext.LoadLeave();
				for (int i = 0; i < tables.Count; ++i) {
					tables[i].Dispose();
				}
			}

			GameDefine.OnGameStart();
			mDone = true;
		}

		private static bool LoadFiles(string uri, out RawConfig cfg, out RawAsset[] files)
		{
			cfg = null;
			files = null;
			try {
				string json = AssetBundleManager.ABLoadText(uri, ".json");
				if (json == null) {
					FWDebugUtil.LogError("MBLoadAssistor : no table config {0}", uri);
					return false;
				}
				cfg = UnityEngine.JsonUtility.FromJson<RawConfig>(json);
				if (cfg == null || cfg.fields == null || cfg.files == null) {
					FWDebugUtil.LogError("MBLoadAssistor : bad table config {0}", uri);
					return false;
				}
				files = new RawAsset[cfg.files.Length];
				for (int i = 0; i < files.Length; ++i) {
					string path = cTextDir + cfg.files[i];
					byte[] bytes = AssetBundleManager.ABLoadBytes(path, ".txt");
					if (bytes == null) {
						FWDebugUtil.LogError("MBLoadAssistor : no table text {0}", path);
						return false;
					}
					files[i] = new AssetBundleManager.RawAsset_File() { mData = bytes, mName = cfg.files[i] };
				}
				return true;
			} catch (Exception ex) {
				FWDebugUtil.LogError("MBLoadAssistor : failed load {0}\n{1}", uri, ex.ToString());
				return false;
			}
		}
	}
}
