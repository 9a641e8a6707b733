/*
 * Registers a global Lua module, named by libName, with functions for several jobs. They create
 * and destroy LuaCSFrame windows, send NGUI events, convert points through the NGUI camera, read
 * touch positions, and capture a UI object to an image file. CreateFrame stores a named frame's
 * registry reference as a field of the module table. After M5UI2DParent destroys a frame,
 * DestroyFrame calls Unref to clear that field. The two point conversions and the touch getters
 * return no value when the camera or current touch is null.
 */
using System;
using UnityEngine;
using LuaInterface;

namespace NGUI.ToLua
{
	public class LuaToNGUI
	{
		/// <summary>
		/// Register and the module-field reads and writes all find the module by this name, so
		/// changing it moves both the functions and the stored frames.
		/// </summary>
		public static string libName = "uGUI";
		#region NGUI_
		public static void Register(IntPtr L)
		{
			using (LuaRgsHelper.RgsModule modle = LuaRgsHelper.RgsM(libName))
			{
				LuaRgsHelper.FunctionX("CreateFrame", CreateFrame);
				LuaRgsHelper.FunctionX("DestroyFrame", DestroyFrame);

				LuaRgsHelper.FunctionX("GetNGUIParent", GetNGUIParent);
				LuaRgsHelper.FunctionX("SendNGUIEvent", SendNGUIEvent);

				LuaRgsHelper.FunctionX("WorldToScreenPoint", WorldToScreenPoint);
				LuaRgsHelper.FunctionX("ScreenToWorldPoint", ScreenToWorldPoint);

				LuaRgsHelper.FunctionX("GetTouchPos", GetTouchPos);
				LuaRgsHelper.FunctionX("GetLastTouchPos", GetLastTouchPos);

				LuaRgsHelper.FunctionX("SetSortedBehavior", LuaToGameObject.GO_SetSortedBehavior);

				LuaRgsHelper.FunctionX("ScreenSnapshot", GO_ScreenSnapshot);
			}
		}

		/// <summary>
		/// Sets module[frameName] to nil. It pushes the module table from the globals, pushes nil,
		/// and assigns it to the field, which pops the nil. It then pops the table, leaving the
		/// stack as it was. A null or empty name does nothing.
		/// </summary>
		public static int Unref(IntPtr L, string frameName)
		{
			// 如果frameName = null, 则直接跳过
			if (string.IsNullOrEmpty(frameName))
			{
				return 0;
			}

			using (LuaToAddonMgr.Guard guard = new LuaToAddonMgr.Guard(0))
			{
				// 将Ref值删掉
				LuaDLL.lua_getfield(L, LuaInterface.LuaIndexes.LUA_GLOBALSINDEX, libName);
				LuaDLL.lua_pushnil(L);
				LuaDLL.lua_setfield(L, -2, frameName);
				LuaDLL.lua_pop(L, 1);
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int DestroyFrame(IntPtr L)
		{
			// Only a string name is acted on; any other first argument returns silently with no
			// result.
			LuaRgsHelper.luaL_argcheck(L, 1, "Usage: DestroyFrame(\"frameName\")");
			string csFrameName = string.Empty;
			if (LuaRgsHelper.IsType(1, typeof(string)))
			{
				csFrameName = LuaRgsHelper.Get<string>(1);
				M5UI2DParent.DestroyCSFrame(csFrameName);
				Unref(L, csFrameName);
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetNGUIParent(IntPtr L)
		{
			GameObject parent = M5UI2DParent.ParentCanvas;
			LuaRgsHelper.Put(parent);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SendNGUIEvent(IntPtr L)
		{
			string eventName = LuaRgsHelper.Get<string>(1);
			// Events sent from Lua carry no payload; an empty argument array is passed.
			M5UI2DParent.CallOnEvent(eventName, new object[0]);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int CreateFrame(IntPtr L)
		{
			string usage_create_event = "Usage: CreateFrame(\"name\", \"prefab\")";
			string csFrameName = string.Empty;
			LuaCSFrame csFrame = null;
			// If the first argument is not a string, the name stays empty; the frame is still
			// created but is not stored in the module table.
			if (LuaRgsHelper.IsType(1, typeof(string)))
				csFrameName = LuaRgsHelper.Get<string>(1);
			int argc = LuaDLL.lua_gettop(L);
			// Exactly two arguments are accepted, and the second must be a GameObject.
			// CreateFrame("Bag", prefab) proceeds, while CreateFrame("Bag") falls to the usage
			// check and returns nil.
			if (argc == 2 && LuaRgsHelper.CheckTypes(2, typeof(GameObject)))
			{
				var prefabGO = LuaRgsHelper.Get<GameObject>(2);
				csFrame = M5UI2DParent.GetOrCreateFrame(csFrameName, prefabGO,null);
				if (csFrame == null)
				{
					LuaDLL.lua_pushnil(L);
					return 1;
				}
			}
			else
			{
				LuaRgsHelper.luaL_argcheck(L, 2, usage_create_event);
				LuaDLL.lua_pushnil(L);
				return 1;
			}

			if (!string.IsNullOrEmpty(csFrameName))
			{
				using (LuaToAddonMgr.Guard guard = new LuaToAddonMgr.Guard(0))
				{
					// The stack holds the module table, then the frame's registry value. setfield
					// stores the value as module[name] and pops it, and the following pop removes
					// the table.
					LuaDLL.lua_getfield(L, LuaInterface.LuaIndexes.LUA_GLOBALSINDEX, libName);
					LuaDLL.lua_rawgeti(L, LuaInterface.LuaIndexes.LUA_REGISTRYINDEX, csFrame.m_ref_self);
					LuaDLL.lua_setfield(L, -2, csFrameName);

					LuaDLL.lua_pop(L, 1);
				}
			}
			// The same registry value is pushed again as the result, so Lua gets the same object
			// that is stored under the module name.
			LuaDLL.lua_rawgeti(L, LuaInterface.LuaIndexes.LUA_REGISTRYINDEX, csFrame.m_ref_self);
			return 1;
		}

		/// <summary> 获取当前触点坐标  uGUI.GetTouchPos() </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetTouchPos(IntPtr L)
		{			
			UICamera.MouseOrTouch current = UICamera.currentTouch;
			// With no current touch, nothing is pushed and the Lua caller sees no value.
			if (current != null)
			{
				LuaScriptMgr.Push(L, current.pos);
				return 1;
			}
			return 0;
		}

		/// <summary> 获取上次的触点坐标  uGUI.GetLastTouchPos() </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetLastTouchPos(IntPtr L)
		{			
			UICamera.MouseOrTouch current = UICamera.currentTouch;
			if (current != null)
			{
				LuaScriptMgr.Push(L, current.lastPos);
				return 1;
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int WorldToScreenPoint(IntPtr L)
		{
			Vector3 pos = LuaScriptMgr.GetVector3(L, 1);
			Camera uiCam = M5UI2DParent.NGUICamera.cachedCamera;
			if (uiCam != null)
			{
				Vector3 screenPos = uiCam.WorldToScreenPoint(pos);
				LuaScriptMgr.Push(L, screenPos);
				return 1;
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int ScreenToWorldPoint(IntPtr L)
		{
			Vector3 pos = LuaScriptMgr.GetVector3(L, 1);
			Camera uiCam = M5UI2DParent.NGUICamera.cachedCamera;
			if (uiCam != null)
			{
				Vector3 worldPos = uiCam.ScreenToWorldPoint(pos);
				LuaScriptMgr.Push(L, worldPos);
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// uGUI.ScreenSnapshot(go, "") 保存图片到指定目录<para />
		/// bool RGBA32 = false;<para />
		/// bool ForceFillBG = false;<para />
		/// Camera cam = NGUICamera;<para />
		/// 返回 w, h
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GO_ScreenSnapshot(IntPtr L)
		{
			GameObject thisGO = LuaRgsHelper.GetGameObject(1);
			if (null == thisGO)
			{
				return 0;
			}

			string imagePath = LuaRgsHelper.Get<string>(2);

			// Arguments 3 to 5 are optional. RGBA32 selects ARGB32 instead of RGB24, and
			// ForceFillBG renders the whole owning panel on its own layer. A given camera replaces
			// the NGUI camera; a fifth argument that does not resolve to a Camera ends the call
			// with no results.
			bool RGBA32 = false;
			if (LuaRgsHelper.IsArg(3))
			{
				RGBA32 = LuaRgsHelper.Get<bool>(3);
			}

			bool ForceFillBG = false;
			if (LuaRgsHelper.IsArg(4))
			{
				ForceFillBG = LuaRgsHelper.Get<bool>(4);
			}

			Camera captureCamera = null;	// NGUICamera默认使用2D的Camera
			if (LuaRgsHelper.IsArg(5))
			{
				captureCamera = LuaRgsHelper.Get<Camera>(5);
				if (null == captureCamera)
				{
					return 0;
				}
			}
			else
			{
				captureCamera = M5UI2DParent.NGUICamera.cachedCamera;
			}

			GameObject panelGO = thisGO;
			int panelLayer = 0, cameraMask = 0;
			if (ForceFillBG)
			{
				// If thisGO is not itself a panel, the panel of its widget is used; with neither,
				// nothing is captured.
				if (null == GCOptimize.X_GetComponent<UIPanel>(thisGO))
				{
					UIWidget widget = GCOptimize.X_GetComponent<UIWidget>(thisGO);
					if (null != widget && null != widget.panel)
					{
						panelGO = widget.panel.gameObject;
					}
					else
					{
						return 0;
					}
				}
				
				cameraMask = captureCamera.cullingMask;
				// The camera's mask is swapped and the panel is moved onto a dedicated layer, so
				// that layer is rendered. Both are restored straight after Render.
				captureCamera.cullingMask = GameGlobal.nUiCamera2Culling;
				// Stores the layer of panelGO, which may be a parent panel, to restore it after.
				panelLayer = panelGO.layer;
				NGUITools.SetLayer(panelGO, GameGlobal.Gui2Culling);
			}
			NGUITools.ImmediatelyCreateDrawCalls(panelGO);

			var bounds = NGUIMath.CalculateAbsoluteWidgetBounds(thisGO.transform);

			Vector3 leftDown = captureCamera.WorldToScreenPoint(bounds.min);
			Vector3 rightUp = captureCamera.WorldToScreenPoint(bounds.max);
			// Screen corners are clamped to the camera's pixel size. For example, min (-20, 30)
			// and max (1300, 700) on a 1280x720 camera give leftDown (0, 30) and rightUp (1280,
			// 700).
			if (leftDown.x < 0f)
			{
				leftDown.x = 0f;
			}
			if (leftDown.y < 0f)
			{
				leftDown.y = 0f;
			}
			if (rightUp.x > captureCamera.pixelWidth)
			{
				rightUp.x = captureCamera.pixelWidth;
			}
			if (rightUp.y > captureCamera.pixelHeight)
			{
				rightUp.y = captureCamera.pixelHeight;
			}

			// Adding 0.5 before the cast rounds non-negative values to nearest. The example above
			// gives width 1280, height 670, startX 0 and startY 30.
			int width = (int)(rightUp.x - leftDown.x + 0.5f);
			int height = (int)(rightUp.y - leftDown.y + 0.5f);
			int startY = (int)(leftDown.y + 0.5f);
			int startX = (int)(leftDown.x + 0.5f);

 			// The camera renders its full pixel area into a temporary texture with a 24-bit depth
 			// buffer; only the bounds rectangle is copied out.
 			RenderTexture renderTexture = RenderTexture.GetTemporary(captureCamera.pixelWidth, captureCamera.pixelHeight, 24);
			captureCamera.targetTexture = renderTexture;
			captureCamera.Render();

			if (ForceFillBG)
			{
				captureCamera.cullingMask = cameraMask;
				NGUITools.SetLayer(panelGO, panelLayer);
			}
			
			// ReadPixels copies from RenderTexture.active, so it is set before reading and cleared
			// again before the temporary texture is released.
			RenderTexture.active = renderTexture;

			TextureFormat format = RGBA32 ? TextureFormat.ARGB32 : TextureFormat.RGB24;
			Texture2D screenShot = new Texture2D(width, height, format, false);
			screenShot.ReadPixels(new Rect(startX, startY, width, height), 0, 0, false);
			screenShot.Apply();
        	
			captureCamera.targetTexture = null;
			RenderTexture.active = null;
			RenderTexture.ReleaseTemporary(renderTexture);

			try
			{
				// If VerifyFileDir rejects the path, no file is written, yet the width and height
				// are still returned.
				bool pathValid = Waste.AssetBundleUri.VerifyFileDir(imagePath);

				if (pathValid)
				{
					byte[] bytes = null;
					// A path ending in "jpg", in any letter case, is encoded as JPG at quality
					// 100; every other path is encoded as PNG.
					if (imagePath.EndsWith("jpg", true, null))
						bytes = screenShot.EncodeToJPG(100);
					else
						bytes = screenShot.EncodeToPNG();

					System.IO.File.WriteAllBytes(imagePath, bytes);
				}
			}
			catch (SystemException e)
			{
				GameObject.DestroyImmediate(screenShot);
				LuaDLL.luaL_error(L, "fail save file " + imagePath + " : " + e.ToString());
			}

			GameObject.DestroyImmediate(screenShot);
			// The two results are the pixel width and height of the captured rectangle.
			LuaRgsHelper.Put(width);
			LuaRgsHelper.Put(height);
			return 2;
		}
		#endregion
	}
}
