using System;
using LuaInterface;

/// <summary>
/// A Lua table held in the registry of LuaToAddonMgr.m_L by a reference (LuaRgsHelper.GetTable).
/// </summary>
public class LuaRgsTableX
{
	private int mRef;

	public LuaRgsTableX(int registryRef)
	{
		mRef = registryRef;
	}

	/// <summary>
	/// Pushes the table onto the current state's stack.
	/// </summary>
	public void Push()
	{
		LuaDLL.lua_rawgeti(LuaToAddonMgr.m_L, LuaIndexes.LUA_REGISTRYINDEX, mRef);
	}
}
