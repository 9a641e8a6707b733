/*
 * Gives Lua access to the asset-loading layer. LoadAsset passes an already preloaded asset to a
 * Lua callback, and UnloadAsset releases an asset by name. CacheAsset pushes whatever
 * AssetBundleManager.Cache returns, and two getters expose the manager's request and load
 * counters. Every method is a Lua C function whose int result is the number of values pushed.
 */
using System;
using LuaInterface;
using Waste;
using UnityEngine;

namespace GameMod
{
    public static class LuaToLoadAsset
    {
		/// <summary>
		/// Needs a string name in arg 1 and a function in arg 2. An optional arg 3 replaces the
		/// ".prefab" extension, so ("icon", cb, ".png") looks up icon with ".png". The callback
		/// runs synchronously and only when SceneLoad already holds the asset; otherwise nothing
		/// happens and Lua gets no signal.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int LoadAsset(IntPtr L)
		{
			if (LuaRgsHelper.CheckTypes(1, typeof(string), typeof(LuaFunction)))
			{
				string assetName = LuaRgsHelper.Get<string>(1);
				string extension = ".prefab";
				if (LuaRgsHelper.IsType(3, typeof(string)))
				{
					extension = LuaRgsHelper.Get<string>(3);
				}
				
				LuaFunction luaFunc = LuaRgsHelper.Get<LuaFunction>(2);
				UnityEngine.Object asset = SceneLoad.GetPreloadAsset<UnityEngine.Object>(assetName,extension);
				if (asset != null)
				{
					// Protected call sequence: BeginPCall returns the error-handler position, the
					// asset is pushed as the one argument, PCall runs with that one argument, and
					// EndPCall uses the same value to restore the stack.
					int error = luaFunc.BeginPCall();
					LuaToAddonMgr.PushObject(asset);
					luaFunc.PCall(error, 1);
					luaFunc.EndPCall(error);
				}
			}
			else
			{
				LuaDLL.luaL_error(L, "invalid arguments to method: LoadAsset");
			}
            return 0;
        }

        /// <summary>
        /// An empty name, or an asset the manager does not hold, returns quietly with no result.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int UnloadAsset(IntPtr L)
        {
            string assetName = LuaRgsHelper.Get<string>(1);
            if (string.IsNullOrEmpty(assetName))
            {
                return 0;
            }

            UnityEngine.Object asset = AssetBundleManager.GetAsset(assetName) as UnityEngine.Object;
            if (asset == null)
            {
                return 0;
            }

            AssetBundleManager.Xpq3AssetInfo assetInfo = AssetBundleManager.GetAssetInfo(assetName);
            // GameObjects from any source other than Resources are destroyed. Every other asset,
            // and anything whose source is Resources, goes to Resources.UnloadAsset.
            if (assetInfo.sourceType != (byte)AssetBundleManager.SourceType.Resources && asset is GameObject)
            {
                UnityEngine.Object.Destroy(asset);
            }
            else
            {
                Resources.UnloadAsset(asset);
            }

            return 0;
        }

        /// <summary>
        /// Pushes the AssetBundleManager.Cache result for the name in arg 1, typed as a plain
        /// object.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int CacheAsset(IntPtr L)
        {
            string assetName = LuaRgsHelper.Get<string>(1);
            string extension = ".prefab";
            if (LuaRgsHelper.IsType(2, typeof(string)))
            {
                extension = LuaRgsHelper.Get<string>(2);
            }

            LuaRgsHelper.Put<object>(AssetBundleManager.Cache(assetName));
            return 1;
        }

        /// <summary>
        /// Both counters are read on every call, so Lua sees the manager's values at that moment.
        /// </summary>
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int GetRequestCount(IntPtr L)
        {
            LuaRgsHelper.Put<int>(AssetBundleManager.requestCount);
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int GetAssetLoadCount(IntPtr L)
        {
            LuaRgsHelper.Put<int>(AssetBundleManager.loadCount);

            return 1;
        }
    }
}
