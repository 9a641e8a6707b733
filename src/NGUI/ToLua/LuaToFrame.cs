/*
 * Exposes LuaCSFrame components to Lua as the "LuaCSFrame" class. Scripts can subscribe a frame to
 * named NGUI events, show or hide it, and read or set its strata and level. Each callback first
 * checks that slot 1 holds a LuaCSFrame and raises a Lua error otherwise. Event subscriptions are
 * passed to M5UI2DParent as (event name, frame) pairs through BindEventAndFrame and
 * RemoveEventAndFrame. Strata crosses to Lua as an NGUIFrameStrata member name, while LuaCSFrame
 * takes and returns it as an int.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	public class LuaToFrame
	{
		const string TypeOfLuaCSFrame = "LuaCSFrame";
		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<LuaCSFrame, Component>(TypeOfLuaCSFrame))
			{
				LuaRgsHelper.FunctionX("RegisterEvent", RegisterEvent);
				LuaRgsHelper.FunctionX("UnregisterEvent", UnregisterEvent);

				LuaRgsHelper.FunctionX("GetName", LuaToScriptObject.GetName);
				LuaRgsHelper.FunctionX("GetFrameStrata", GetFrameStrata);
				LuaRgsHelper.FunctionX("SetFrameStrata", SetFrameStrata);
				LuaRgsHelper.FunctionX("SetFrameLevel", SetFrameLevel);
				LuaRgsHelper.FunctionX("GetFrameLevel", GetFrameLevel);
				LuaRgsHelper.FunctionX("Hide", Hide);
				LuaRgsHelper.FunctionX("Show", Show);
				LuaRgsHelper.FunctionX("IsShown", IsFrameShown);
			}
		}

        #region NGUI Window Event
		// 注册ngui window时间
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int RegisterEvent(IntPtr L)
		{
			// The argument check asks for two values, the frame and the event name; the name is
			// passed to M5UI2DParent exactly as given.
			LuaRgsHelper.luaL_argcheck(L, 2, "Usage: RegisterEvent(\"event\")");
			if (LuaScriptMgr.CheckTypes(L, 1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				string eventName = LuaRgsHelper.Get<string>(2);

				M5UI2DParent.BindEventAndFrame(eventName, frame);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:RegisterEvent");
			}
			return 0;
		}
		// 取消
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int UnregisterEvent(IntPtr L)
		{
			// Mirrors RegisterEvent; the frame and name given here are handed to
			// RemoveEventAndFrame with no further checks.
			LuaRgsHelper.luaL_argcheck(L, 2, "Usage: UnregisterEvent(\"event\")");
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				string eventName = LuaRgsHelper.Get<string>(2);

				M5UI2DParent.RemoveEventAndFrame(eventName, frame);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:UnregisterEvent");
			}
			return 0;
		}
        #endregion

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int IsFrameShown(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L, 1, "Usage: IsShown()");
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				LuaCSFrame frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				// Visibility is read as the negation of the frame's BACKGROUND flag, not from the
				// GameObject's active state.
				bool isShown = !frame.BACKGROUND;
				LuaRgsHelper.Put(isShown);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:Hide");
				// After the error call, false is pushed so the function still returns its one
				// declared result.
				LuaRgsHelper.Put(false);
			}
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int Hide(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L, 1, "Usage: Hide()");
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				// Hiding is done through BringToBack; the frame object itself is neither
				// deactivated nor destroyed here.
				frame.BringToBack();
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:Hide");
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Show(IntPtr L)
		{
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				// The optional second argument becomes the BringToFront timer; without it 0 is
				// used, so frame:Show() behaves like frame:Show(0).
				if (LuaRgsHelper.IsArg(2))
				{
					float timer = LuaRgsHelper.Get<float>(2);
					frame.BringToFront(timer);
				}
				else
				{
					frame.BringToFront(0);
				}
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:Show");
			}
			return 0;
		}

		/// <summary>
		/// 获取窗口层次关系
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetFrameStrata(IntPtr L)
		{
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				int strata = frame.GetFrameStrata();
				// The stored int is turned back into its NGUIFrameStrata member name; a value that
				// matches no member comes out as its number in text form.
				LuaRgsHelper.Put(Enum.ToObject(typeof(NGUIFrameStrata), strata).ToString());
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:GetFrameStrata");
				LuaDLL.lua_pushnil(L);
			}
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetFrameStrata(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetFrameStrata(\"Strata\")");
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				string strataName  = LuaRgsHelper.Get<string>(2);
				// Enum.Parse is case-sensitive here, so the name must match a member exactly. A
				// numeric string also parses. An unknown name throws ArgumentException rather than
				// raising a Lua error.
				int strata = (int)Enum.Parse(typeof(NGUIFrameStrata), strataName, false);
				frame.SetFrameStrata(strata);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:SetFrameStrata");
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetFrameLevel(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetFrameLevel(\"frameLevel\")");
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				// The level is read as an int and passed to SetFrameLevel without a range check.
				int level = LuaRgsHelper.Get<int>(2);
				frame.SetFrameLevel(level);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:SetFrameLevel");
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetFrameLevel(IntPtr L)
		{
			if (LuaRgsHelper.CheckTypes(1, typeof(LuaCSFrame)))
			{
				var frame = LuaRgsHelper.Get<LuaCSFrame>(1);
				int level = frame.GetFrameLevel();
				LuaRgsHelper.Put(level);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: Frame:GetFrameLevel");
				// On a type mismatch, 0 is pushed so one result is still returned.
				LuaDLL.lua_pushinteger(L, 0);
			}
			return 1;
		}
	}
}
