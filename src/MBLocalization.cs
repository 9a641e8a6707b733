using System;
using System.Collections.Generic;
using LuaInterface;

/// <summary>
/// Texts by language. A text file holds one text a line as "id=text": the id is what comes before
/// the first '=', the text is the rest, with "\n" standing for a line break; blank lines and lines
/// starting with '#' are skipped. The update texts in vers-config.xpq3 and the game's language files
/// have this form; a language file is the asset l10n/&lt;language&gt;/text/&lt;file&gt;.txt
/// (MakeLangAssetUri), the language being "zh_cn" or "en_us" until scripts choose one
/// (Privedex.CONST.SetL10nName).
/// </summary>
public class MBLocalization
{
	public class TextInfo
	{
		public string id;
		public string text;
	}

	public static MBLocalization instance { get; private set; }

	public string l10nName;

	public static void Init()
	{
		if (instance == null)
			instance = new MBLocalization { l10nName = peltatro.GetCurLang() };
	}

	/// <summary>
	/// Switches to the language whose files MakeLangAssetUri names from now on.
	/// </summary>
	public void RetryLoad(string name)
	{
		FWDebugUtil.LogNote("[MBLocalization] language {0}", name);
		l10nName = name;
	}

	public static string MakeLangAssetUri(string file)
	{
		string lang = instance != null ? instance.l10nName : peltatro.GetCurLang();
		return "l10n/" + lang + "/text/" + file;
	}

	/// <summary>
	/// Reads the text file path (an asset name, ".txt" added) and pushes a table of id to text onto
	/// the Lua stack. A missing file gives false, with nothing pushed.
	/// </summary>
	public static bool LoadLuaTextFile(string path)
	{
		string raw = Waste.AssetBundleManager.ABLoadText(path, ".txt");
		if (raw == null)
		{
			FWDebugUtil.LogError("[MBLocalization] no text file {0}", path);
			return false;
		}
		IntPtr L = LuaToAddonMgr.m_L;
		LuaDLL.lua_newtable(L);
		foreach (TextInfo t in Parse(raw))
		{
			LuaDLL.lua_pushstring(L, t.text);
			LuaDLL.lua_setfield(L, -2, t.id);
		}
		return true;
	}

	/// <summary>
	/// The default texts, each replaced by the override's text of the same id, then the override's
	/// other texts. Either text may be null.
	/// </summary>
	public static TextInfo[] LoadTexts(string defaultText, string overrideText)
	{
		List<TextInfo> texts = Parse(defaultText);
		foreach (TextInfo t in Parse(overrideText))
		{
			int at = texts.FindIndex(x => x.id == t.id);
			if (at >= 0)
				texts[at] = t;
			else
				texts.Add(t);
		}
		return texts.ToArray();
	}

	/// <summary>
	/// The text of id, or null when there is none.
	/// </summary>
	public static string Find(TextInfo[] texts, string id)
	{
		if (texts == null)
			return null;
		TextInfo t = Array.Find(texts, x => x.id == id);
		return t != null ? t.text : null;
	}

	static List<TextInfo> Parse(string raw)
	{
		List<TextInfo> texts = new List<TextInfo>();
		if (raw == null)
			return texts;
		foreach (string line in raw.TrimStart('\uFEFF').Split('\n'))
		{
			string s = line.TrimEnd('\r');
			int eq = s.IndexOf('=');
			if (s.StartsWith("#") || eq <= 0)
				continue;
			texts.Add(new TextInfo { id = s.Substring(0, eq).Trim(), text = s.Substring(eq + 1).Replace("\\n", "\n") });
		}
		return texts;
	}
}
