/*
 * Binds the M3UIScrollView component to Lua as the class ScrollView, with the same guard on slot 1
 * as the other bindings. Arguments come from slot 2, and the assigned property value comes from
 * slot 3.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes M3UIScrollView to scripts as "ScrollView": Scroll, RestrictWithinBounds and
	/// momentumAmount.
	/// </summary>
	public class LuaToScrollView
	{
		const string TypeOfScrollView = "ScrollView";

		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<M3UIScrollView, Component>(TypeOfScrollView))
			{
				LuaRgsHelper.ClassType<M3UIScrollView>();
				LuaRgsHelper.FunctionX("Scroll", Scroll);
				LuaRgsHelper.FunctionX("RestrictWithinBounds", RestrictWithinBounds);
				LuaRgsHelper.PropertyX("momentumAmount", get_momentumAmount, set_momentumAmount);
			}
		}

		static M3UIScrollView Self(IntPtr L, string member)
		{
			M3UIScrollView comp = LuaRgsHelper.Get<M3UIScrollView>(1);
			if (comp == null)
				LuaDLL.luaL_error(L, "invalid arguments to method: ScrollView." + member);
			return comp;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Scroll(IntPtr L)
		{
			M3UIScrollView comp = Self(L, "Scroll");
			if (comp != null)
				comp.Scroll(LuaRgsHelper.Get<float>(2));
			return 0;
		}

		/// <summary> sv:RestrictWithinBounds([instant]) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int RestrictWithinBounds(IntPtr L)
		{
			M3UIScrollView comp = Self(L, "RestrictWithinBounds");
			if (comp != null)
				comp.RestrictWithinBounds(LuaRgsHelper.IsArg(2) && LuaRgsHelper.Get<bool>(2));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_momentumAmount(IntPtr L)
		{
			M3UIScrollView comp = Self(L, "momentumAmount");
			if (comp == null)
				return 0;
			LuaRgsHelper.Put(comp.momentumAmount);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_momentumAmount(IntPtr L)
		{
			M3UIScrollView comp = Self(L, "momentumAmount");
			if (comp != null)
				comp.momentumAmount = LuaRgsHelper.Get<float>(3);
			return 0;
		}
	}
}
