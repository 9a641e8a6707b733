using System;
using UnityEngine;
using LuaInterface;
using DG.Tweening;
using DG.Tweening.NGUI;

/// <summary>
/// Layers a frame belongs to, lowest first; scripts name them in SetFrameStrata.
/// </summary>
public enum NGUIFrameStrata
{
	BACKGROUND,
	LOW,
	MEDIUM,
	HIGH,
	DIALOG,
	FULLSCREEN,
	FULLSCREEN_DIALOG,
	TOOLTIP,
}

/// <summary>
/// A Lua-scripted window on the root of a frame prefab (see M5UI2DParent.GetOrCreateFrame). Hidden
/// frames (BringToBack) are inactive and remember when they were hidden; shown frames
/// (BringToFront) draw their panel at depth strata * LevelsPerStrata + level and may fade in. Events
/// bound in M5UI2DParent reach the module's OnEvent(self, eventName, args...).
/// </summary>
public class LuaCSFrame : LuaToVariables
{
	const int LevelsPerStrata = 1000;

	public NGUIFrameStrata frameStrata = NGUIFrameStrata.MEDIUM;
	public int frameLevel = 0;

	bool mBackground;
	int mFadeTime;
	UIPanel mPanel;

	/// <summary>
	/// True only when the last GetOrCreateFrame instantiated this frame.
	/// </summary>
	public bool BeCreate { get; set; }

	public bool BACKGROUND
	{
		get { return mBackground; }
	}

	UIPanel panel
	{
		get
		{
			if (mPanel == null)
				mPanel = GetComponent<UIPanel>();
			return mPanel;
		}
	}

	/// <summary>
	/// peltatro.GetCurTime() when the frame was last hidden; a shown frame is not fading out and
	/// sorts after every hidden one (M5UI2DParent.gc looks at the first).
	/// </summary>
	public int GetFadeTime()
	{
		return mFadeTime;
	}

	public void BringToBack()
	{
		mBackground = true;
		mFadeTime = peltatro.GetCurTime();
		if (panel != null)
			DOTween.Kill(panel);
		NGUITools.SetActive(gameObject, false);
	}

	/// <summary>
	/// Shows the frame on top of its strata and level; a positive timer fades it in over that many
	/// seconds.
	/// </summary>
	public void BringToFront(float timer)
	{
		mBackground = false;
		mFadeTime = int.MaxValue;
		NGUITools.SetActive(gameObject, true);
		UIPanel p = panel;
		if (p == null)
			return;
		ApplyDepth();
		DOTween.Kill(p);
		if (timer > 0f)
		{
			p.alpha = 0f;
			p.DOPanelFade(1f, timer).SetTarget(p);
		}
		else
		{
			p.alpha = 1f;
		}
	}

	/// <summary>
	/// Called just before the GameObject is destroyed: a running fade stops and the frame is left
	/// faded out.
	/// </summary>
	public void DOFadeInDestroy()
	{
		UIPanel p = panel;
		if (p == null)
			return;
		DOTween.Kill(p);
		p.alpha = 0f;
	}

	public int GetFrameStrata()
	{
		return (int)frameStrata;
	}

	public void SetFrameStrata(int strata)
	{
		frameStrata = (NGUIFrameStrata)strata;
		ApplyDepth();
	}

	public int GetFrameLevel()
	{
		return frameLevel;
	}

	public void SetFrameLevel(int level)
	{
		frameLevel = level;
		ApplyDepth();
	}

	void ApplyDepth()
	{
		if (panel != null)
			panel.depth = (int)frameStrata * LevelsPerStrata + frameLevel;
	}

	/// <summary>
	/// Calls the module's OnEvent(self, eventName, args...), if it has one.
	/// </summary>
	public void CallOnEvent(string eventName, object[] args)
	{
		if (m_ref_self < 0 || !LuaToAddonMgr.CallCheck(mLuaModule, LuaToAddonMgr.m_ref_OnEvent))
			return;
		IntPtr L = LuaToAddonMgr.m_L;
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m_ref_self);
		LuaDLL.lua_pushstring(L, eventName);
		int n = LuaToAddonMgr.ReadyCall(args);
		LuaToAddonMgr.CallFunction(n + 2, 0);
	}
}
