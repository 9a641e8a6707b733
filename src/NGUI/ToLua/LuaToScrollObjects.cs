/*
 * Binds the M3UIScrollObjects component to Lua as the class ScrollObjects. Each callback takes the
 * component from slot 1 through Self, which raises a Lua error naming the member when it is null.
 * It then forwards the call, with arguments from slot 2 on or the assigned handler from slot 3,
 * and returns how many values it pushed.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes M3UIScrollObjects to scripts as "ScrollObjects": Init, RepositionNow, ResetPosition,
	/// ScrollPosition, SetDragSvGap, the read-only basedOnPos and the onDragWithinBounds handler.
	/// </summary>
	public class LuaToScrollObjects
	{
		const string TypeOfScrollObjects = "ScrollObjects";

		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<M3UIScrollObjects, Component>(TypeOfScrollObjects))
			{
				LuaRgsHelper.ClassType<M3UIScrollObjects>();
				LuaRgsHelper.FunctionX("Init", Init);
				LuaRgsHelper.FunctionX("RepositionNow", RepositionNow);
				LuaRgsHelper.FunctionX("ResetPosition", ResetPosition);
				LuaRgsHelper.FunctionX("ScrollPosition", ScrollPosition);
				LuaRgsHelper.FunctionX("SetDragSvGap", SetDragSvGap);
				// basedOnPos is registered with no setter, and onDragWithinBounds with no getter.
				LuaRgsHelper.PropertyX("basedOnPos", get_basedOnPos, null);
				LuaRgsHelper.PropertyX("onDragWithinBounds", null, set_onDragWithinBounds);
			}
		}

		static M3UIScrollObjects Self(IntPtr L, string member)
		{
			M3UIScrollObjects comp = LuaRgsHelper.Get<M3UIScrollObjects>(1);
			if (comp == null)
				LuaDLL.luaL_error(L, "invalid arguments to method: ScrollObjects." + member);
			return comp;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Init(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "Init");
			if (comp != null)
				comp.Init();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int RepositionNow(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "RepositionNow");
			if (comp != null)
				comp.RepositionNow();
			return 0;
		}

		/// <summary> so:ResetPosition([restrict]) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int ResetPosition(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "ResetPosition");
			if (comp != null)
				comp.ResetPosition(LuaRgsHelper.IsArg(2) && LuaRgsHelper.Get<bool>(2));
			return 0;
		}

		/// <summary> so:ScrollPosition(restrict, yRel) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int ScrollPosition(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "ScrollPosition");
			if (comp != null)
				comp.ScrollPosition(LuaRgsHelper.Get<bool>(2), LuaRgsHelper.Get<int>(3));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetDragSvGap(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "SetDragSvGap");
			if (comp != null)
				comp.SetDragSvGap(LuaRgsHelper.Get<float>(2));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_basedOnPos(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "basedOnPos");
			if (comp == null)
				return 0;
			// Unlike the other getters, this one pushes through LuaScriptMgr.Push with the state
			// rather than through LuaRgsHelper.Put.
			LuaScriptMgr.Push(L, comp.basedOnPos);
			return 1;
		}

		/// <summary> so.onDragWithinBounds = function() end (nil removes it) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_onDragWithinBounds(IntPtr L)
		{
			M3UIScrollObjects comp = Self(L, "onDragWithinBounds");
			if (comp == null)
				return 0;
			// The old handler's LuaFunction is disposed only when the delegate came from
			// MakeDelegateV. Slot 3 then gives either a new wrapper, whose Invoke takes no
			// arguments, or null, which clears the handler.
			LuaRgsHelper.ConvertionDelegateV old = comp.onDragWithinBounds != null ? comp.onDragWithinBounds.Target as LuaRgsHelper.ConvertionDelegateV : null;
			if (old != null)
				old.m_function.Dispose();
			LuaFunction func = LuaRgsHelper.Get<LuaFunction>(3);
			comp.onDragWithinBounds = func != null ? LuaRgsHelper.MakeDelegateV(func).Invoke : (M3UIScrollObjects.OnDragWithinBounds)null;
			return 0;
		}
	}
}
