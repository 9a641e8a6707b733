/*
 * Publishes the Privedex.CONST Lua module. Register fills the module with accessor functions and
 * with a snapshot of device, screen and app values. The __index and __newindex handlers send
 * property reads and writes through entries looked up in the indexed object's metatable: a table
 * entry acts as a property whose element 1 is the getter and element 2 the setter, and any other
 * non-nil entry rejects writes. The get and set callbacks move arguments and results through
 * LuaRgsHelper and mostly copy values to or from static GameGlobal and GameDefine fields, so
 * scripts and C# share that state directly.
 */
using System;
using UnityEngine;
using Waste;
using GameMod;
using LuaInterface;
using LitJson;
using LuaDll = LuaInterface.LuaDLL;
using Ctypes = LuaInterface.LuaTypes;

namespace GameMod
{
	/// <summary>
	/// Lua-facing bridge that exposes game settings, device details and privacy links to scripts as
	/// the Privedex.CONST module.
	/// </summary>
	public class LuaToPrivedex
	{
		public static void Register(System.IntPtr L)
		{
			// The RgsModule is disposed at the end of this block, so every registration and
			// constant below must stay inside it. CONST writes into the table at stack index -3
			// after pushing its key and value, which is the table on top of the stack when CONST
			// is called.
			using (LuaRgsHelper.RgsModule rgs = LuaRgsHelper.RgsM(libPrivedex))
			{
				LuaRgsHelper.FunctionX("__index", index);
                LuaRgsHelper.FunctionX("__newindex", newindex);
				LuaRgsHelper.FunctionX("GetNoADS", GetNoADS);
                LuaRgsHelper.FunctionX("SetNoADS", SetNoADS);
				LuaRgsHelper.FunctionX("GetIsEEA", GetIsEEA);
				LuaRgsHelper.FunctionX("GetIsEditor", GetIsEditor);
				LuaRgsHelper.FunctionX("GetTestADS", GetTestADS);
				LuaRgsHelper.FunctionX("SetTestADS", SetTestADS);
				LuaRgsHelper.FunctionX("SetFPS", SetFPS);
                LuaRgsHelper.FunctionX("GetFPS", GetFPS);
                LuaRgsHelper.FunctionX("SetL10nName", SetL10nName);
                LuaRgsHelper.FunctionX("GetOptIP", GetOptIP);
                LuaRgsHelper.FunctionX("SetOptIP", SetOptIP);
                LuaRgsHelper.FunctionX("GetSwitchMusic", GetSwitchMusic);
                LuaRgsHelper.FunctionX("SetSwitchMusic", SetSwitchMusic);
                LuaRgsHelper.FunctionX("SetBlockBoxSize", SetBlockBoxSize);
                LuaRgsHelper.FunctionX("SetGoldInit", SetGoldInit);
                LuaRgsHelper.FunctionX("SetGoldDaily", SetGoldDaily);
                LuaRgsHelper.FunctionX("SetGoldAds", SetGoldAds);
                LuaRgsHelper.FunctionX("SetTapOffset", SetTapOffset);
				LuaRgsHelper.FunctionX("SetDragForce", SetDragForce);
				LuaRgsHelper.FunctionX("GetDragForce", GetDragForce);
				LuaRgsHelper.FunctionX("GetPrivacyUrl", GetPrivacyUrl);
                // Each constant is pushed once, so it is a snapshot taken at registration; a later
                // screen resize or path change is not seen by scripts. dataPath gets a trailing
                // slash so scripts can append file names directly.
                CONST(L,"dataPath", AssetBundleUri.persistentDataPath + "/");
                CONST(L,"platform", AssetBundleUri.m_app_platform);
                CONST(L,"appSign", AssetBundleUri.m_app_sign);
                CONST(L,"appMaker", AssetBundleUri.m_app_maker);
                CONST(L,"ScreenWidth", Screen.width);
                CONST(L,"ScreenHeight", Screen.height);
                // Dpi is a float and CONST has only string, int and bool overloads, so dpi is
                // passed as its string form.
                CONST(L,"ScreenDpi", Screen.dpi.ToString());
                CONST(L,"deviceName", SystemInfo.deviceName);
                CONST(L,"deviceType", (int)SystemInfo.deviceType);
                CONST(L,"DeviceId", SystemInfo.deviceUniqueIdentifier);
                CONST(L,"GLID", SystemInfo.graphicsDeviceID);
                CONST(L,"GLName", SystemInfo.graphicsDeviceName);
                CONST(L,"GLType", (int)SystemInfo.graphicsDeviceType);
                CONST(L,"GLVendor", SystemInfo.graphicsDeviceVendor);
                CONST(L,"GLVendorID", SystemInfo.graphicsDeviceVendorID);
                CONST(L,"GLVersion", SystemInfo.graphicsDeviceVersion);
                CONST(L,"GLMemorySize", SystemInfo.graphicsMemorySize);
                CONST(L,"GLMultiThreaded", SystemInfo.graphicsMultiThreaded);
                CONST(L,"GLShaderLevel", SystemInfo.graphicsShaderLevel);
                CONST(L,"maxTextureSize", SystemInfo.maxTextureSize);
                CONST(L,"SystemSoftware", SystemInfo.operatingSystem);
                CONST(L,"ProcessorCount", SystemInfo.processorCount);
                CONST(L,"ProcessorFrequency", SystemInfo.processorFrequency);
                CONST(L,"ProcessorType", SystemInfo.processorType);
                CONST(L,"MemorySize", SystemInfo.systemMemorySize);
			}
        }
        /// <summary>
        /// Stores name = v with lua_rawset, which bypasses metamethods, so the module's own
        /// __newindex is not triggered. rawset pops the key and value pushed here, leaving the
        /// stack as it was before the call.
        /// </summary>
        private static void CONST(IntPtr L, string name, string v)
        {
            LuaDLL.lua_pushstring(L, name);
            LuaDLL.lua_pushstring(L, v);
            LuaDLL.lua_rawset(L, -3);
        }
        private static void CONST(IntPtr L, string name, int v)
        {
            LuaDLL.lua_pushstring(L, name);
            LuaDLL.lua_pushinteger(L, v);
            LuaDLL.lua_rawset(L, -3);
        }
        private static void CONST(IntPtr L, string name, bool v)
        {
            LuaDLL.lua_pushstring(L, name);
            LuaDLL.lua_pushboolean(L, v);
            LuaDLL.lua_rawset(L, -3);
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int index(IntPtr L)
        {
            // Argument 1 is the object being indexed and argument 2 is the key. Property entries
            // live in the object's metatable, not in the object itself, so with no metatable the
            // read logs an error and yields nil.
            if (LuaDLL.lua_getmetatable(L, 1) == 0)
            {
                FWDebugUtil.LogError("failed get Privedex metatable");
                LuaDLL.lua_pushnil(L);
                return 1;
            }
            LuaDLL.lua_pushvalue(L, 2);
            // Raw lookup of the key in the metatable, which leaves the metatable at -2 and the
            // found entry at -1.
            LuaDLL.lua_rawget(L, -2);

            LuaTypes type = LuaDLL.lua_type(L, -1);

            if (type == LuaTypes.LUA_TTABLE)
            {
                // Element 1 of the entry is the getter, called with the object as its only
                // argument. For example, reading obj.foo where the metatable holds foo = {g, s}
                // returns g(obj).
                LuaDLL.lua_rawgeti(L, -1, 1);
                LuaDLL.lua_pushvalue(L, 1);
                // One value is kept: the getter's first, or nil when it returns none.
                LuaDLL.lua_call(L, 1, 1);

                return 1;
            }

            // A missing key and an entry that is not a table both read as nil.
            LuaDLL.lua_pushnil(L);
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int newindex(IntPtr L)
        {
            if (LuaDLL.lua_getmetatable(L, 1) == 0)
            {
                FWDebugUtil.LogError("failed get Privedex metatable");
                return 0;
            }
            LuaDLL.lua_pushvalue(L, 2);
            LuaDLL.lua_rawget(L, -2);

            LuaTypes type = LuaDLL.lua_type(L, -1);

            if (type == LuaTypes.LUA_TTABLE)
            {
                // Element 2 is the setter, called as setter(obj, key, value) with no results kept;
                // unlike the getter, it also receives the key.
                LuaDLL.lua_rawgeti(L, -1, 2);
                LuaDLL.lua_pushvalue(L, 1);
                LuaDLL.lua_pushvalue(L, 2);
                LuaDLL.lua_pushvalue(L, 3);
                LuaDLL.lua_call(L, 3, 0);

                return 0;
            }
            else if (type == LuaTypes.LUA_TNIL)
            {
				// A nil entry means the name is unknown; the assignment is dropped after logging
				// instead of raising a Lua error.
				FWDebugUtil.LogError("bad Privedex property name : {0}", LuaDLL.lua_tostring(L, 2));
				return 0;
            }

            // Any other entry type, such as a plain value, is treated as read-only: the write is
            // logged and ignored.
            FWDebugUtil.LogError("write to Privedex constant : {0}", LuaDLL.lua_tostring(L, 2));
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int GetFPS(IntPtr L)
        {
            // The return value of 1 tells Lua that one result was pushed.
            LuaRgsHelper.Put(GameApp.GetFPS());
            return 1;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetFPS(IntPtr L)
        {
            int fps = LuaRgsHelper.Get<int>(1);
            // The stored GameGlobal.FPS and the live GameApp setting are both updated, so the
            // value read back from GetFPS matches what was applied.
            GameGlobal.FPS = fps;
            GameApp.SetFPS(fps);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetL10nName(IntPtr L)
        {
            MBLocalization obj = MBLocalization.instance;
            // With no localization instance the call is silently ignored, and the name is not kept
            // for a later retry.
            if (obj == null) return 0;
            obj.RetryLoad(LuaRgsHelper.Get<string>(1));
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int GetNoADS(IntPtr L)
        {
            LuaRgsHelper.Put(GameGlobal.NoADS);
            return 1;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetNoADS(IntPtr L)
        {
            // The argument is read as an int and stored as is, with no range check; TestADS and
            // SwitchMusic follow the same pattern.
            GameGlobal.NoADS = LuaRgsHelper.Get<int>(1);
            return 0;
        }
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetTestADS(IntPtr L)
		{
			LuaRgsHelper.Put(GameGlobal.TestADS);
			return 1;
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SetTestADS(IntPtr L)
		{
			GameGlobal.TestADS = LuaRgsHelper.Get<int>(1);
			return 0;
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetIsEEA(IntPtr L)
        {
			// IsEEA is read-only from Lua because no setter is registered for it.
			LuaRgsHelper.Put(GameGlobal.IsEEA);
			return 1;
		}
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int GetOptIP(IntPtr L)
        {
            LuaRgsHelper.Put(GameGlobal.OptIP);
            return 1;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetOptIP(IntPtr L)
        {
            // The string is stored without any validation.
            GameGlobal.OptIP = LuaRgsHelper.Get<string>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int GetSwitchMusic(IntPtr L)
        {
            LuaRgsHelper.Put(GameGlobal.SwitchMusic);
            return 1;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetSwitchMusic(IntPtr L)
        {
            GameGlobal.SwitchMusic = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetBlockBoxSize(IntPtr L)
        {
            string boxsize = LuaRgsHelper.Get<string>(1);
            // The string is split on '*', so "40*60" gives 40 and 60. A part that fails to parse
            // becomes 0 because TryParse writes 0 on failure, so "40*x" gives 40 and 0.
            string[] parts = boxsize.Split('*');
			var sizes = SharedList<float>.GetList();
			foreach(string s in parts)
			{
				float v = 0.0f;
				float.TryParse(s, out v);
				sizes.Add(v);
			}
            // Every call replaces clickSize with a fresh two-element array, so missing parts
            // default to 0: "40" gives {40, 0}, and any parts after the second are ignored.
            GameDefine.clickSize = new float[2];
            if (sizes.Count > 0)
			{
                GameDefine.clickSize[0] = sizes[0];
			}
            if (sizes.Count > 1)
			{
                GameDefine.clickSize[1] = sizes[1];
			}
			// The pooled list is returned only after its values are copied into clickSize, so no
			// reference to it outlives this call.
			SharedList<float>.PutList(sizes);
			return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetGoldInit(IntPtr L)
        {
            // The GameDefine values are read as ints. SetGoldInit, SetGoldDaily, SetGoldAds and
            // SetTapOffset have no matching getters in this module.
            GameDefine.goldinit = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetGoldDaily(IntPtr L)
        {
            GameDefine.golddaily = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetGoldAds(IntPtr L)
        {
            GameDefine.goldads = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetTapOffset(IntPtr L)
        {
            GameDefine.tapOffset = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int SetDragForce(IntPtr L)
        {
            GameDefine.dragforce = LuaRgsHelper.Get<int>(1);
            return 0;
        }
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static int GetDragForce(IntPtr L)
        {
			// This returns the value last stored by SetDragForce, or the existing GameDefine value
			// if no script has set it.
			LuaRgsHelper.Put(GameDefine.dragforce);
            return 1;
        }
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetPrivacyUrl(IntPtr L)
		{
			// Returns nil when the route configuration is not loaded, when argument 1 is not one
			// of its keys, or when the stored value is null. Otherwise it pushes the value's
			// string form.
			var cfg = GameAppVers.mRouteCfg;
			if (cfg == null) {
				LuaRgsHelper.PutNil();
				return 1;
			}
			string id = LuaRgsHelper.Get<string>(1);
			// ContainKey is checked first, so an unknown id yields nil instead of going through
			// the indexer.
			var v = cfg.ContainKey(id) ? cfg[id] : null;
			if (v != null) {
				LuaRgsHelper.Put(v.AsString);
			}
			else {
				LuaRgsHelper.PutNil();
			}
			return 1;
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetIsEditor(IntPtr L)
		{
			// Always reports 0 regardless of the build, and returns it as a number, not a boolean.
			LuaRgsHelper.Put(0);

			return 1;
		}

        /// <summary>
        /// The module name that Register opens; scripts reach all the callbacks above through it.
        /// </summary>
        public static string libPrivedex = "Privedex.CONST";

        private class PrivedexGlobal
        {
            public PrivedexGlobal()
            {
            }
        }
    }
}
