/*
 * Exposes game services to Lua scripts as C callbacks grouped under one library table. They cover
 * module loading, protected calls, truthiness checks, timers, scene loading and camera fades, file
 * reads and writes (mostly under the persistent data path), hashing and encryption of strings, and
 * many pass-throughs to other managers. Each callback follows the Lua C-function contract: it
 * reads its arguments from the stack by 1-based index, pushes its results, and returns how many it
 * pushed. Register must run on a Lua state before scripts can call any of them. The only state
 * kept here is a byte buffer that Game_EncryptString reuses.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using LuaInterface;
using DG.Tweening;
using Waste;

using LT = LuaInterface.LuaTypes;
using LD = LuaInterface.LuaDLL;
using LR = LuaRgsHelper;

namespace GameMod
{
	//  c# 向 lua 注册项
	public class LuaToGameFunc
	{
		/// <summary>
		/// Name of the Lua table that holds every registered function, so scripts call them as
		/// fields of it.
		/// </summary>
		public const string libName = "Privedex";
		/// <summary>
		/// Scratch buffer shared by every Game_EncryptString call. It grows to twice the encrypted
		/// length when the result plus its leading edition byte would not fit, and it never
		/// shrinks.
		/// </summary>
		static byte[] GxEncryptStringByteBuf = new byte[4096];

		public LuaToGameFunc() {}

		/// <summary>
		/// The using block keeps the library scope open while each FunctionX binds a Lua-visible
		/// name to a callback. Several Lua names differ from the C# method names, such as LoadScene
		/// and AddonLoadRetry, so search by the registered string.
		/// </summary>
		public static void Register(IntPtr L)
		{
			using (var rgs = LR.RgsM(libName)){
				LR.FunctionX("LoadModule", LoadModule);
				LR.FunctionX("AddonLoadRetry", RetryLoadModule);
				LR.FunctionX("AddonLoadCallback", AddonLoadCallback);
				LR.FunctionX("PCallLuaFile", PCallLuaFile);
				LR.FunctionX("PCall", PCall);
				LR.FunctionX("Check", Check);
				LR.FunctionX("LoadLangFile", LoadLangFile);
				LR.FunctionX("MakeLangAssetUri", MakeLangAssetUri);
				LR.FunctionX("LuaGcSet", LuaGcSet);
				LR.FunctionX("OpenUrl", OpenUrl);
				LR.FunctionX("IsDir", IsDir);
				LR.FunctionX("IsFileExists", IsFileExists);
				LR.FunctionX("VerifyFileDir", VerifyFileDir);
				LR.FunctionX("VerifyDir", VerifyDir);
				LR.FunctionX("SaveDataText", SaveDataText);
				LR.FunctionX("LoadDataText", LoadDataText);
				LR.FunctionX("LoadEncryptDataText", LoadEncryptDataText);
				LR.FunctionX("SaveEncryptDataText", SaveEncryptDataText);
				LR.FunctionX("DeleteFile", DeleteFile);
				LR.FunctionX("DeleteFileByType", DeleteFileByType);
				LR.FunctionX("GetPwdMD5", GetPwdMD5);
				LR.FunctionX("GetDeviceID", GetDeviceID);
				LR.FunctionX("IsCN", IsCN);
				LR.FunctionX("GetLang", GetLang);
				LR.FunctionX("GetRandomName", GetRandomName);
				LR.FunctionX("GetTickCount", GetTickCount);
                LR.FunctionX("GetUpdateTickCount", GetUpdateTickCount);
				LR.FunctionX("GetUnityTickCount", GetUnityTickCount);
				LR.FunctionX("GetPerfTick", GetPerfTick);
				LR.FunctionX("LoadScene", SceneLoad_Load);
				LR.FunctionX("SceneLoad_GetProgress", SceneLoad_GetProgress);
				LR.FunctionX("SceneLoad_IsLoading", SceneLoad_IsLoading);
				LR.FunctionX("SceneLoad_Preload", SceneLoad_Preload);
				LR.FunctionX("SceneLoad_PreloadClear", SceneLoad_PreloadClear);
				LR.FunctionX("CameraFade_StartAlphaFade", CameraFade_StartAlphaFade);
				// From here on many entries bind callbacks defined on other classes; this file
				// only supplies their Lua names.
				LR.FunctionX("AppLoad_PostRequest",GameAppLoad.ToLua_PostRequest);
				LR.FunctionX("AppLoad_WaitRequest",GameAppLoad.ToLua_WaitRequest);
				LR.FunctionX("AppLoad_SetTicker",GameAppLoad.ToLua_SetLoadTicker);
				LR.FunctionX("AppLoad_SetStarted",GameAppLoad.ToLua_SetStarted);
				LR.FunctionX("AppLoad_GetInstance",GameAppLoad.ToLua_GetInstance);
				LR.FunctionX("PoolManager_LoadData", GameAppLoad.PoolManager_LoadData);
				LR.FunctionX("_Internal_CreateTimer",_Internal_CreateTimer);
				LR.FunctionX("_Internal_GetTimerQueue",_Internal_GetTimerQueue);
				LR.FunctionX("_Internal_InsertEvent",LuaToNetwork._Internal_InsertEvent);
				LR.FunctionX("FlushGold",FlushGold);
				LR.FunctionX("LoadAsset",LuaToLoadAsset.LoadAsset);
				LR.FunctionX("UnloadAsset",LuaToLoadAsset.UnloadAsset);
				LR.FunctionX("CacheAsset",LuaToLoadAsset.CacheAsset);
				LR.FunctionX("Log",LuaToLogger.Log);
				LR.FunctionX("LogNote",LuaToLogger.LogNote);
				LR.FunctionX("LogError",LuaToLogger.LogError);
				LR.FunctionX("LogWarning",LuaToLogger.LogWarning);
				LR.FunctionX("LogPerf",LuaToLogger.LogPerf);
				LR.FunctionX("GMReconnect",LuaToGMConfig.GMReconnect);
				LR.FunctionX("GMLoad",LuaToGMConfig.GMLoad);
				LR.FunctionX("SetGMConfig",LuaToGMConfig.SetGMConfig);
				LR.FunctionX("GetGMConfig",LuaToGMConfig.GetGMConfig);
				LR.FunctionX("GetGMConnected",LuaToGMConfig.GetGMConnected);
				LR.FunctionX("StrIsIP",LuaToGMConfig.StrIsIP);
				LR.FunctionX("AdMobInstall",LuaToGoogleMobileAds.GO_AdMobInstall);
				LR.FunctionX("AdMobReset",LuaToGoogleMobileAds.GO_AdMobReset);
				LR.FunctionX("AdMobRequestRewardBasedVideo",LuaToGoogleMobileAds.GO_RequestRewardBasedVideo);
				LR.FunctionX("AdMobRequestInterstitial",LuaToGoogleMobileAds.GO_RequestInterstitial);
				LR.FunctionX("AdMobRequestBanner",LuaToGoogleMobileAds.GO_RequestBanner);
				LR.FunctionX("AdMobCloseBanner",LuaToGoogleMobileAds.GO_CloseBanner);
				LR.FunctionX("AdMobShowRewardBasedVideo",LuaToGoogleMobileAds.GO_ShowRewardBasedVideo);
				LR.FunctionX("AdMobShowInterstitial",LuaToGoogleMobileAds.GO_ShowInterstitial);
				LR.FunctionX("AdMobShowBanner",LuaToGoogleMobileAds.GO_ShowBanner);
				LR.FunctionX("AdMobSetStatus",LuaToGoogleMobileAds.GO_AdMobSetStatus);
				LR.FunctionX("AdMobClearReward",LuaToGoogleMobileAds.GO_AdMobClearReward);
				LR.FunctionX("AdMobGetInstance",LuaToGoogleMobileAds.GO_AdMobGetInstance);
				LR.FunctionX("AdMobStatic",LuaToGoogleMobileAds.GO_AdMobStatic);
				LR.FunctionX("Game_PlaySound",LuaToPlaySound.PlaySound);
				LR.FunctionX("Game_StopSound",LuaToPlaySound.StopSound);
				LR.FunctionX("Game_PlayMusic",LuaToPlaySound.PlayMusic);
				LR.FunctionX("Game_StopMusic",LuaToPlaySound.StopMusic);
				LR.FunctionX("Game_SetMuteMusic",LuaToPlaySound.SetMuteMusic);
				LR.FunctionX("Game_IsSoundPlaying",LuaToPlaySound.IsSoundPlaying);
				LR.FunctionX("Game_SetSoundEnable",LuaToPlaySound.SetSoundEnable);
				LR.FunctionX("Game_SetMusicEnable",LuaToPlaySound.SetMusicEnable);
				LR.FunctionX("Game_GetSoundEnable",LuaToPlaySound.GetSoundEnable);
				LR.FunctionX("Game_GetMusicEnable",LuaToPlaySound.GetMusicEnable);
				LR.FunctionX("Game_GetMusicVolume",LuaToPlaySound.GetMusicVolume);
				LR.FunctionX("Game_GetSoundVolume",LuaToPlaySound.GetSoundVolume);
				LR.FunctionX("Game_SetMusicVolume",LuaToPlaySound.SetMusicVolume);
				LR.FunctionX("Game_SetSoundVolume",LuaToPlaySound.SetSoundVolume);
				LR.FunctionX("Game_EncryptString",Game_EncryptString);
				LR.FunctionX("Game_iOSSaveImg2Photo",iOSSaveImg2Photo);
				LR.FunctionX("BuyItem", BuyItem);
				LR.FunctionX("Restore", Restore);
				LR.FunctionX("IsIOS", IsIOS);
				LR.FunctionX("DeleteBill", DeleteBill);
				LR.FunctionX("CheckBill", CheckBill);
				LR.FunctionX("OpenGDPR", OpenGDPR);
				
				LR.FunctionX("Firebase_LogEvent", Firebase_LogEvent);
			}
		}

		/// <summary>
		/// Reads the target alpha, the duration and the ease as floats from arguments 1 to 3. An
		/// optional Lua function in argument 4 is wrapped as a delegate that runs after the fade.
		/// The third value passed to StartAlphaFade is a fixed 0.2, not an argument. Returns no
		/// results.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int CameraFade_StartAlphaFade(IntPtr L)
		{
			float targetAlpha = LR.Get<float>(1);
			float duration = LR.Get<float>(2);
			float ease = LR.Get<float>(3);
			TweenCallback aftercallback = null;
			if (LR.IsArg(4)) {
				var callback = LR.Get<LuaFunction>(4);
				if (callback != null) {
					aftercallback = LR.MakeDelegateV(callback).Invoke;
				}
			}
			CameraFade.StartAlphaFade(targetAlpha, duration, 0.2f, ease, aftercallback);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetTickCount(IntPtr L)
		{
			LD.lua_pushinteger(L, LuaToAddonMgr.GetTickCount());
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetUnityTickCount(IntPtr L)
		{
			// Converts Time.time from seconds to whole milliseconds by truncation; for example,
			// 12.3456 s becomes 12345.
			LD.lua_pushinteger(L, (int)(Time.time*1000.0f));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetUpdateTickCount(IntPtr L)
		{
			LD.lua_pushinteger(L, GlobalTimer.instance.tickUpdate);
			return 1;
		}

		/// <summary>
		/// Stores a delegate taking a string as the addon-loaded callback. When argument 1 yields
		/// no function, the callback is cleared instead.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int AddonLoadCallback(IntPtr L)
		{
			var func = LR.Get<LuaFunction>(1);
			if (func == null ) {
				LuaToAddonMgr.AddonLoadedCallback = null;
				return 0;
			}
			LuaToAddonMgr.AddonLoadedCallback = LR.MakeDelegateV<string>(func).InvokeL;
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetPerfTick(IntPtr L)
		{
			// Scales the raw tick by cpu_factor and floors it, then pushes it as a Lua number, not
			// an integer, so it is not cut to the int range.
			LD.lua_pushnumber(L, Math.Floor(TinyPerf.GetTick() * TinyPerf.cpu_factor));
			return 1;
		}

		/// <summary>
		/// Usage from Lua is PCall(f, ...), which returns ok followed by the results or the error
		/// message. For a stack of [f, a1, a2]: the traceback is pushed and moved to slot 1, giving
		/// [tb, f, a1, a2]. The pcall then gets 4-2 = 2 arguments with slot 1 as the handler.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int PCall(IntPtr L)
		{
			LuaScriptMgr.PushTraceBack(L);														// [-0,+1,~]
			LD.lua_insert(L, 1);																// [-1,+1,~]
			// -1 asks for every result; on failure the error message is left on top and logged.
			var retcode = LD.lua_pcall(L, LD.lua_gettop(L) -2 , -1, 1);					// [-(N+2),+M,~]
			if (retcode!=0)	{
				string lua_error = LD.lua_tostring(L, -1);
				FWDebugUtil.LogError( "[PCall] failed : {0}", (lua_error ?? string.Empty));
			}
			LD.lua_pushboolean(L, retcode==0);													// [-0,+1,~]
			// Popping the status into slot 1 overwrites the traceback handler. A success with
			// results r1 and r2 therefore ends as [true, r1, r2] and returns 3, and a failure ends
			// as [false, msg] and returns 2.
			LD.lua_replace(L, 1);																// [-1,+0,~]
			return LD.lua_gettop(L);															// [-0,+1,~]
		}

		/// <summary>
		/// Uses its own truth rules rather than Lua's. A number is true only when it is non-zero,
		/// so Check(0) is false even though 0 is truthy in Lua. None and nil are false, a boolean
		/// is returned as given, and light userdata is true when its pointer is non-zero.
		/// </summary>
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Check(IntPtr L)
		{
			var valueBool = false;
			switch(LD.lua_type(L,1)){
			case LT.LUA_TNUMBER:
				valueBool = (LD.lua_tonumber(L,1)!=0.0);
				break;
			case LT.LUA_TNONE:
			case LT.LUA_TNIL:
				valueBool = false;
				break;
			case LT.LUA_TBOOLEAN:
				// The boolean is pushed back unchanged and returned at once, skipping the shared
				// push below.
				LD.lua_pushvalue(L, 1);
				return 1;
			case LT.LUA_TLIGHTUSERDATA:
				valueBool = LD.lua_touserdata(L, 1) != IntPtr.Zero;
				break;
			case LT.LUA_TUSERDATA:
				// Full userdata counts as true only while the weak-object lookup still resolves
				// argument 1 to a non-null object.
				valueBool = (LuaToAddonMgr.Weak.GetObject(1) != null);
				break;
			default:
				// Strings, tables, functions and threads reach here, and since they are not nil
				// they give true.
				valueBool = !LD.lua_isnil(L, 1);
				break;
			}
			LD.lua_pushboolean(L, valueBool);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int GetRandomName(IntPtr L)
		{
			//	第一个是系统编码
			var checkutf8 = LD.lua_toboolean(L, 1);
			// TidyAutoNamed.Get1 receives the negation of the argument 1 boolean, so a missing
			// argument passes true.
			LD.lua_pushstring(L, TidyAutoNamed.Get1(!checkutf8));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int LoadModule(IntPtr L)
		{
			// Pushes true when LuaToAddonMgr.GetModule returns an addon for the name in argument
			// 1, false otherwise.
			var modulename = LD.lua_tostring(L, 1);
			var addon = LuaToAddonMgr.GetModule(L, modulename);
			LD.lua_pushboolean(L, addon!=null);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int RetryLoadModule(IntPtr L)
		{
			// An unknown name gives false without trying to load. A known addon with m_Ref_Module
			// at 0 or above has its script loaded again through LoadModuleScript. Otherwise it
			// goes through the full GetModule path.
			var modulename = LD.lua_tostring(L, 1);
			var addon = GCOptimize.X_TryGetValue(LuaToAddonMgr.mAddons, modulename);
			if( addon==null){
				LD.lua_pushboolean(L, false);
				return 1;
			}
			if( addon.m_Ref_Module >=0){
				LuaToAddonMgr.LoadModuleScript(addon);
			}
			else{
				addon = LuaToAddonMgr.GetModule(L, modulename);
			}
			// In the reload branch the addon stays non-null, so the result there is true whatever
			// LoadModuleScript does.
			LD.lua_pushboolean(L, addon!=null);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SceneLoad_Load(IntPtr L)
		{
			// Argument 1 is the scene name and argument 2 the async flag. Only an int in argument
			// 3 updates GlueScreen.glue_conf_s before the load; otherwise the earlier value stays
			// in effect.
			string scene = LR.Get<string>(1);
			bool async = LR.Get<bool>(2);
			if ( LuaRgsHelper.IsType(3,typeof(int)) ){
				GlueScreen.glue_conf_s=LR.Get<int>(3);
			}
			SceneLoad.Load(scene, async);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SceneLoad_GetProgress(IntPtr L)
		{
			LR.Put<float>(SceneLoad.progress);
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SceneLoad_Preload(IntPtr L)
		{
			string scene = LR.Get<string>(1);
			SceneLoad.Preload(scene);
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SceneLoad_PreloadClear(IntPtr L)
		{
			SceneLoad.PreloadClear();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SceneLoad_IsLoading(IntPtr L)
		{
			LR.Put<bool>(SceneLoad.IsLoading);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int PCallLuaFile(IntPtr L)
		{
			// Argument 3 is tested before anything is pushed, because loading the file changes
			// what sits at the top of the stack. Argument 1 is the file name, loaded with the
			// ".bytes" suffix. A failed load returns no results.
			bool hasEnv = LD.lua_istable(L,3) != 0;
			string luaFile = LR.Get<string>(1);
			if (!LuaToAddonMgr.LoadRawFile(luaFile, ".bytes")) {
				return 0;
			}
			if (hasEnv) {
				// The copy of the environment table is consumed by setfenv, which leaves the
				// loaded chunk back on top.
				LD.lua_pushvalue(L, 3); // x y g m(.) ...
				LD.lua_setfenv(L, -2); // x y g m ...
			}
			// With three arguments, bottom is 4, the slot of the chunk. The traceback is then
			// inserted beneath the chunk, taking that slot.
			var bottom = LD.lua_gettop(L); // x y g m ...
			LD.lua_pushstdcallcfunction(L, LuaToAddonMgr.mBaseState.tracebackFunction); // x y g m [tb]
			LD.lua_insert(L, -2); // x y g m tb ..
			if (LD.lua_pcall(L, 0, -1, -2) != 0) {
				string lua_last_error = LD.lua_tostring(L, -1);
				FWDebugUtil.LogError("[CallLuaFile] failed call file {0}, err {1}", luaFile, lua_last_error);
				return 0;
			}
			// The pcall consumes the chunk and leaves its results above the traceback. Two results
			// make the top 6, so 6 - 4 = 2 values are returned. An error returns none after
			// logging.
			return LD.lua_gettop(L) - bottom;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int _Internal_CreateTimer(IntPtr L)
		{
			// Argument 1 must be a function; otherwise a Lua error is raised. Argument 2 is the
			// command string and argument 3 the interval, both passed to GlobalTimer.CreateTimer.
			var updater = LR.Get<LuaFunction>(1);
			if (updater == null) {
				LD.luaL_error(L, "bad timer update function"); // no return
			} else {
				string command = LR.Get<string>(2);
				int interval = LR.Get<int>(3);
				GlobalTimer.instance.CreateTimer(updater, command, interval);
			}
			return 0;
		}

		/// <summary>
		/// Finds the LuaTimerQueue on the object, or adds one the first time. It then pushes the
		/// queue's Lua table, which is the single result the caller counts.
		/// </summary>
		static void GO_GetTimerQueue(GameObject obj)
		{
			var luaTimerQueue = obj.GetComponent<LuaTimerQueue>();
			if (luaTimerQueue == null) {
				luaTimerQueue = obj.AddComponent<LuaTimerQueue>();
			}
			luaTimerQueue.table.Push();
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int _Internal_GetTimerQueue(IntPtr L) // self = LuaToGameFunc._Internal_GetTimerQueue(self): queue
		{
			// Argument 1 is resolved to its .NET object. A Component is mapped to its GameObject,
			// and a GameObject is used directly. The Unity bool tests also fail for destroyed
			// objects.
			var obj = LuaToAddonMgr.mTranslator.getRawNetObject(L, 1);
			if (obj == null) {
				FWDebugUtil.LogError("timer queue self pointer is null");
				return 0; // nil
			}
			var comp = obj as Component;
			if (comp) {
				GO_GetTimerQueue(comp.gameObject);
				return 1; // timer queue
			}
			var go = obj as GameObject;
			if (go) {
				GO_GetTimerQueue(go);
				return 1; // timer queue
			}
			FWDebugUtil.LogError("timer queue self pointer is bad type : {0} = {1}", obj.GetType(), obj);
			return 1; // not nil
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int LuaGcSet(IntPtr L)
		{
			// The option string is argument 1 and the integer value argument 2. "trigger" is
			// clamped to 100..10000, so 50 becomes 100 and 20000 becomes 10000. "step" is clamped
			// to 2..4096, and "log" turns logging on for any non-zero value. The value as applied
			// is returned; an unknown option returns it unchanged without storing it, and a nil
			// option returns nil.
			var gcopt = LR.Get<string>(1);
			var gcarg = LR.Get<int>(2);
			if (gcopt != null) {
				if (gcopt == "trigger") { //  "trigger" count in kbytes
					if ( gcarg < 100 ) {
						gcarg = 100;
					} else if ( gcarg > 10000 ) {
						gcarg = 10000;
					}
					GlobalTimer.instance.luaGCTrigger = gcarg;
				} else if (gcopt == "step") { // step
					if ( gcarg < 2 ) {
						gcarg = 2;												
					} else if ( gcarg > 4 * 1024 ) {
						gcarg = 4 * 1024;
					}
					GlobalTimer.instance.luaGCStep = gcarg;
				} else if (gcopt == "log") { // log enable
					GlobalTimer.instance.luaGCLogEnable = (gcarg != 0);
				}
				LR.Put<int>(gcarg);
			} else {
				LR.PutNil();
			}
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int iOSSaveImg2Photo(IntPtr L)
		{
			// The path is used as given, without the persistent data path prefix. A missing file
			// gives false. Otherwise it is handed to SaveImg2Gallery and true is returned without
			// checking what that call did.
			string file = LD.lua_tostring(L,1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name "); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			if (!File.Exists(file))
			{
				LD.lua_pushboolean(L, false);
				return 1;	
			}
			AssetBundleUri.SaveImg2Gallery(file);
			LD.lua_pushboolean(L, true);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int BuyItem(IntPtr L)
		{
			// Forwards the string in argument 1 to iap.instance.BuyItem and returns nothing.
			string chanel = LR.Get<string>(1);
			iap.instance.BuyItem(chanel);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Restore(IntPtr L)
		{
			iap.instance.Restore();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int IsIOS(IntPtr L)
		{
			// Always pushes the integer 0, not a boolean. In Lua 0 counts as true, so callers must
			// compare the number.
			LD.lua_pushinteger(L, 0);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int DeleteBill(IntPtr L)
		{
			string content = LR.Get<string>(1);
			// Forwards the string in argument 1 to peltatro.DeleteBill.
			peltatro.DeleteBill(content);
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int CheckBill(IntPtr L)
		{
			peltatro.CheckBill();
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int FlushGold(IntPtr L)
		{
			// Signals the UI through a named event rather than a direct call.
			M5UI2DParent.CallOnEvent("BLOCKFUN_FLUSH_GOLD");
			return 0;
		}


		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int OpenGDPR(IntPtr L)
		{
			// Fetches the current Android activity through the UnityPlayer class and calls its
			// Java method ShowGDPR with no arguments, so it depends on the Android Java bridge.
			AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject activity = jc.GetStatic<AndroidJavaObject>("currentActivity");
       		activity.Call("ShowGDPR");
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int Firebase_LogEvent(IntPtr L)
		{
			string name = LR.Get<string>(1);
			string value = LR.Get<string>(2);

			// Both values are passed through as strings, with no checks here.
			GoogleFirebaseMgr.LogEvent(name, value);
			return 0;
		}
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int LoadDataText(IntPtr L)
		{
			// When argument 2 is truthy the name is used as a full path. Otherwise it is joined to
			// the persistent data path, so "save/a.txt" becomes persistentDataPath +
			// "/save/a.txt". A missing file gives false.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name "); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = string.Empty;
			if (LD.lua_toboolean(L, 2)) {
				fullPath = file;
			} else {
				fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			}
			if (!File.Exists(fullPath)) {
				LD.lua_pushboolean(L, false);
				return 1;	
			}
			try {
				byte[] BufferBin = File.ReadAllBytes(fullPath);
				// Pushes the raw file bytes with an explicit length, so binary content and
				// embedded zero bytes reach Lua unchanged, with no text decoding.
				LD.lua_pushlstring(L, BufferBin, BufferBin.Length);
				return 1;
			} catch (Exception e) {
				LD.luaL_error(L, "fail load file " + file + " : " + e.ToString()); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int SaveDataText(IntPtr L) // bool saveText(string fileName, string text, bool fullPath = false);
		{
			// Argument 3 chooses a full path or the persistent-data-relative path, as in
			// LoadDataText. When VerifyFileDir reports false, nothing is written and false is
			// returned.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			if (!LD.lua_isstring(L, 2)) {
				LD.luaL_error(L, "param is not a text"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = string.Empty;
			if (LD.lua_toboolean(L, 3)) {
				fullPath = file;
			} else {
				fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			}

			try {
				bool success = AssetBundleUri.VerifyFileDir(fullPath);
				if (success) {
					string text= LD.lua_tostring(L, 2);
					// FileMode.Create truncates an existing file, so the text replaces the old
					// contents entirely, encoded as UTF-8.
					using (var stream = File.Open(fullPath, FileMode.Create)) {
						byte[] bytes = Encoding.UTF8.GetBytes(text);
						stream.Write(bytes, 0, bytes.Length);
					}
				}
                LD.lua_pushboolean(L, success);
				return 1;
			} catch (SystemException e) {
				LD.luaL_error(L, "fail save file " + fullPath + " : " + e.ToString()); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetPwdMD5(IntPtr L)
		{
			// The MD5 input bytes come from Encoding.Default, so for non-ASCII input the hash
			// follows the platform's default encoding.
			string pwdString = LR.Get<string>(1);
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] result = md5.ComputeHash(Encoding.Default.GetBytes(pwdString));
			string md5Hex = null;
			// Each of the 16 hash bytes becomes two lowercase hex digits, giving 32 characters;
			// for example, byte 0x0A adds "0a". Appending to the initial null works because C#
			// concatenation treats null as empty.
			for(int i=0; i<result.Length; i++)
			{
				md5Hex +=result[i].ToString("x2");
			}
			LR.Put<string>(md5Hex);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int MakeLangAssetUri(IntPtr L)
		{
			string file = LR.Get<string>(1);
			LR.Put<string>(MBLocalization.MakeLangAssetUri(file));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int LoadLangFile(IntPtr L)
		{
			// Returns no result when loading fails, which Lua reads as nil. On success it reports
			// one value from the top of the stack.
			string path = LR.Get<string>(1);
			if (!MBLocalization.LoadLuaTextFile(path)) {
				return 0;
			}
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetDeviceID(IntPtr L)
		{
			LR.Put<string>(peltatro.GetDeviceID());
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int IsCN(IntPtr L)
		{
			// True only for Chinese, ChineseSimplified and ChineseTraditional; every other system
			// language gives false.
			var ans = 0;
			switch( Application.systemLanguage ) {
			case SystemLanguage.Chinese:
			case SystemLanguage.ChineseSimplified:
			case SystemLanguage.ChineseTraditional:
				ans = 1;
				break;
			}
			LD.lua_pushboolean(L, ans==1);
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int GetLang(IntPtr L)
		{
			LR.Put<string>(peltatro.GetCurLang());
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int IsFileExists(IntPtr L)
		{
			// Unlike the load and save functions, there is no full-path flag: the name is always
			// taken as relative to the persistent data path. An empty name gives false.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			LD.lua_pushboolean(L, File.Exists(fullPath));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]		
		static int OpenUrl(IntPtr L)
		{
			// Only a string argument opens a URL; any other argument is logged as an error, and
			// nothing is returned in either case.
			if( LR.IsType(1,typeof(string))){
				var url = LD.lua_tostring(L, 1);
				Application.OpenURL( url );
			}else{
				FWDebugUtil.LogError("openUrl parameters error");
			}
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int IsDir(IntPtr L)
		{
			// Checks for a directory, not a file, always under the persistent data path; an empty
			// name gives false.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			LD.lua_pushboolean(L, Directory.Exists(fullPath));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int LoadEncryptDataText(IntPtr L)
		{
			// The path rules and missing-file result match LoadDataText. The whole file is passed
			// to Encrypt.DecryptString. A null or empty decrypted text gives false, so an empty
			// string that was saved reads back as false.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = string.Empty;
			if (LD.lua_toboolean(L, 2)) {
				fullPath = file;
			} else {
				fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			}
			if (!File.Exists(fullPath)) {
				LD.lua_pushboolean(L, false);
				return 1;	
			}
			try {
				byte[] BufferBin = File.ReadAllBytes(fullPath);
				string text = null;
				Encrypt.DecryptString(ref BufferBin, out text);
				if (!string.IsNullOrEmpty(text)) {
				LR.Put<string>(text);
				}else{
                LD.lua_pushboolean(L, false);
				}
				return 1;
			} catch (Exception e) {
				LD.luaL_error(L, "fail load file " + fullPath + " : " + e.ToString()); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int SaveEncryptDataText(IntPtr L)
		{
			// Argument 3 is not read here: the file always goes under the persistent data path, so
			// it pairs with LoadEncryptDataText only when that call also omits its full-path flag.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			if (!LD.lua_isstring(L, 2)) {
				LD.luaL_error(L, "param is not a text"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string text = LD.lua_tostring(L, 2);
			string fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			try {
				bool success = AssetBundleUri.VerifyFileDir(fullPath);
				if (success) {
					FileStream stream = File.Open(fullPath, FileMode.Create);
					if (stream == null) {
						LD.luaL_error(L, "fail create file " + fullPath); // no return
						LD.lua_pushboolean(L, false);
						return 1;
					}
					byte[] bytes = null;
					// The file layout is one edition byte followed by the encrypted bytes, the
					// same layout Game_EncryptString returns. When the edition is 0 nothing is
					// written, which leaves the newly created file empty, yet the result still
					// follows VerifyFileDir.
					byte use_edition = Encrypt.EncryptString(ref text, out bytes);
					if (use_edition != 0) {
						stream.WriteByte(use_edition);
						stream.Write(bytes, 0, bytes.Length);
					}
					stream.Close();
					stream.Dispose();				
				}
				LD.lua_pushboolean(L, success);
				return 1;
			} catch (Exception e) {
				LD.luaL_error(L, "fail save file " + fullPath + " : " + e.ToString()); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int DeleteFile(IntPtr L) // deleteFile(filename, {true}); default as persistentDataPath
		{
			// The path rules match LoadDataText, and a missing file gives false. A failed delete
			// is logged and returns false rather than raising a Lua error.
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad file name"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = string.Empty;
			if (LD.lua_toboolean(L, 2)) {
				fullPath = file;
			} else {
				fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			}
			if (!File.Exists(fullPath)) {
				LD.lua_pushboolean(L, false);
				return 1;	
			}
			try {
				File.Delete(fullPath);
				LD.lua_pushboolean(L, true);
				return 1;
			} catch (System.Exception e) {
				FWDebugUtil.Exception(e, null);
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int DeleteFileByType(IntPtr L) // deleteFileByType(dir,filetype,{true}) filetype = ".txt"
		{
			// Arguments are the directory, the suffix, and an optional full-path flag that counts
			// only when argument 3 is present. If AssetBundleUri.VerifyDir reports false, a Lua
			// error is raised.
			string file = LR.Get<string>(1);
			if (string.IsNullOrEmpty(file)) {
				LD.luaL_error(L, "bad directory name"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string type = LR.Get<string>(2);
			if (string.IsNullOrEmpty(type)) {
				LD.luaL_error(L, "bad file type"); // no return
				LD.lua_pushboolean(L, false);
				return 1;
			}
			string fullPath = string.Empty;
			if (LR.IsArg(3) && LD.lua_toboolean(L, 3)) {
				fullPath = file;
			} else {
				fullPath = AssetBundleUri.persistentDataPath + "/" + file;
			}
			if (!AssetBundleUri.VerifyDir(fullPath)) {
				LD.luaL_error(L, "bad directory"); // no return
				LD.lua_pushboolean(L, false);
				return 1;	
			}
			try {
				// Only files directly in the directory are listed, not those in subdirectories.
				// The suffix match is ordinal and so case-sensitive: ".txt" matches "a.txt" but
				// not "a.TXT". An exception partway leaves the earlier deletions in place and
				// returns false.
				string[] files = Directory.GetFiles(fullPath);
				for (int i = 0, n = files.Length; i < n; ++i) {
					var fn = files[i];
					if (fn.EndsWith(type, StringComparison.Ordinal)) {
						FWDebugUtil.Log("DeleteFileByType:{0}", fn);
						File.Delete(fn);
					}
				}
				LD.lua_pushboolean(L, true);
				return 1;
			} catch (System.Exception e) {
				FWDebugUtil.Exception(e, null);
				LD.lua_pushboolean(L, false);
				return 1;
			}
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		static int VerifyFileDir(IntPtr L)
		{
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.lua_pushboolean(L, false);
				return 1;
			}
			// Takes the directory part of the path as given, with no persistent data path prefix;
			// for example, "save/a.txt" checks "save".
			LD.lua_pushboolean(L, AssetBundleUri.VerifyDir(Path.GetDirectoryName(file)));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int VerifyDir(IntPtr L)
		{
			string file = LD.lua_tostring(L, 1);
			if (string.IsNullOrEmpty(file)) {
				LD.lua_pushboolean(L, false);
				return 1;
			}
			// Unlike VerifyFileDir, the whole argument is treated as the directory.
			LD.lua_pushboolean(L, AssetBundleUri.VerifyDir(file));
			return 1;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int Game_EncryptString(IntPtr L)
		{
			// The result is one edition byte followed by the encrypted bytes. If the encryption
			// yields no bytes, no result is returned and Lua sees nil.
			string s = LR.Get<string>(1);
			byte[] bytes = null;
			byte use_edition = Encrypt.EncryptString(ref s, out bytes);
			if ( bytes != null ) {
				
				// For example, 5000 encrypted bytes need 5001 slots, more than the initial 4096,
				// so the buffer is replaced by one of 10000. Only bytes.Length + 1 bytes are
				// pushed, so stale data left from earlier, longer results never reaches Lua.
				if ( bytes.Length + 1 > GxEncryptStringByteBuf.Length ) {
					GxEncryptStringByteBuf = new byte[bytes.Length * 2];
				}
				GxEncryptStringByteBuf[0] = use_edition;
				Array.Copy(bytes, 0, GxEncryptStringByteBuf, 1, bytes.Length);
				LD.lua_pushlstring(L, GxEncryptStringByteBuf, bytes.Length+1);
				return 1;
			} else {
				return 0;
			}
		}
	}
}
