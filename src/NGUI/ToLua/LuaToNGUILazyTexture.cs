using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes NGUILazyTexture to scripts as "LazyTexture" (with the Texture functions), and
	/// SetNGUIGrayscale.
	/// </summary>
	public class LuaToNGUILazyTexture
	{
		const string TypeOfLazyTexture = "LazyTexture";

		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<NGUILazyTexture, UITexture>(TypeOfLazyTexture))
			{
				LuaRgsHelper.ClassType<NGUILazyTexture>();
				LuaRgsHelper.FunctionX("SetGrayscale", SetNGUIGrayscale);
			}
		}

		/// <summary> obj:GO_SetNGUIGrayscale(bool [, childName | childIndex]) draws the NGUILazyTexture on obj or on that child in grey or in colour </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int SetNGUIGrayscale(IntPtr L)
		{
			NGUILazyTexture tex = LuaToTexture.GetChildComponent<NGUILazyTexture>(L, 3);
			if (tex == null)
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: GO_SetNGUIGrayscale");
				return 0;
			}
			tex.grayscale = LuaRgsHelper.Get<bool>(2);
			return 0;
		}
	}
}
