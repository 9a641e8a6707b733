/*
 * Binds the M3UIScrollEndless component to Lua as the class ScrollEndless. Register builds the
 * class table once per state. After that, each static callback takes the component from stack slot
 * 1 through Self, forwards the call and returns how many values it pushed. Self raises a Lua error
 * naming the member when slot 1 gives no component, and each callback still tests for null. Method
 * arguments start at slot 2, while property setters read the new value from slot 3.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	/// <summary>
	/// Exposes M3UIScrollEndless to scripts as "ScrollEndless": ForceAwake, Init, SetCapacity,
	/// ResetPosition, SetDragScroll, SetDragMomentum, SetCenterOnIndex, GetTab, and the properties
	/// centerOnChild, GapOnSurf, Capa, disableDragIfNoPaged and onDragingPage (a handler taking the
	/// centred item index).
	/// </summary>
	public class LuaToScrollEndless
	{
		/// <summary>
		/// Self also puts this name in front of the member name in the error text it raises.
		/// </summary>
		const string TypeOfScrollEndless = "ScrollEndless";

		public static void Register(IntPtr L)
		{
			// FunctionX and PropertyX take no class argument, so every registration stays inside
			// this using block that RgsClass opens for ScrollEndless.
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<M3UIScrollEndless, Component>(TypeOfScrollEndless))
			{
				LuaRgsHelper.ClassType<M3UIScrollEndless>();
				LuaRgsHelper.FunctionX("ForceAwake", ForceAwake);
				LuaRgsHelper.FunctionX("Init", Init);
				LuaRgsHelper.FunctionX("SetCapacity", SetCapacity);
				LuaRgsHelper.FunctionX("ResetPosition", ResetPosition);
				LuaRgsHelper.FunctionX("SetDragScroll", SetDragScroll);
				LuaRgsHelper.FunctionX("SetDragMomentum", SetDragMomentum);
				LuaRgsHelper.FunctionX("SetCenterOnIndex", SetCenterOnIndex);
				LuaRgsHelper.FunctionX("GetTab", GetTab);
				LuaRgsHelper.PropertyX("centerOnChild", get_centerOnChild, set_centerOnChild);
				LuaRgsHelper.PropertyX("GapOnSurf", get_GapOnSurf, set_GapOnSurf);
				// Capa and disableDragIfNoPaged are registered with no setter, and onDragingPage
				// with no getter.
				LuaRgsHelper.PropertyX("Capa", get_Capa, null);
				LuaRgsHelper.PropertyX("disableDragIfNoPaged", get_disableDragIfNoPaged, null);
				LuaRgsHelper.PropertyX("onDragingPage", null, set_onDragingPage);
			}
		}

		static M3UIScrollEndless Self(IntPtr L, string member)
		{
			// For a colon call such as se:Init(), slot 1 holds se. When Get gives null, the error
			// for that call reads 'invalid arguments to method: ScrollEndless.Init'.
			M3UIScrollEndless comp = LuaRgsHelper.Get<M3UIScrollEndless>(1);
			if (comp == null)
				LuaDLL.luaL_error(L, "invalid arguments to method: ScrollEndless." + member);
			return comp;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int ForceAwake(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "ForceAwake");
			if (comp != null)
				comp.ForceAwake();
			// Returning 0 means the Lua call gives back no values.
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Init(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "Init");
			if (comp != null)
				comp.Init();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetCapacity(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "SetCapacity");
			if (comp != null)
				comp.SetCapacity(LuaRgsHelper.Get<int>(2));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int ResetPosition(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "ResetPosition");
			if (comp != null)
				comp.ResetPosition();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetDragScroll(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "SetDragScroll");
			if (comp != null)
				comp.SetDragScroll(LuaRgsHelper.Get<float>(2));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetDragMomentum(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "SetDragMomentum");
			if (comp != null)
				comp.SetDragMomentum(LuaRgsHelper.Get<float>(2));
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetCenterOnIndex(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "SetCenterOnIndex");
			if (comp != null)
				comp.SetCenterOnIndex(LuaRgsHelper.Get<int>(2));
			return 0;
		}

		/// <summary> se:GetTab() returns the slots (ScrollSurface array, indexed from 0) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetTab(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "GetTab");
			if (comp == null)
				return 0;
			// The array is pushed as one value, and the 1 returned tells Lua there is one result.
			// A null component pushes nothing, so the call gives no value.
			LuaScriptMgr.PushVarObject(L, comp.GetTab());
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_centerOnChild(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "centerOnChild");
			if (comp == null)
				return 0;
			// Put pushes the value, and the 1 returned makes it the value the script reads.
			LuaRgsHelper.Put(comp.centerOnChild);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_centerOnChild(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "centerOnChild");
			if (comp != null)
				comp.centerOnChild = LuaRgsHelper.Get<bool>(3);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_GapOnSurf(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "GapOnSurf");
			if (comp == null)
				return 0;
			LuaRgsHelper.Put(comp.GapOnSurf);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_GapOnSurf(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "GapOnSurf");
			if (comp != null)
				comp.GapOnSurf = LuaRgsHelper.Get<int>(3);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_Capa(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "Capa");
			if (comp == null)
				return 0;
			LuaRgsHelper.Put(comp.Capa);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_disableDragIfNoPaged(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "disableDragIfNoPaged");
			if (comp == null)
				return 0;
			LuaRgsHelper.Put(comp.disableDragIfNoPaged);
			return 1;
		}

		/// <summary> se.onDragingPage = function(itemIndex) end (nil removes it) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_onDragingPage(IntPtr L)
		{
			M3UIScrollEndless comp = Self(L, "onDragingPage");
			if (comp == null)
				return 0;
			// Only a handler built by MakeDelegateV has the ConvertionDelegateV wrapper as its
			// Target. That wrapper's LuaFunction is disposed before the handler is dropped, while
			// a handler set from C# is replaced without any disposal.
			LuaRgsHelper.ConvertionDelegateV<int> old = comp.onDragingPage != null ? comp.onDragingPage.Target as LuaRgsHelper.ConvertionDelegateV<int> : null;
			if (old != null)
				old.m_function.Dispose();
			LuaFunction func = LuaRgsHelper.Get<LuaFunction>(3);
			// A null function from slot 3, as for nil, clears the handler. Otherwise the new
			// wrapper's Invoke becomes the OnDragPageID delegate and passes the int index on to
			// the Lua function.
			comp.onDragingPage = func != null ? LuaRgsHelper.MakeDelegateV<int>(func).Invoke : (M3UIScrollEndless.OnDragPageID)null;
			return 0;
		}
	}
}
