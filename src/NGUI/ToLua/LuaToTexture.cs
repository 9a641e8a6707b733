using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes UITexture to scripts as "Texture", and GetTexture, which finds one on an object or on
	/// one of its children.
	/// </summary>
	public class LuaToTexture
	{
		const string TypeOfTexture = "Texture";

		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<UITexture, Component>(TypeOfTexture))
			{
				LuaRgsHelper.ClassType<UITexture>();
				LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);
				LuaRgsHelper.FunctionX("SetDrawAlpha", LuaToScriptObject.SetDrawAlpha);
				LuaRgsHelper.FunctionX("SetBaseOnWidth", LuaToScriptObject.SetBaseOnWidth);
				LuaRgsHelper.FunctionX("SetBaseOnHeight", LuaToScriptObject.SetBaseOnHeight);
			}
		}

		/// <summary> obj:GetTexture([childName | childIndex]) returns the UITexture on obj or on that child, or nil </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetTexture(IntPtr L)
		{
			LuaRgsHelper.Put(GetChildComponent<UITexture>(L, 2));
			return 1;
		}

		/// <summary>
		/// The T on the object at 1, or on its child named (path) or indexed (from 0) at slot; null
		/// when the child or the component is missing. Any other value at slot means the object.
		/// </summary>
		internal static T GetChildComponent<T>(IntPtr L, int slot) where T : Component
		{
			GameObject go = LuaRgsHelper.GetGameObject(1);
			if (go == null)
				return null;
			Transform t = go.transform;
			switch (LuaDLL.lua_type(L, slot))
			{
			case LuaTypes.LUA_TSTRING:
				t = t.Find(LuaDLL.lua_tostring(L, slot));
				break;
			case LuaTypes.LUA_TNUMBER:
				int i = (int)LuaDLL.lua_tonumber(L, slot);
				t = (i >= 0 && i < t.childCount) ? t.GetChild(i) : null;
				break;
			}
			return t != null ? t.GetComponent<T>() : null;
		}
	}
}
