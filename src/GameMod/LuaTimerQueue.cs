using System;
using LuaInterface;
using UnityEngine;

namespace GameMod
{
	/// <summary>
	/// A Lua table that belongs to one GameObject, where scripts keep that object's timers
	/// (Privedex._Internal_GetTimerQueue gives it). It is made in Awake, so it exists right after
	/// AddComponent, and released with the object.
	/// </summary>
	public class LuaTimerQueue : MonoBehaviour
	{
		public LuaTable table;

		void Awake()
		{
			IntPtr L = LuaToAddonMgr.m_L;
			LuaDLL.lua_newtable(L);
			table = LuaToAddonMgr.mTranslator.getTable(L, -1);
			LuaDLL.lua_pop(L, 1);
		}

		void OnDestroy()
		{
			if (table != null)
			{
				table.Dispose();
				table = null;
			}
		}
	}
}
