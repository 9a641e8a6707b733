/*
 * Scroll-list item that tells its Lua module to redraw at most once per frame after gid changes or
 * ResetItem is called, calling OnScrollChanged with the m_ref_self registry value as argument.
 */
using UnityEngine;

public class ScrollSurface : LuaToVariables
{
	private int index;

	private void Awake()
	{
		Init();
		CallOnLoadFunction();
	}

	public bool changed
	{
		get;
		private set;
	}

	public int gid
	{
		get
		{
			return index;
		}
		set
		{
			// Set when gid really changes; a pending change (e.g. from ResetItem) stays set.
			changed |= index != value;
			index = value;
		}
	}

	public void ResetItem()
	{
		changed = true;
	}

	private void LateUpdate()
	{
		if(!changed)
			return;

		// Cleared before the call, so a missing or failing OnScrollChanged is not retried every
		// frame.
		changed = false;
		var L = LuaToAddonMgr.m_L;
		if (!LuaToAddonMgr.CallCheck(mLuaModule, LuaToAddonMgr.m_ref_OnScrollChanged))
			return;
		LuaInterface.LuaDLL.lua_rawgeti(L, LuaInterface.LuaIndexes.LUA_REGISTRYINDEX, m_ref_self);
		LuaToAddonMgr.CallFunction(1, 0);
	}
}
