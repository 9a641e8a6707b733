/*
 * Registry that ties each table name to its row type, the static view holding its rows, a callback
 * that builds one row from an MBContext, and the column names that callback reads. A name's
 * position in mapping is the argument the callback passes to the getter: for "sound_list",
 * GetString(0) reads "path" and GetInt32(1) reads "id".
 */
using System;
using System.Collections.Generic;

namespace Waste
{
	public class MBInfo
	{
		public Type mType;
		public MBTable mTable;
		public string[] mapping;

		public delegate MBLine LoadLineCallback(MBContext ctx);
		public LoadLineCallback fnLoad;
	}

	class MBInfoMgr
	{
		/// <summary>
		/// Lookup table used by Find; the static constructor points it at infos_.
		/// </summary>
		public static Dictionary<string, MBInfo> infos;

		public static Dictionary<string, MBInfo> infos_ = new Dictionary<string, MBInfo>(3)
		{
			{ "sound_list", new MBInfo { mType = typeof(mb_data_sound_list), mTable = mb_data_sound_list.view, fnLoad = fnLoadLine_sound_list, mapping = new string[] { "path", "id" } } },
			{ "sound_random", new MBInfo { mType = typeof(mb_data_sound_random), mTable = mb_data_sound_random.view, fnLoad = fnLoadLine_sound_random, mapping = new string[] { "sounds", "id" } } },
			{ "define", new MBInfo { mType = typeof(mb_data_define), mTable = mb_data_define.view, fnLoad = fnLoadLine_define, mapping = new string[] { "value", "id" } } },
		};

		static MBInfo.LoadLineCallback wx;
		static MBInfo.LoadLineCallback wy;
		static MBInfo.LoadLineCallback wz;

		static MBInfoMgr()
		{
			infos = infos_;
		}

		/// <summary>
		/// Returns the MBInfo for a table name; MBContext logs an error and stops when the result
		/// is null.
		/// </summary>
		public static MBInfo Find(string name)
		{
			return infos.X_TryGetValue(name);
		}

		private static MBLine fnLoadLine_sound_list(MBContext data)
		{
			return new mb_data_sound_list()
			{
				path = data.GetString(0),
				id = data.GetInt32(1),
			};
		}

		private static MBLine fnLoadLine_sound_random(MBContext data)
		{
			return new mb_data_sound_random()
			{
				sounds = data.GetArrayInt32(0),
				id = data.GetInt32(1),
			};
		}

		private static MBLine fnLoadLine_define(MBContext data)
		{
			return new mb_data_define()
			{
				value = data.GetString(0),
				id = data.GetInt32(1),
			};
		}
	}
}
