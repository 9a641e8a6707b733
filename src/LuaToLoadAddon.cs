/*
 * Provides dictionary lookup helpers and a hot-reload watcher for addon scripts. LuaToLoadAddon is
 * a singleton created after mAddons is built, and it snapshots each addon with the disk paths of
 * its files under the resource directory when that directory exists. Tick checks file write times
 * at most every 400 ms over a growing range of addons. When a change is seen and two seconds pass
 * with no newer one, the changed addons' files run again in their original resolution order.
 */
using System;
using UnityEngine;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using LuaInterface;

public static partial class GCOptimize
{
	/// <summary>
	/// try get a value, if not exists, return the default value.
	/// </summary>
	public static V X_TryGetValue<K, V>(this Dictionary<K, V> d, K k)
	{
		V v = default (V);
		d.TryGetValue(k, out v);
		return v;
	}

	/// <summary>
	/// Returns null both for a missing key and for a key stored with a null value.
	/// </summary>
	public static object TryGetValue(this Hashtable d, object k)
	{
		if (!d.ContainsKey(k))
			return null;
		return d[k];
	}
}

class LuaToLoadAddon
{
	static LuaToLoadAddon instance;

	/// <summary>
	/// Number of checks over which the range grows to cover every addon.
	/// </summary>
	const int tickLoadSplit = 4;

	int mInfoIndex;
	int mTickstep;

	DateTime mLastCheckTime = DateTime.MinValue;

	AddonTOC[] mInfos;

	int tick = LuaToAddonMgr.GetTickCount( );

	class AddonTOC
	{
		public LuaToAddonMgr.AddonStruct addon;
		/// <summary>
		/// Candidate disk paths for each module file; an entry stays null when the resource
		/// directory is absent, and GetAddonTime skips it.
		/// </summary>
		public string[][] files;
	}

	LuaToLoadAddon()
	{
		int len = LuaToAddonMgr.mAddons.Count;
		int ii = 0;
		mInfos = new AddonTOC[len];
		List<string> lst = new List<string>(2);
        foreach (KeyValuePair<string, LuaToAddonMgr.AddonStruct> addon in LuaToAddonMgr.mAddons)
		{
			LuaToAddonMgr.AddonStruct addonInfo = addon.Value;
			AddonTOC info = new AddonTOC();
			info.addon = addonInfo;
            int fileCount = addonInfo.m_Files.Length;
			string[][] files = new string[fileCount][];
            for (int jj = 0; jj < fileCount; jj++)
			{
				lst.Clear();
                if (Waste.AssetBundleUri.m_exists_res)
                {
                    string path = Waste.AssetBundleUri.m_dir_res + addonInfo.m_Files[jj] + ".bytes";
                    lst.Add(path);
                }
				if(lst.Count>0)
					files[jj] = lst.ToArray();
			}
			info.files = files;
			mInfos[ii] = info;
			ii++;
		}
		// Ceiling division: 10 addons over 4 checks gives (10 + 3) / 4 = 3.
		mTickstep = (len + tickLoadSplit - 1) / tickLoadSplit;
	}

	public static void Init()
	{
		if (instance != null)
			return;

		instance = new LuaToLoadAddon();
	}


	public static void LoadManual()
	{
		if (instance == null)
			return;

		instance.LoadAll();
	}

	public static void Tick()
	{
		if (instance == null)
			return;
		instance.Update();
	}

	void Update()
	{
		int curTick = LuaToAddonMgr.GetTickCount();
		if ((curTick - tick) < 400)
			return;

		tick = curTick;

		int ind = mInfoIndex;
		int next = ind + mTickstep;
		if(next >= mInfos.Length)
		{
			next = mInfos.Length;
			mInfoIndex = 0;
		}
		else
		{
			mInfoIndex = next;
		}

		// Each check scans from the first addon up to next. With 10 addons and a step of 3,
		// successive checks cover 3, 6, 9 and then all 10, after which the range starts over.
		ind = 0;
		for (; ind < next; ind++)
		{
			AddonTOC info = mInfos[ind];
			LuaToAddonMgr.AddonStruct addon = info.addon;
			// Addons not loaded yet (None state) are never checked or reloaded.
			if (addon.m_LoadState == LuaToAddonMgr.AddonStruct.State.None)
				continue;
			DateTime filetime = GetAddonTime(info);
			// The second condition only counts changes newer than the last detection, which keeps
			// pushing the two-second wait back while files keep changing.
			if (filetime > addon.m_Time && filetime > mLastCheckTime)
			{
				mLastCheckTime = DateTime.Now;
				FWDebugUtil.LogNote("Addon [{0}] is modified. wait 2 seconds.", addon.m_Name);
			}
		}
		//reload after two checktime.
		if(mLastCheckTime > DateTime.MinValue && (DateTime.Now - mLastCheckTime).TotalMilliseconds > 2000)
		{
			Load();
		}
	}

	/// <summary>
	/// Latest write time over the module's files, taken from the first existing path per file;
	/// MinValue when none exist, which never counts as modified.
	/// </summary>
	private DateTime GetAddonTime(AddonTOC info)
	{
		DateTime max = DateTime.MinValue;
		for (int ii = 0; ii < info.files.Length; ii++)
		{
			if (info.files[ii] == null) continue;
			foreach(var path in info.files[ii])
			{
				if(File.Exists(path))
				{
					DateTime t = File.GetLastWriteTime(path);
					if (t > max)
						max = t;
					break;
				}
			}
		}
		return max;
	}

	void Load()
	{
		// Resetting the detection time first stops Update from reloading again until a new change
		// is seen.
		mLastCheckTime = DateTime.MinValue;
		int len = LuaToAddonMgr.mAddons.Count;
		List<LuaToAddonMgr.AddonStruct> lst = new List<LuaToAddonMgr.AddonStruct>(len);
		for (int ii = 0; ii < mInfos.Length; ii++)
		{
			AddonTOC info = mInfos[ii];
			LuaToAddonMgr.AddonStruct addon = info.addon;
			if (addon.m_LoadState == LuaToAddonMgr.AddonStruct.State.None)
				continue;
			DateTime filetime = GetAddonTime(info);
			if(filetime > addon.m_Time)
			{
				lst.Add(addon);
			}
		}

		// Sorting by m_Index reruns modules in the order they were first resolved;
		// LoadModuleScript refreshes each m_Time.
		lst.Sort((x, y) => { if (x.m_Index < y.m_Index) return -1; else if (x.m_Index > y.m_Index) return 1; else return 0; });

		for (int ii = 0; ii < lst.Count; ii++)
		{
			LuaToAddonMgr.AddonStruct addon = lst[ii];
			LuaToAddonMgr.LoadModuleScript(addon);

			FWDebugUtil.LogNote("addon [{0}] reloaded, {1}", addon.m_Name, addon.m_Time.ToString("yyyy-MM-dd HH:mm:ss"));
		}
	}

	/// <summary>
	/// Adds manifest addons missing from mAddons, with no Lua module reference yet. It then loads
	/// every addon in the snapshot that is not in None state (not loaded yet), in m_Index order.
	/// </summary>
	void LoadAll()
	{
		var ref_addons = LuaToAddonMgr.mAddons;

		var mods = LuaToAddon.LoadModules();
		for (int ii = 0; ii < mods.Count; ii++)
		{
			var m = mods[ii];
			if (ref_addons.X_TryGetValue(m.m_Name) == null) // if not exists, create
			{
				var addon = new LuaToAddonMgr.AddonStruct
				{
					m_Name = m.m_Name,
					m_Files = m.m_Files,
					m_Ref_Module = LuaToAddon.LUA_NOREF,
				};
				LuaToAddonMgr.mAddons[m.m_Name] = addon;
			}
		}

		List<LuaToAddonMgr.AddonStruct> lst = new List<LuaToAddonMgr.AddonStruct>(ref_addons.Count);
		for (int ii = 0; ii < mInfos.Length; ii++)
		{
			AddonTOC info = mInfos[ii];
			LuaToAddonMgr.AddonStruct addon = info.addon;
			if (addon.m_LoadState == LuaToAddonMgr.AddonStruct.State.None)
				continue;

            lst.Add(addon);
        }

        lst.Sort((x, y) => { if (x.m_Index < y.m_Index) return -1; else if (x.m_Index > y.m_Index) return 1; else return 0; });

        for (int ii = 0; ii < lst.Count; ii++)
        {
            var addon = lst[ii];
            LuaToAddonMgr.LoadModuleScript(addon);

            FWDebugUtil.LogNote("module [{0}] reloaded, {1}", addon.m_Name, addon.m_Time.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
