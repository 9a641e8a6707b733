using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes UISlider to scripts as "Slider" with its value, and GetSlider, which finds one on an
	/// object or on one of its children.
	/// </summary>
	public class LuaToSlider
	{
		const string TypeOfSlider = "Slider";

		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<UISlider, Component>(TypeOfSlider))
			{
				LuaRgsHelper.ClassType<UISlider>();
				LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);
				LuaRgsHelper.PropertyX("value", get_Value, set_Value);
			}
		}

		/// <summary> obj:GO_GetNGUISlider([childName | childIndex]) returns the UISlider on obj or on that child, or nil </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetSlider(IntPtr L)
		{
			LuaRgsHelper.Put(LuaToTexture.GetChildComponent<UISlider>(L, 2));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_Value(IntPtr L)
		{
			UISlider slider = LuaRgsHelper.Get<UISlider>(1);
			if (slider == null)
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Slider.value");
				LuaRgsHelper.PutNil();
				return 1;
			}
			LuaRgsHelper.Put(slider.value);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_Value(IntPtr L)
		{
			UISlider slider = LuaRgsHelper.Get<UISlider>(1);
			if (slider == null)
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Slider.value");
				return 0;
			}
			// Property setters receive (object, key, value).
			slider.value = LuaRgsHelper.Get<float>(3);
			return 0;
		}
	}
}
