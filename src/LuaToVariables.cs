using System;
using UnityEngine;
using LuaInterface;

/// <summary>
/// A component bound to a Lua module (moduleName) and to a script-side self: the component's own
/// userdata, held in the registry under m_ref_self, which the module's functions receive as their
/// first argument. Awake binds and calls the module's OnLoad(self); OnDestroy calls its
/// OnDestroy(self) and releases the self.
/// </summary>
public class LuaToVariables : MonoBehaviour
{
	/// <summary>
	/// Stands for "no module": LuaToAddonMgr.CallCheck refuses a module without a registry ref.
	/// </summary>
	static readonly LuaToAddonMgr.AddonStruct NoModule = new LuaToAddonMgr.AddonStruct { m_Ref_Module = LuaToAddon.LUA_NOREF };

	/// <summary>
	/// The module's name in lua/src/module.json, set on the prefab.
	/// </summary>
	public string moduleName;

	/// <summary>
	/// Registry ref of the script-side self; LUA_NOREF until Init binds it. A copy made by Instantiate
	/// gets its own self.
	/// </summary>
	[NonSerialized]
	public int m_ref_self = LuaToAddon.LUA_NOREF;

	protected LuaToAddonMgr.AddonStruct mLuaModule = NoModule;

	void Awake()
	{
		Init();
		CallOnLoadFunction();
	}

	/// <summary>
	/// Binds the module and creates the self once; later calls do nothing. Before the Lua state
	/// exists nothing is bound, so a later call binds.
	/// </summary>
	public void Init()
	{
		if (m_ref_self != LuaToAddon.LUA_NOREF)
			return;
		IntPtr L = LuaToAddonMgr.m_L;
		if (L == IntPtr.Zero || LuaToAddonMgr.mAddons == null)
			return;

		LuaToAddonMgr.AddonStruct m = string.IsNullOrEmpty(moduleName) ? null : LuaToAddonMgr.GetModule(L, moduleName);
		if (m == null)
			FWDebugUtil.LogError("LuaToVariables : no module '{0}' for {1}", moduleName, name);
		mLuaModule = m ?? NoModule;

		int top = LuaDLL.lua_gettop(L);
		LuaToAddonMgr.Weak.RefObject_Push(this, ref m_ref_self);
		LuaDLL.lua_settop(L, top);
	}

	/// <summary>
	/// Calls the module's OnLoad(self), if it has one.
	/// </summary>
	public void CallOnLoadFunction()
	{
		if (m_ref_self < 0)
			return;
		LuaToAddonMgr.CallModuleFunction(mLuaModule, m_ref_self, LuaToAddonMgr.m_ref_OnLoad);
	}

	void OnDestroy()
	{
		if (m_ref_self < 0 || LuaToAddonMgr.m_L == IntPtr.Zero)
			return;
		LuaToAddonMgr.CallModuleFunction(mLuaModule, m_ref_self, LuaToAddonMgr.m_ref_OnDestroy);
		LuaToAddonMgr.Weak.RefObject_Unref(m_ref_self);
		m_ref_self = LuaToAddon.LUA_NOREF;
	}
}
