/*
 * Binds NGUI's UILabel to Lua as the "FontString" class. Register installs its methods and a text
 * property. Each callback checks the argument types on the Lua stack, reads them through
 * LuaRgsHelper, and then changes or reads the label. It returns the number of values it pushed,
 * and bad arguments go to luaL_error. GetFontString is not registered here: it finds a UILabel on
 * a GameObject, or on a child chosen by name or index, and pushes it.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	public class LuaToFontString
	{
		const string TypeOfFontString = "FontString";

		public static void Register(IntPtr L)
		{
			// UILabel is registered with Component as its base type, and the member calls below
			// are made while this registration object is alive.
			using (LuaRgsHelper.RgsObject o = LuaRgsHelper.RgsClass<UILabel, Component>(TypeOfFontString))
			{
				// SetVisible, SetPosition and GetPosition reuse the generic callbacks of other
				// binders rather than label-specific code.
				LuaRgsHelper.FunctionX("SetVisible", LuaToScriptObject.SetVisible);

				LuaRgsHelper.FunctionX("SetTextHeight", SetTextHeight);
				LuaRgsHelper.FunctionX("SetBitmapFont", SetBitmapFont);
				LuaRgsHelper.FunctionX("SetPosition", LuaToGameObject.GO_SetPosition);
				LuaRgsHelper.FunctionX("GetPosition", LuaToGameObject.GO_GetPosition);
	
				LuaRgsHelper.FunctionX("SetTextColor", SetTextColor);
				LuaRgsHelper.FunctionX("GetLeftPad", GetLeftPad);
	
				LuaRgsHelper.PropertyX("text", get_Text, set_Text);
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int SetBitmapFont(IntPtr L)
		{
			if (LuaScriptMgr.CheckTypes(L, 1, typeof(UILabel), typeof(GameObject)))
			{
				var fs = LuaRgsHelper.Get<UILabel>(1);
				GameObject fontgo = LuaRgsHelper.GetGameObject(2);
				// If the second object has no UIFont, the call does nothing and raises no error,
				// and the label keeps its current font.
				var font = GCOptimize.X_GetComponent<UIFont> (fontgo);
				if (null != font)
				{
					fs.bitmapFont = font;
				}
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: FontString:SetBitmapFont");
			}

			return 0;
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetTextHeight(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L, 2, "Usage: SetTextHeight(\"fontHeight\")");
			if (LuaScriptMgr.CheckTypes(L, 1, typeof(UILabel), typeof(Single)))
			{
				var fs = LuaRgsHelper.Get<UILabel>(1);
				float fontHeight = LuaRgsHelper.Get<float>(2);
				// The height is floored to NGUI's integer font size, so 13.9 becomes 13 and -0.5
				// becomes -1.
				fs.fontSize = Mathf.FloorToInt(fontHeight);	
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: FontString:SetTextHeight");
			}
			return 0;
		}

		/// <summary> 设置文字颜色 Frame:SetTextColor(SimpleFontString ,text) </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetTextColor(IntPtr L)
		{
			LuaRgsHelper.luaL_argcheck(L,2, "Usage: SetTextColor(\"textColor\")");
			if (LuaScriptMgr.CheckTypes(L, 1, typeof(UILabel), typeof(Color)))
			{
				var fs = LuaRgsHelper.Get<UILabel>(1);
				fs.color = LuaScriptMgr.GetColor(L, 2);	
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: FontString:SetTextColor");
			}
			return 0;
		}

		/// <summary> 获取左偏移量 Frame:GetLeftPad(SimpleFontString)  返回左偏移量</summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetLeftPad(IntPtr L)
		{
			if (LuaScriptMgr.CheckTypes(L, 1, typeof(UILabel)))
			{
				var fs = LuaRgsHelper.Get<UILabel>(1);
				// The pad is half the label width using integer division, so a width of 101 gives
				// 50.
				LuaRgsHelper.Put(fs.width / 2);
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: FontString:GetLeftPad");
				// After the error call, 0 is pushed so that the declared single result is still on
				// the stack.
				LuaRgsHelper.Put(0);
			}
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int set_Text(IntPtr L)
		{
			var fs = LuaRgsHelper.Get<UILabel>(1);
			if (fs == null)
			{
				// A table in slot 1 that is not a label is reported as an unknown member; anything
				// else is reported as indexing nil.
				if (LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TTABLE)
				{
					LuaDLL.luaL_error(L, "Unknown member name text");
				}
				else
				{
					LuaDLL.luaL_error(L, "Attempt to index text on a nil value");
				}
			}
			else
			{
				// The new value is read from slot 3; slot 2 is not read here.
				fs.text = LuaRgsHelper.Get<string>(3);
			}

			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int get_Text(IntPtr L)
		{
			var fs = LuaRgsHelper.Get<UILabel>(1);
			if (fs == null)
			{
				LuaDLL.luaL_error(L, "Attempt to index text on a nil value");
			}
			LuaRgsHelper.Put(fs.text);
			return 1;
		}

		/// <summary> 获取文字组件 Frame:GetFontString(Component, "fontname / childIndex") 返回SimpleFontString userdata</summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetFontString(IntPtr L)
		{
			GameObject thisGO = LuaRgsHelper.GetGameObject(1);
			// Argument 2 selects the child by name or by index; any other type keeps the object
			// itself, and no object goes straight to the check below.
			switch (thisGO == null ? LuaTypes.LUA_TNONE : LuaDLL.lua_type(L, 2))
			{
			case LuaTypes.LUA_TSTRING:
				{
					string name = LuaDLL.lua_tostring(L, 2);
					// Transform.Find searches the children and also accepts a slash-separated
					// path; a missing child yields nil rather than an error.
					Transform child = thisGO.transform.Find(name);
					if (child == null)
					{
						LuaRgsHelper.PutNil();
						return 1;
					}
					thisGO = child.gameObject;
				}
				break;
			case LuaTypes.LUA_TNUMBER:
				{
					// Fractional indices are truncated toward zero, so 2.7 selects child 2; an
					// index outside 0 to childCount-1 returns nil.
					int childIndex = (int)LuaDLL.lua_tonumber(L, 2);
					Transform parentTransform = thisGO.transform;
					if (childIndex < 0 || childIndex >= parentTransform.childCount)
					{
						LuaRgsHelper.PutNil();
						return 1;
					}
					Transform child = parentTransform.GetChild(childIndex);
					thisGO = child.gameObject;
				}
				break;
			}

			if (thisGO == null)
			{
				LuaDLL.luaL_error(L, "Cann't find text arguments: Component:GetFontString");
				LuaRgsHelper.PutNil();
			}
			else
			{
                UILabel label = GCOptimize.X_GetComponent<UILabel>(thisGO);
				// The chosen object may have no label; whatever GetComponent returns is pushed as
				// the single result.
				LuaScriptMgr.Push(L, label);
			}
			return 1;
		}
	}
}
