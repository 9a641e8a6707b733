/*
 * Gives Lua functions that find the ad manager's GameObject and forward to its
 * GoogleMobileAdsComponent. Each function first checks that the manager object exists and raises a
 * Lua error if it does not. Install and Reset add the component when it is missing, via CheckArg.
 * The request, show and status functions use X_GetComponent and do nothing when it returns null.
 * Reset stores the ids and sends the configured or test app id to AdmobInit. Install connects a
 * Lua callback to status changes, and Update in the component fires that callback.
 */
using System;
using LuaInterface;
using GameMod;
using UnityEngine;

    public class LuaToGoogleMobileAds
    {
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobStatic(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                LuaRgsHelper.Put(ad.admob_static);
            }
            else
            {
                LuaRgsHelper.Put(1);
            }
            // Returning 1 tells Lua that one result was pushed.
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobInstall(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GoogleMobileAdsComponent.CheckArg(googleAdMobMgrGO);
            if (ad != null)
            {
                // The old delegate and Lua function are dropped before anything new is set.
                // Calling Install with a non-function argument, or with none, therefore just
                // disconnects the callback.
                ad.onStatusChanged = null;
                ad.ClearScriptFunc();
                LuaTypes functionType = LuaDLL.lua_type(L, 1);

                if (functionType == LuaTypes.LUA_TFUNCTION)
                {
                    LuaFunction func = LuaRgsHelper.Get<LuaFunction>(1);
                    ad.SetScriptFunc(func);

                    // The delegate wraps the same function kept in callbackFunc. The Lua callback
                    // receives the kind index, the status and the reward amount. For example, (2,
                    // 2, 10) means the rewarded entry moved to waitplay while a reward of 10 is
                    // pending.
                    ad.onStatusChanged = new GoogleMobileAdsComponent.StatusIntDelegate(LuaRgsHelper.MakeDelegateV<int, int, int>(func).Invoke);
                }
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobReset(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }

            var ad = GoogleMobileAdsComponent.CheckArg(googleAdMobMgrGO);
            if (ad != null)
            {
                // Arguments 1 to 4 become the app, banner, interstitial and rewarded ids. The ad
                // ids are read by later Request calls.
                ad.appId = LuaRgsHelper.Get<string>(1);
                ad.bannerId = LuaRgsHelper.Get<string>(2);
                ad.intersId = LuaRgsHelper.Get<string>(3);
                ad.rewardId = LuaRgsHelper.Get<string>(4);
                int nTest = LuaRgsHelper.Get<int>(5);
                FWDebugUtil.Log("ads appID: {0}, bannerID: {1}, intersID: {2}, rewardID: {3}, testMode: {4}", ad.appId, ad.bannerId, ad.intersId, ad.rewardId, nTest);

                string _appId = string.Empty;
                // Any non-zero argument 5 swaps in the fixed test app id, but the stored ids are
                // replaced either way. The Request methods decide test mode separately from
                // GameGlobal.TestADS.
                if (nTest == 0)
                    _appId = ad.appId;
                else
                    _appId = "ca-app-pub-3940256099942544~3347511713"; // Android admob test app id
                FWDebugUtil.Log("admob testmode: {0}, appid: {1}", nTest, _appId);

                AndroidJavaClass jc_ = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                AndroidJavaObject jo_ = jc_.GetStatic<AndroidJavaObject>("currentActivity");
                // AdmobInit is called on every Reset, not only the first.
                jo_.Call("AdmobInit", _appId);
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_RequestRewardBasedVideo(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }

            // Unlike CheckArg, this lookup adds nothing, so when it returns null no request is
            // made.
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.RequestRewardBasedVideo();
            }
            
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_RequestInterstitial(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.RequestInterstitial();
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_RequestBanner(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }

            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.RequestBanner();
            }
            
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_CloseBanner(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }

            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.CloseBanner();
            }
            
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_ShowRewardBasedVideo(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.ShowRewardBasedVideo();
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_ShowInterstitial(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.ShowInterstitial();
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_ShowBanner(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO); 
            if (ad != null)
            {
                ad.ShowBanner();
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobSetStatus(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO);
            if (ad != null)
            {
                // Argument 1 indexes nStatus directly: 0 is banner, 1 interstitial, 2 rewarded,
                // and any other value throws IndexOutOfRangeException. For example, (2, 3) leads
                // to onStatusChanged(2, 3, nDone) on the next Update if the rewarded entry was not
                // already 3.
                int adsType = LuaRgsHelper.Get<int>(1);
                int status = LuaRgsHelper.Get<int>(2);
                ad.nStatus[adsType] = status;
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobClearReward(IntPtr L)
        {
            GameObject googleAdMobMgrGO = GoogleAdMobMgr.GetGameObject();
            if (googleAdMobMgrGO == null)
            {
                LuaDLL.luaL_error(L, "bad google admob mgr instance");
            }
            var ad = GCOptimize.X_GetComponent<GoogleMobileAdsComponent>(googleAdMobMgrGO);
            if (ad != null)
            {
                // Resetting nDone does not trigger a callback by itself. The 0 is passed with the
                // next status change.
                ad.nDone = 0;
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        static public int GO_AdMobGetInstance(IntPtr L)
        {
            // There is no existence check here: whatever GetGameObject returns is pushed as the
            // one result.
            GameObject _go = GoogleAdMobMgr.GetGameObject();
            LuaRgsHelper.Put(_go);
            return 1;
        }
    }
