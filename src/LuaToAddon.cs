/*
 * Reads addon manifests as JSON text from asset bundles and flattens them into one list of module
 * descriptions. A manifest is either an array of further manifest paths, each read recursively, or
 * an object that maps each module name to its file list and visibility flag. LoadModules starts
 * from one root manifest. An unreadable or unparsable manifest makes LoadModule return false up
 * the chain, and the modules already collected stay in the list.
 */
using UnityEngine;
using System.Runtime.InteropServices;
using LuaInterface;
using System.Collections.Generic;
using SimpleJSON;

public class LuaToAddon
{
	/// <summary>
	/// These match Lua's own LUA_REFNIL and LUA_NOREF; records use LUA_NOREF for a module whose Lua
	/// table has not been created.
	/// </summary>
	public const int LUA_REFNIL = -1;
	public const int LUA_NOREF = -2;

	[StructLayout(LayoutKind.Sequential)]
	public class AddonMetaData
	{
		public string m_Name;			public string[] m_Files;
		public bool m_IsVisible;
	}

	public static List<AddonMetaData> LoadModules()
	{
		var lst = new List<AddonMetaData>(100);
        LoadModule(lst, null, "lua/src/module");
		return lst;
	}

	private static string getstr(string filePath)
	{
		return Waste.AssetBundleManager.ABLoadText(filePath, ".json");
	}

	private static bool LoadModule(List<AddonMetaData> modules, Dictionary<string, AddonMetaData> dict, string path)
	{
		var json = getstr(path);
		if (json == null)
			return false;

		JSONNode jo = null;
		try
		{
			jo = JSON.Parse(json);
		}
		catch (System.Exception e)
		{
			FWDebugUtil.LogError("bad addon json file {0} : {1}", path, e.ToString());
		}

		if (jo == null)
			return false;

		if(jo.AsArray!=null)
		{
			int len = jo.Count;
			for(int ii=0; ii<len; ++ii)
			{
				var s = jo[ii].Value;
				// A failure in any nested manifest also stops the remaining entries of this array.
				if(! LoadModule(modules, dict, s))
				{
					return false;
				}
			}
		}
		else
		{

			foreach	(var kvp in jo.AsObject)
			{
				// LoadModules passes a null dict, so from there no duplicate check runs; with a
				// dict, a duplicate is logged and then overwritten.
				if (dict != null && dict.ContainsKey(kvp.Key))
				{
					Debugger.LogError("Duplicated addon name {0}", kvp.Key);
				}

				var jm = kvp.Value;
				var files = jm["files"];
				bool visible = jm["visible"].AsBool;
				
				var s = new string[files.Count];
				for (int ii = 0; ii < files.Count; ++ii)
				{
					s[ii] = files[ii].Value;
				}
				var m = new AddonMetaData
				{
					m_Name = kvp.Key,
					m_Files = s,
					m_IsVisible = visible,
				};
				if (dict != null)
					dict[kvp.Key] = m;
				modules.Add(m);
			}
		}
		return true;
	}
}
