using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// obj:GO_NGUIClickEnable([childName | childIndex]) and GO_NGUIClickDisable: turn on or off the
	/// collider through which the object (or that child) takes touches.
	/// </summary>
	public class LuaToInteractable
	{
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int Enable(IntPtr L)
		{
			return SetClickable(L, true);
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int Disable(IntPtr L)
		{
			return SetClickable(L, false);
		}

		static int SetClickable(IntPtr L, bool on)
		{
			Collider collider = LuaToTexture.GetChildComponent<Collider>(L, 2);
			if (collider == null)
			{
				LuaDLL.luaL_error(L, "no collider to method: GameObject:GO_NGUIClick" + (on ? "Enable" : "Disable"));
				return 0;
			}
			collider.enabled = on;
			return 0;
		}
	}
}
