/*
 * Drives an update step by step with a Lua script. The asset bundle is loaded first, and
 * PreloadUpdateBundle must run before Init, because Init only reads the bundle already held in
 * updateBundleInfo. Init then instantiates the updater prefab from that bundle. Awake on the new
 * object creates a Lua state, replaces print, and publishes the C# callbacks as the global table
 * m6aux. sendVoidOpRetryUpdate loads the script bytes taken from the bundle, and doUpdate
 * repeatedly calls the function left on the Lua stack. Between calls it polls the shared asynTask
 * (downloads, dialogs, plain tasks) and reports back through the onProgress, onDialogUpdate and
 * onDownloadFinished globals. When the script ends with a number, 0 moves on to the game and 1
 * retries. The progress bar is split: the update fills 0 to 0.5, and scene loading fills the rest.
 */
using UnityEngine;
using System.Collections;
using System.Text;
using System.IO;
using LuaInterface;
using Waste;
using LitJson;
using System.Net;

/// <summary>
/// 游戏自动更新
/// </summary>
public class GameUpdater : MonoBehaviour {
    /// <summary>
    /// Bytes of a second Lua chunk that DoLoadUpdate runs before the main script; filled from the
    /// bundle's "extraScriptName" text asset.
    /// </summary>
    private static byte[] extraScript;
    private static string extraScriptName;
	/// <summary>
	/// Set by LoadUpdateBundle and consumed (reset to null) by DoLoadUpdatePrefab, so each load of
	/// the prefab needs a fresh LoadUpdateBundle call.
	/// </summary>
	private static GxWrapBundleInfo updateBundleInfo;
	/// <summary>
	/// Bundle kept after the prefab and scripts are read from it; OnDestroy unloads it together
	/// with every object loaded from it.
	/// </summary>
	private static UnityEngine.AssetBundle mBundleUpdater;
	// BEGIN 全局变量
	public static class NetworkProxy
	{
		private delegate NetworkReachability FuncGetNetworkType();
		
		/// <summary>
		/// The property reads through this delegate, which the static constructor points at
		/// Application.internetReachability; each read queries Unity again, nothing is cached.
		/// </summary>
		private static FuncGetNetworkType getNetworkType;
		
		static NetworkProxy()
		{
			getNetworkType = getNetworkTypeFromApplication;
		}
		
		private static NetworkReachability getNetworkTypeFromApplication()
		{
			return Application.internetReachability;
		}
		
		public static NetworkReachability NetworkType
		{
			get
			{
				return getNetworkType(); 
			}
		}
	}
	// END
	
	// BEGIN [http异步读取文件]
	private class AsyncTask
	{	
		/// <summary>
		/// Base task state polled by doUpdate: a task counts as busy while IsRunning is true, then
		/// hasError and errstr describe the outcome. errstr stays null until fireError sets it,
		/// because the constructor and finished() leave it alone.
		/// </summary>
		public AsyncTask()
		{
			IsRunning = true;
			hasError = false;
		}
		
		/// <summary>
		/// Clears the error flag but keeps any earlier errstr text.
		/// </summary>
		public void finished()
		{ 
			IsRunning = false;
			hasError = false;
		}
		
		public void fireError(string msg)
		{
			IsRunning = false;
			hasError = true;
			errstr = msg; 
		}
		
		public string errstr{ get; protected set; }
		public bool IsRunning{ get; protected set; }
		public bool hasError{ get; protected set; }
	}
	// END [http异步读取文件]
	
	private AsyncTask asynTask;
	
	// BEGIN [lua库]
	private static LuaState m_luaState;
	
	/// <summary>
	/// Static C# functions exposed to Lua. Each one reads its arguments from stack slots 1..,
	/// pushes its results and returns how many it pushed, so returning 0 gives nil in Lua.
	/// </summary>
	private class UpdateAuxFunc
	{
		/// <summary>
		/// Leaves the filled table on top of the stack for the caller to store. The string entries
		/// copy the AssetBundleUri values as they are at registration; later changes to those
		/// values do not reach Lua.
		/// </summary>
		public static void Register(System.IntPtr L)
		{
			LuaDLL.lua_newtable(L);
			
			RegisterFunction(L, "GetFileList", getFileList);
			RegisterFunction(L, "StartDownloadFile", startDownloadFile);
			RegisterFunction(L, "ShowDialog", showDialog);
			RegisterFunction(L, "CloseDialog", closeDialog);
			RegisterFunction(L, "GetFileMD5", getFileMD5);
			RegisterFunction(L, "MoveFile", moveFile);
			RegisterFunction(L, "CopyFile", copyFile);
			RegisterFunction(L, "SetVersion", setVersion);
			RegisterFunction(L, "FireProgress", fireProgress);
			RegisterFunction(L, "ReadFile", readFile);
			RegisterFunction(L, "DeleteFile", deleteFile);
			RegisterFunction(L, "ApplyPatch", applyPatch);
			RegisterFunction(L, "GetNetworkType", getNetworkType);
			RegisterFunction(L, "SetVerInfo", setVerInfo);
			RegisterFunction(L, "OpenUrl", openUrl);
			RegisterFunction(L, "CreateCommonAsyncTask", createCommonAsyncTask);
			RegisterFunction(L, "SetAsyncTaskFinished", setAsyncTaskFinished);
			RegisterFunction(L, "SetAsyncTaskError", setAsyncTaskError);
			RegisterFunction(L, "GetLocaleText", getLocaleText);
			RegisterFunction(L, "GetConfig", getConfig);
			RegisterFunction(L, "GetVersionCompare", getVersionCompare);
			RegisterFunction(L, "PingByUDPAddr", PingByUDPAddr);
			
			RegisterString(L, "appVer", AssetBundleUri.appVersion);
			RegisterString(L, "currentVer", AssetBundleUri.currentVersion);
			RegisterString(L, "updateDir", AssetBundleUri.m_dir_update);
			RegisterString(L, "versDir", AssetBundleUri.m_dir_vers);
			RegisterString(L, "platform", AssetBundleUri.m_app_platform);
			RegisterString(L, "appSign", AssetBundleUri.m_app_sign);
		}
		
		/// <summary>
		/// Key and value are pushed above the table, so lua_settable at -3 writes into the table
		/// and pops both, leaving the table on top for the next entry.
		/// </summary>
		private static void RegisterFunction(System.IntPtr L, string name, LuaCSFunction func)
		{
			LuaDLL.lua_pushstring(L, name);
			LuaDLL.lua_pushstdcallcfunction(L, func, 0);
			LuaDLL.lua_settable(L, -3);
		}
		
		private static void RegisterString(System.IntPtr L, string name, string value)
		{
			LuaDLL.lua_pushstring(L, name);
			LuaDLL.lua_pushstring(L, value);
			LuaDLL.lua_settable(L, -3);
		}
		
        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int print(System.IntPtr L)
        {
            string msg = "LUA: " + DbgStrFormat(L);

            DbgLog(msg);

            return 0;
        }

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getFileList(System.IntPtr L)
		{
			// Returns a 1-based Lua array of the full paths of the files directly in the directory
			// (subdirectories are not searched); two files give {[1]=first, [2]=second}.
			string path = LuaDLL.lua_tostring(L, 1);
			LuaDLL.lua_newtable(L);
			int i = 1;
			foreach (string s in Directory.GetFiles(path))
			{
				LuaDLL.lua_pushinteger(L, i++);
				LuaDLL.lua_pushstring(L, s);
				LuaDLL.lua_settable(L, -3);	
			}
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int startDownloadFile(System.IntPtr L)
		{
            // Lua call form: StartDownloadFile(uri, path [, expectedSize]). Nothing is returned;
            // the result shows up in mInstance.asynTask, which doUpdate polls and then passes to
            // onDownloadFinished.
            if (LuaDLL.lua_gettop(L) >= 2 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
			{
				string uri = LuaDLL.lua_tostring(L, 1);
				string path = LuaDLL.lua_tostring(L, 2);
				int expectedSize = -1;
				
				if (LuaDLL.lua_gettop(L) >= 3 && LuaDLL.lua_type(L, 3) == LuaTypes.LUA_TNUMBER) {
					expectedSize = (int)LuaDLL.lua_tonumber(L, 3);
				}
				
				DbgLog("download {0}", uri);
				// With no positive expected size, a partial file cannot be told from a complete
				// one, so any old file is removed and the download starts at byte 0.
				if (expectedSize <= 0 && File.Exists(path)) {
					File.Delete(path);
				}
				
				HttpWebRequest req = null;
				try
				{
					int	existentLength;
					// OpenOrCreate makes sure the file exists; its length is the number of bytes
					// already present, and it becomes the resume offset.
					using (FileStream fs = new FileStream(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read)) {
						existentLength = (int)fs.Length;
					}
					
					// No request is needed once the file is at least the expected size, for
					// example 1000 bytes on disk with 1000 expected; the helper becomes the task,
					// already finished, so doUpdate goes straight to onDownloadFinished.
					if (expectedSize > 0 && existentLength >= expectedSize) {
						mInstance.asynTask = StreamCopyHelper.instance;
						mInstance.asynTask.finished();
					} else {
						req = (HttpWebRequest)WebRequest.Create(uri);
						// Requests everything from the offset to the end: 400 bytes on disk asks
						// for bytes 400 onward, and an empty file asks for the whole resource.
						req.AddRange(existentLength);
						// The HttpTask constructor sends the request at once; the response is
						// handled on a callback.
						mInstance.asynTask = new HttpTask(req, path);
					}
				}
				catch (System.Exception ex)
				{
					if (req != null) {
						req.Abort();
					}
					
					DbgLogErr("download got exception: ({0}){1}", ex.GetType().ToString(), ex.Message);
					// The error is reported through the helper, which becomes the current task so
					// that onDownloadFinished sees it.
					mInstance.asynTask = StreamCopyHelper.instance;
					StreamCopyHelper.instance.fireError(ex.Message);
				}
			} else {
                // asynTask is left unchanged here, so onDownloadFinished receives whatever task
                // was current before.
                FWDebugUtil.LogError("startDownloadFile parameters error.");
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int createCommonAsyncTask(System.IntPtr L)
		{
			// A bare running task that Lua ends itself through SetAsyncTaskFinished or
			// SetAsyncTaskError; until then, doUpdate keeps waiting.
			mInstance.asynTask = new AsyncTask();
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int setAsyncTaskFinished(System.IntPtr L)
		{
			// Expects a current task to exist, that is, a step has already created or started one.
			mInstance.asynTask.finished();
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int setAsyncTaskError(System.IntPtr L)
		{
            // Without a string message the task is left untouched and keeps running.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string msg = LuaDLL.lua_tostring(L, 1);
				mInstance.asynTask.fireError(msg);
			}
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getLocaleText(System.IntPtr L)
		{
            // Returns the localized text from GameAppVers for the key; a non-string argument
            // returns nothing (nil).
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string msg = LuaDLL.lua_tostring(L, 1);
				LuaDLL.lua_pushstring(L, GameAppVers.getLocaleText(msg));
				return 1;
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getConfig(System.IntPtr L)
		{
			// Three outcomes: a key missing from the route config returns "", a present non-empty
			// value returns that value, and a missing config or an empty value returns nothing
			// (nil).
			if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string key = LuaDLL.lua_tostring(L, 1);
				JsonData cfg = GameAppVers.mRouteCfg;
				if (cfg != null)
				{
					if (!cfg.ContainKey(key))
					{
						LuaDLL.lua_pushstring(L, string.Empty);
						return 1;
					}
					
					string val = cfg[key].AsString;
					if (!string.IsNullOrEmpty(val))
					{
						LuaDLL.lua_pushstring(L, val);
						return 1;
					}
				}
			}
			else
			{
				FWDebugUtil.LogError("getConfig parameters error");
			}
			
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int openUrl(System.IntPtr L)
		{
			if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string url = LuaDLL.lua_tostring(L, 1);
				Application.OpenURL(url);
			}
			else
			{
				FWDebugUtil.LogError("openUrl parameters error");
			}


			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int setVerInfo(System.IntPtr L)
		{
            // The argument must be a string, but its value is not read; the version label is
            // simply set to empty.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				mInstance.m_VersionLabel.text = string.Empty;
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getNetworkType(System.IntPtr L)
		{
			// Returns the name of the Unity enum value, for example "NotReachable" or
			// "ReachableViaLocalAreaNetwork".
			LuaDLL.lua_pushstring(L, NetworkProxy.NetworkType.ToString());
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getFileMD5(System.IntPtr L)
		{
            // Returns the file's MD5 as 32 lowercase hex characters: BitConverter gives
            // "AB-CD-...", and the dashes are removed and the text lowered to "abcd...". A missing
            // file or a bad argument returns nil.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string filepath = LuaDLL.lua_tostring(L, 1);
				if (File.Exists(filepath))
				{
					using (System.IO.FileStream file = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read)) 
					{
						System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
						byte[] hashval = md5.ComputeHash(file);
						string md5str = System.BitConverter.ToString(hashval).Replace("-","").ToLower();
						LuaDLL.lua_pushstring(L, md5str);
					}
				}
				else
				{
					LuaDLL.lua_pushnil(L);
				}
			}
			else
			{
				FWDebugUtil.LogError("getFileMD5 parameters error");
				LuaDLL.lua_pushnil(L);
			}
			
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int moveFile(System.IntPtr L)
		{
            // MoveFile(from, to) overwrites the target and returns true on success; File.Move
            // refuses an existing destination, hence the delete first.
            if (LuaDLL.lua_gettop(L) >= 2
                && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING
                && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
			{
				string fpath = null;
				string tpath = null;
				
				try
				{
					fpath = LuaDLL.lua_tostring(L, 1);
					tpath = LuaDLL.lua_tostring(L, 2);
					
					if (File.Exists(tpath)) {
						File.Delete(tpath);
					}
					
					File.Move(fpath, tpath);
					LuaDLL.lua_pushboolean(L, true);
				}
				catch (System.Exception ex)
				{
					FWDebugUtil.LogError("moveFile failed, {0} ({1} => {2})", ex.Message, fpath, tpath);
					// A failed move returns false, as does a failed copyFile.
					LuaDLL.lua_pushboolean(L, false);
				}
			}
			else
			{
				FWDebugUtil.LogError("moveFile parameters error");
				LuaDLL.lua_pushboolean(L, false);
			}
			
			return 1;
		}
		

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int setVersion(System.IntPtr L)
		{
            // Stores the client version string in PlayerPrefs under the key held in
            // GameAppVers.mPrefsClientVer; a failure is only logged.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string ver = null;
				try {
					ver = LuaDLL.lua_tostring(L, 1);
					PlayerPrefs.SetString( GameAppVers.mPrefsClientVer, ver );
				}
				catch (System.Exception ex)
				{
					DbgLogErr("setVersion failed, {0}({1})", ver, ex.Message);
				}
			} else {
                FWDebugUtil.LogError("setVersion parameters error.");
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int fireProgress(System.IntPtr L)
		{
            // Lua argument order is (text, percent); SetProgress maps the percent onto the first
            // half of the bar.
            if (LuaDLL.lua_gettop(L) >= 2 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TNUMBER)
			{
                mInstance.SetProgress(LuaDLL.lua_tonumber(L, 2), LuaDLL.lua_tostring(L, 1));
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int readFile(System.IntPtr L)
		{
            // Returns the whole file as one string; a missing file or a bad argument returns nil.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string filepath = LuaDLL.lua_tostring(L, 1);
				if (File.Exists(filepath))
				{
					LuaDLL.lua_pushstring(L, File.ReadAllText(filepath));
					return 1;
				}
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int deleteFile(System.IntPtr L)
		{
            // A missing file is ignored; nothing is returned either way.
            if (LuaDLL.lua_gettop(L) >= 1 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING)
			{
				string filepath = LuaDLL.lua_tostring(L, 1);
				if (File.Exists(filepath)) {
					File.Delete(filepath);
				}
			}
			
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int copyFile(System.IntPtr L)
		{
            if (LuaDLL.lua_gettop(L) >= 2
                && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING
                && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
			{
				string fpath = null;
				string tpath = null;
				
				try
				{
					fpath = LuaDLL.lua_tostring(L, 1);
					tpath = LuaDLL.lua_tostring(L, 2);
					
					// File.Copy without the overwrite flag throws on an existing target, so the
					// target is removed first to let CopyFile(from, to) replace it.
					if (File.Exists(tpath)) {
						File.Delete(tpath);
					}
					
					File.Copy(fpath, tpath);
					LuaDLL.lua_pushboolean(L, true);
				}
				catch (System.Exception ex)
				{
					DbgLogErr("copyFile failed, {0} ({1} => {2})", ex.Message, fpath, tpath);
					LuaDLL.lua_pushboolean(L, false);
				}
			}
			else
			{
				FWDebugUtil.LogError("copyFile parameters error");
				LuaDLL.lua_pushboolean(L, false);
			}
			
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int applyPatch(System.IntPtr L)
		{
            // ApplyPatch(patchPath, dir) returns true only if the patch file exists and applying
            // it throws nothing; the updater object is disposed straight after the patch.
            if (LuaDLL.lua_gettop(L) >= 2
                && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING
                && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING)
			{
				string ppath = null;
				
				try
				{
					ppath = LuaDLL.lua_tostring(L, 1);
					string sdir = LuaDLL.lua_tostring(L, 2);
					
					if (File.Exists(ppath))
					{
						using (Waste.PkgTools.Xpq3Updater m = new Waste.PkgTools.Xpq3Updater(sdir))
						{
							m.applyPatch(ppath);
						}
						
						LuaDLL.lua_pushboolean(L, true);
					}
					else
					{
						LuaDLL.lua_pushboolean(L, false);
					}
				}
				catch (System.Exception ex)
				{
                    DbgLogErr("applyPatch failed, {0}({1})", ppath, ex.Message);
					LuaDLL.lua_pushboolean(L, false);
				}
			}
			else
			{
				FWDebugUtil.LogError("applyPatch parameters error");
				LuaDLL.lua_pushboolean(L, false);
			}
			
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int showDialog(System.IntPtr L)
		{
			// Both dialog functions are registered but do nothing and return nothing.
			return 0;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int closeDialog(System.IntPtr L)
		{
			return 0;
		}

		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		private static int getVersionCompare(System.IntPtr L)
		{
			// Returns GameAppVers.checkVersionCompare(first, second); bad arguments return -1
			// instead.
			if (LuaDLL.lua_gettop(L) >= 2 && LuaDLL.lua_type(L, 1) == LuaTypes.LUA_TSTRING && LuaDLL.lua_type(L, 2) == LuaTypes.LUA_TSTRING) 
			{
				string verSelect = LuaDLL.lua_tostring(L, 1);
				string verCurrent = LuaDLL.lua_tostring(L, 2);
				
				LuaDLL.lua_pushnumber(L, GameAppVers.checkVersionCompare(verSelect, verCurrent));
				return 1;
			}

			FWDebugUtil.LogError("getVersionCompare parameters error");
			LuaDLL.lua_pushnumber(L, -1);
			
			return 1;
		}
		
		[MonoPInvokeCallback(typeof(LuaCSFunction))]
		public static int PingByUDPAddr(System.IntPtr L)
		{
			LuaDLL.lua_pushboolean(L, GameAppVers.PingByUDPAddr());
			return 1;
		}
		
		/// <summary>
		/// One shared task that copies a response stream into a file in 2048-byte chunks by
		/// chaining BeginRead callbacks. The constructor publishes itself as instance, and doUpdate
		/// creates it in a using block, so startDownloadFile and HttpTask find it only while
		/// doUpdate is running.
		/// </summary>
		public class StreamCopyHelper : AsyncTask, System.IDisposable
		{
			public static StreamCopyHelper instance
			{ get; private set; }
			
			public StreamCopyHelper()
			{
				mInStream = null;
				mOutStream = null;
				mBuff = new byte[2048];
				
				IsRunning = false;
				hasError = false;
				
				instance = this;
			}
			
			/// <summary>
			/// Counts bytes in the target file, including any resumed prefix: 400 bytes already on
			/// disk plus one 2048-byte read gives 2448. doUpdate passes this count to onProgress.
			/// </summary>
			public int countOfFinished
			{ get; private set; }
			
			/// <summary>
			/// Clears the shared instance and closes whichever streams were attached.
			/// </summary>
			public void Dispose()
			{
				instance = null;
				IsRunning = false;
				
				if (mInStream != null) {
					mInStream.Close();
				}
				
				if (mOutStream != null) {
					mOutStream.Close();
				}
			}
			
			/// <summary>
			/// Only the first read starts here; every later read is issued from DoRead. The
			/// callbacks run on whatever thread completes the read.
			/// </summary>
			public void StartCopy(Stream ins, Stream os, int curCount)
			{
				mInStream = ins;
				mOutStream = os;
				countOfFinished = curCount;
				
				IsRunning = true;
				hasError = false; 
				errstr = string.Empty;
				
				mInStream.BeginRead(mBuff, 0, mBuff.Length, DoRead, this);
			}
			
			/// <summary>
			/// EndRead exceptions become -100 so they fall into the error branch. A read of 0 is
			/// end of stream and counts as success; errstr stays as StartCopy left it (empty) on
			/// errors. If Stop has cleared IsRunning, the data is dropped and no further read is
			/// issued.
			/// </summary>
			void DoRead(System.IAsyncResult ar)
			{
				int ret;
				try
				{
					ret = mInStream.EndRead(ar);
				}
				catch (System.Exception ex)
				{
					Debug.LogErrorFormat("[StreamCopy]got error, {0}", ex.Message);
					ret = -100;
				}
				
				if (IsRunning)
				{
					if (ret > 0)
					{
						mOutStream.Write(mBuff, 0, ret);
						countOfFinished += ret;
						mInStream.BeginRead(mBuff, 0, mBuff.Length, DoRead, ar.AsyncState);
					}
					else if (ret == 0)
					{
						mInStream.Close();
						mOutStream.Close();
						IsRunning = false;
					}
					else
					{
						mInStream.Close();
						mOutStream.Close();
						hasError = true;
						IsRunning = false;
					}
				}
			}
			
			/// <summary>
			/// Only clears the flag; the chain stops at the next DoRead, and the streams are closed
			/// later by Dispose.
			/// </summary>
			public void Stop()
			{
				IsRunning = false;
			}
			
			private Stream mInStream;
			private Stream mOutStream;
			
			private byte[] mBuff;
		}
		
		/// <summary>
		/// While a DialogTask is current, doUpdate calls the Lua global onDialogUpdate at each poll
		/// until close() is called.
		/// </summary>
		public class DialogTask : AsyncTask
		{
			public DialogTask()
			{
				IsRunning = true;
				hasError = false;
			}
			
			public void close()
			{
				IsRunning = false;
			}
		}
		
		public class HttpTask : AsyncTask
		{
			private string mFilepath;
			private HttpWebRequest request;
			
			public HttpTask(HttpWebRequest req, string filePath)
			{
				IsRunning = true;
				hasError = false;
				
				mFilepath = filePath;
				this.request = req;
				
				// This sets the validation callback for the whole process, so it applies to every
				// later request, not only this one; a certificate is accepted only when there are
				// no SSL policy errors.
				System.Net.ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
				request.BeginGetResponse(DoResult, this);
			}
			
			private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
			{
				return errors == System.Net.Security.SslPolicyErrors.None;
			}
			
			/// <summary>
			/// Runs on the response callback. On a 2xx status the file is opened for appending, its
			/// current length seeds the byte count, and the helper takes over as
			/// mInstance.asynTask, which moves doUpdate into progress reporting.
			/// </summary>
			void DoResult(System.IAsyncResult ar)
			{
				HttpTask http = ar.AsyncState as HttpTask;
				HttpWebResponse resp = null;
				try
				{
					resp = (HttpWebResponse)http.request.EndGetResponse(ar);
					if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300)
					{
						Stream ins = resp.GetResponseStream();
						FileStream fs = new FileStream(http.mFilepath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
						int curCount = (int)fs.Length;
						StreamCopyHelper.instance.StartCopy(ins, fs, curCount);
						mInstance.asynTask = StreamCopyHelper.instance;
					}
					else if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
					{
						resp.Close();
						finished();
					}
					else
					{
						resp.Close();
						fireError(string.Format("http error:({0}){1}", resp.StatusCode, resp.StatusDescription));
					}
				}
				catch (WebException ex)
				{
					fireError(ex.Message);
					http.request.Abort();
				}
				catch (System.Exception ex)
				{
					http.request.Abort();
					fireError(ex.Message);
					
					if (resp != null) {
						resp.Close();
					}
				}
			}
		}
	}
	// END [lua库]
	
	// BEGIN Lua通信
	public static void Init()
	{
		updaterLoadCount ++;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
        CoroutineToolX.X_StartBoostCoroutine(GameApp.mInstance, "UpdaterWrap", DoUpdaterRoutine());
	}
	
	/// <summary>
	/// Bundle path, the loaded bundle, and the optional LoadAllAssetsAsync request started by
	/// PreloadUpdateBundle.
	/// </summary>
	private class GxWrapBundleInfo
	{
		public string uri;
		public UnityEngine.AssetBundle bundle;
		public AssetBundleRequest request;
	}
	
	/// <summary>
	/// Order: unload on reload, wait for any preload request, then instantiate the prefab.
	/// mInstance is set by the Awake of the updater object; if it is still null, no update starts.
	/// </summary>
	private static IEnumerator DoUpdaterRoutine()
	{
		if (updaterLoadCount > 1) {
			//重新载入更新程序。卸载之前的资源
			yield return CoroutineTool.SafeCoroutine("GameUpdater.UnloadAll", GameAppVers.UnloadAll());
		}
		
		if (updateBundleInfo != null)
		{
			AssetBundleRequest req = updateBundleInfo.request;
			if (req != null) {
				while (!req.isDone) {
					yield return null;
				}
			}
		}
		
		if (!LoadUpdateAssets()) {
			yield break;
		}
		
		if (mInstance != null)
        {
			mInstance.sendVoidOpRetryUpdate();
        }
	}
	
	/// <summary>
	/// Returns false when no prefab could be taken from the bundle; otherwise the copy is named
	/// "GameUpdater".
	/// </summary>
	private static bool LoadUpdateAssets()
	{
		GameObject updateGo;
		DoLoadUpdatePrefab(out updateGo);
		
		if (updateGo == null) {
			FWDebugUtil.LogError("[GameUpdateBundle]load update object failed.");
			return false;
		}
		
		var go = GameObject.Instantiate(updateGo);
		go.name = "GameUpdater";
		
		return true;
	}
	// END 更新程序资源
	
	// BEGIN [更新程序资源]
	private static void DoLoadUpdatePrefab(out GameObject updateGo)
	{
		updateGo = null;
		if (updateBundleInfo == null) { 
			return;
		}
		
		GxWrapBundleInfo gx = updateBundleInfo;
		updateBundleInfo = null;
		
		UnityEngine.AssetBundle ab = gx.bundle;
		
		if (ab == null) {
			return;
		}
		
		updateGo = ab.LoadAsset<GameObject>("GameUpdater.prefab");
		
		TextAsset ta = ab.LoadAsset<TextAsset>("updateScript");
		if (ta != null) {
			scriptFile = ta.bytes;
		}
		
		ta = ab.LoadAsset<TextAsset>("extraScriptName");
		if (ta != null) {
			extraScript = ta.bytes;
		}
		
		mBundleUpdater = ab;
	}
	
	/// <summary>
	/// Prefers a bundle in the update directory and falls back to the copy under
	/// Application.dataPath + "!assets/". On a failed load the info object stays with a null
	/// bundle, so later calls do not retry until DoLoadUpdatePrefab clears it.
	/// </summary>
	private static void LoadUpdateBundle()
	{
		if (updateBundleInfo != null) {
			return;
		}
		
		updateBundleInfo = new GxWrapBundleInfo();
		
		string path = AssetBundleManager.updateGameBundleName;
		string uri = AssetBundleUri.m_dir_update + path;
		if (!File.Exists(uri)) {
			uri = Application.dataPath + "!assets/" + path;
		}
		
		updateBundleInfo.uri = uri;
		UnityEngine.AssetBundle ab = UnityEngine.AssetBundle.LoadFromFile(uri);
		if (ab == null) {
			FWDebugUtil.LogError("[GameUpdater]load update bundle failed. {0}", uri);
			return;
		}
		
		updateBundleInfo.bundle = ab;
	}
	
	/// <summary>
	/// Starts loading all assets in the background so that DoUpdaterRoutine can wait on the request
	/// before reading them.
	/// </summary>
	public static void PreloadUpdateBundle()
	{
		LoadUpdateBundle();
		
		var ab = updateBundleInfo.bundle;
		if (ab == null) {
			return;
		}
		
		updateBundleInfo.request = ab.LoadAllAssetsAsync();
	}
	// END [更新程序资源]	
	
	private IEnumerator doUpdate()
	{
		yield return null;
		
		System.IntPtr L = m_luaState.L;
        // The helper lives as long as the loop; disposing it clears StreamCopyHelper.instance and
        // closes any open streams.
        using (UpdateAuxFunc.StreamCopyHelper helper = new UpdateAuxFunc.StreamCopyHelper())
        {
            while (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TFUNCTION)
            {
                // The traceback sits just below the function at -2. On error the message stays on
                // top, so after the break the final type check reports it as the wrong exit type.
                if (LuaDLL.lua_pcall(L, 0, 0, -2) != 0)
                {
                    DbgError(LuaDLL.lua_tostring(L, -1));
                    break;
                }

                yield return CoroutineTool.waitForFixedUpdate;

                // asynTask is never reset between steps, so a step that starts no task is waited
                // on, and reported, with the previous task's state.
                while (asynTask != null && asynTask.IsRunning)
                {
                    yield return CoroutineTool.waitForSeconds_0_2;

                    // Error-handler indices count the traceback below the pushed function and its
                    // arguments: -3 with one argument, -2 with none. A missing handler leaves nil
                    // on the stack, which is popped.
                    if (asynTask == helper)
                    {
                        LuaDLL.lua_getglobal(L, "onProgress");
                        if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TFUNCTION)
                        {
                            LuaDLL.lua_pushnumber(L, helper.countOfFinished);
                            if (LuaDLL.lua_pcall(L, 1, 0, -3) != 0)
                            {
                                DbgError(LuaDLL.lua_tostring(L, -1));
                                LuaDLL.lua_pop(L, 1);
                            }
                        }
                        else
                        {
                            LuaDLL.lua_pop(L, 1);
                        }
                    }
                    else if (asynTask.GetType() == typeof(UpdateAuxFunc.DialogTask))
                    {
                        LuaDLL.lua_getglobal(L, "onDialogUpdate");
                        if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TFUNCTION)
                        {
                            if (LuaDLL.lua_pcall(L, 0, 0, -2) != 0)
                            {
                                DbgError(LuaDLL.lua_tostring(L, -1));
                                LuaDLL.lua_pop(L, 1);
                            }
                        }
                        else
                        {
                            LuaDLL.lua_pop(L, 1);
                        }
                    }
                    else if (asynTask.GetType() == typeof(UpdateAuxFunc.HttpTask))
                    {

                    }
                }

                if (asynTask != null && asynTask.hasError)
                {
                    DbgError(asynTask.errstr);
                }

                LuaDLL.lua_getglobal(L, "onDownloadFinished");
                if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TFUNCTION)
                {
                    if (asynTask != null)
                    {
                        LuaDLL.lua_pushboolean(L, asynTask.hasError);
                        LuaDLL.lua_pushstring(L, asynTask.errstr);
                    }
                    else
                    {
                        LuaDLL.lua_pushnil(L);
                        LuaDLL.lua_pushnil(L);
                    }

                    // The two arguments are the error flag and text, or two nils when no task was
                    // created; the traceback sits below the function and both, at -4. The one
                    // result left on the stack (or the error message) is what the loop condition
                    // tests next.
                    if (LuaDLL.lua_pcall(L, 2, 1, -4) != 0)
                    {
                        DbgError(LuaDLL.lua_tostring(L, -1));
                    }
                }
            }
        }

		// Exit codes: 0 animates the bar to half and switches to the game, 1 retries after 0.5 s,
		// and any other number is only logged.
		if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TNUMBER) {
			int ret = (int)LuaDLL.lua_tonumber(L, -1);
			if (ret == 0) {
				// update完成
                CoroutineToolX.X_StartBoostCoroutine(mInstance, "Waiting2Game", this.Waiting2Game());
			} else if (ret == 1) {
                CoroutineToolX.X_StartBoostCoroutine(mInstance, "Waiting2Retry", this.Waiting2Retry());
			} else {
				DbgLogErr("[GameUpdater] got update error, {0}", ret);
			}
		} else {
			DbgLogErr("[GameUpdater]got wrong exit type, {0}", LuaDLL.lua_type(L, -1));
		}
	}

    /// <summary>
    /// Bytes of the main Lua chunk, filled from the bundle's "updateScript" text asset.
    /// </summary>
    public static byte[] scriptFile = null;
	
	[SerializeField]
	public UILabel m_VersionLabel;
	[SerializeField]
	public UILabel m_ProgressText;
	[SerializeField]
	public UILabel m_PromptTitle;
	[SerializeField]
	public UIProgressBar m_ProgressBar;
	
	[SerializeField]
	public GameObject m_LOGO_zh;
	[SerializeField]
	public GameObject m_LOGO_us;
	
	/// <summary>
	/// The live updater, set in Awake and cleared in OnDestroy; the static Lua callbacks reach the
	/// UI and asynTask through it.
	/// </summary>
	private static GameUpdater mInstance;
	private static int updaterLoadCount;
	
	void Awake()
	{
		mInstance = this;
		DoInit();
	}

	void DoInit()
	{
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

        ToLuaInject();
	}
	
	/// <summary>
	/// Each Awake builds a new Lua state with cjson loaded, the custom print, and the m6aux table.
	/// </summary>
	void ToLuaInject()
	{
		m_luaState = new LuaState();
		
		System.IntPtr L = m_luaState.L;
		
        LuaDLL.luaopen_cjson(L);
        LuaDLL.luaopen_cjson_safe(L);
        
        LuaDLL.lua_pushstdcallcfunction(L, UpdateAuxFunc.print, 0);
        LuaDLL.lua_setfield(L, LuaIndexes.LUA_GLOBALSINDEX, "print");
        
		UpdateAuxFunc.Register(L);
		// Register left the table on top; lua_setfield pops it into the global m6aux.
		LuaDLL.lua_setfield(L, LuaIndexes.LUA_GLOBALSINDEX, "m6aux");
	}
	
	/// <summary>
	/// Shuts down in this order: the Lua state, the helper's copy chain, then the bundle with every
	/// asset loaded from it.
	/// </summary>
	void OnDestroy()
	{
		if (m_luaState != null)
		{
			m_luaState.Dispose();
			m_luaState = null;
		}

        if (UpdateAuxFunc.StreamCopyHelper.instance != null)
        {
            UpdateAuxFunc.StreamCopyHelper.instance.Stop();
        }

		if (mBundleUpdater != null)
		{
			mBundleUpdater.Unload(true);
			mBundleUpdater = null;
		}
		
		mInstance = null;
    }
	
	/// <summary>
	/// Releases only the Lua state; the updater object stays alive to animate the scene load.
	/// </summary>
	void OnDestroyLua()
	{
		if (m_luaState != null)
		{
			m_luaState.Dispose();
			m_luaState = null;
		}
	}

    /// <summary>
    /// The update owns the first half of the bar: 0.8 shows as 0.4.
    /// </summary>
    void SetProgress(double percent)
	{
        m_ProgressBar.value = (float)percent * 0.5f;
	}

    void SetProgress(double percent, string text)
    {
        // A negative percent changes only the title: -0.5 floors to -1 and leaves the bar alone,
        // while 0.6 sets the bar to 0.3.
        int alert = Mathf.FloorToInt((float)percent);
        if (alert > -1)
        {
            m_ProgressBar.value = (float)percent * 0.5f;
        }

        m_PromptTitle.text = text;
    }

    public void OnProgressChange()
    {
		// Shows the bar as a whole-number percentage, so 0.3 reads as 30%.
		m_ProgressText.text = m_ProgressBar.value.ToString("P0");
	}
	
	private static void DbgNote(string msg)
	{
		FWDebugUtil.Log(msg);
	}
	
	private static void DbgError(string msg)
	{
		// Lua may produce nil or empty messages; these are skipped instead of logged.
		if (string.IsNullOrEmpty(msg)) {
			return;
		}
		FWDebugUtil.LogError(msg);
	}
	
	public static void DbgLog(string msg, params object[] args)
	{
		string s = string.Format(msg, args);
		DbgNote(s);
	}
	
	private static void DbgLogErr(string msg, params object[] args)
	{
		string s = string.Format(msg, args);
		DbgError(s);
	}
	
    /// <summary>
    /// Calls Lua's tostring on each argument and joins the results with tabs: print(1, nil, "a")
    /// gives "1\tnil\ta". The tostring copy left on the stack is discarded when the calling C
    /// function returns.
    /// </summary>
    private static string DbgStrFormat(System.IntPtr L)
    {
        int count = LuaDLL.lua_gettop(L);
        System.Text.StringBuilder temp = new System.Text.StringBuilder();
        LuaDLL.lua_getglobal(L, "tostring");

        for (int i = 1; i <= count; ++i)
        {
            LuaDLL.lua_pushvalue(L, -1);
            LuaDLL.lua_pushvalue(L, i);
            LuaDLL.lua_call(L, 1, 1);

            if (i > 1)
            {
                temp.Append('\t');
            }

            temp.Append(LuaDLL.lua_tostring(L, -1));

            LuaDLL.lua_pop(L, 1);
        }

        return temp.ToString();
    }
	
	/// <summary>
	/// Reached by SendMessage from Waiting2Game. If the app has already started, the updater simply
	/// goes away; otherwise the bar is set to half, and Waiting2Glue follows the scene load that
	/// GameAppLoad starts.
	/// </summary>
	private void sendVoidOpSwitch2Game()
	{
		mInstance.OnDestroyLua();
		
		if (GameGlobal.IsAppStarted)
		{
			Destroy(mInstance.gameObject);
			return;
		}
		
		m_ProgressBar.value = 0.5f;
		CoroutineToolX.X_StartBoostCoroutine(mInstance, "Waiting2Glue", Waiting2Glue());
		GameAppLoad.StartLoad();
	}

    public static int IsCN()
    {
        // Returns 1 for any Chinese system language and 2 for every other language; the values
        // pick which logo is shown.
        int retval = 2;
        switch (Application.systemLanguage)
        {
            case SystemLanguage.ChineseSimplified:
            case SystemLanguage.ChineseTraditional:
            case SystemLanguage.Chinese:
                retval = 1;
                break;

            default:
                retval = 2;
                break;
        }

        return retval;
    }

	/// <summary>
	/// Starts each update attempt: the first comes from DoUpdaterRoutine, and retries come through
	/// Waiting2Retry. doUpdate starts even when loading fails, and it runs steps only if a function
	/// ended up on top of the stack.
	/// </summary>
	private void sendVoidOpRetryUpdate()
	{
		DbgLog("[GameUpdater] sendVoidOpRetryUpdate");
		
        int cn = IsCN();
        m_VersionLabel.text = string.Empty;
		m_LOGO_us.SetActive(cn == 2);
		m_LOGO_zh.SetActive(cn == 1);
		
		DoLoadUpdate();
        CoroutineToolX.X_StartBoostCoroutine(this, "CoroutineGameUpdater", doUpdate());
	}
	
	/// <summary>
	/// Loads the scripts onto the stack that doUpdate expects. The extra chunk runs at once so its
	/// globals exist first. The main chunk is only loaded and left above the traceback for doUpdate
	/// to call. On failure both the error and the traceback are popped.
	/// </summary>
	private bool DoLoadUpdate()
	{
		System.IntPtr L = m_luaState.L;
		if (scriptFile != null) {
			LuaDLL.lua_pushstdcallcfunction(L, LuaStatic.traceback, 0);

            if (extraScript != null)
            {
				if (LuaDLL.luaL_loadbuffer(L, extraScript, extraScript.Length, "updater_extra") != 0)
				{
					DbgLogErr("can't parse file: {0}", LuaDLL.lua_tostring(L, -1));
					LuaDLL.lua_pop(L, 2);
					return false;
				}

                if (LuaDLL.lua_pcall(L, 0, 0, -2) != 0)
                {
					DbgError(LuaDLL.lua_tostring(L, -1));
					LuaDLL.lua_pop(L, 2);
                    return false;
                }
            }

            if (LuaDLL.luaL_loadbuffer(L, scriptFile, scriptFile.Length, "updateScript") != 0)
            {
                DbgLogErr("can't parse file, {0}", LuaDLL.lua_tostring(L, -1));
				LuaDLL.lua_pop(L, 2);
                return false;
            }
						
			return true;
		} else {
            DbgError("load script error");
		}
		
		return false;
	}

    IEnumerator Waiting2Retry()
    {
        yield return CoroutineTool.waitForSeconds_0_5;
        SendMessage("sendVoidOpRetryUpdate");
    }

    /// <summary>
    /// Fills the bar toward 0.5 in 0.1 steps every 0.05 s, then sets it to exactly 0.5. From 0.23
    /// there are ceil(2.7) = 3 steps, giving 0.33, 0.43 and 0.53 before the final set.
    /// </summary>
    IEnumerator Waiting2Game()
    {
        float val = m_ProgressBar.value;
        int t = Mathf.CeilToInt((0.5f - val) * 10);
        int n = 1;
        while (t > 0) {
            yield return CoroutineTool.waitForSeconds_0_05;
            m_ProgressBar.value = val + n * 0.1f;
            ++n;
            --t;
        }
        m_ProgressBar.value = 0.5f;
        yield return null;
        SendMessage("sendVoidOpSwitch2Game");
    }

    IEnumerator Waiting2Glue()
    {
        // Waits for the scene load to begin, then keeps the bar at 0.5 plus half the scene
        // progress until loading ends.
        while (!SceneLoad.IsLoading) {
            yield return null;
        }
		
		float val = m_ProgressBar.value;
		float prg = 0;
		while (SceneLoad.IsLoading)
		{
			val = m_ProgressBar.value;
            prg = SceneLoad.progress * 0.5f;
			// The gap is how far the bar lags behind the update's half plus the scene's half. With
			// the bar at 0.6 and scene progress at 0.6, giving 0.3, the gap is 0.2, so the bar
			// moves 2 steps of 0.1.
			float v = Mathf.Clamp01(0.5f + prg - val);
			
            int t = Mathf.CeilToInt(v * 10);
            int n = 1;
            while (t > 0) {
                yield return CoroutineTool.waitForSeconds_0_05;
                m_ProgressBar.value = val + n * 0.1f;
                ++n;
                --t;
            }
			
			yield return null;
		}
		
		// Holds briefly once loading is done, then removes the updater.
		yield return CoroutineTool.waitForSeconds_0_15;
		Destroy(mInstance.gameObject);
    }
	
	/// <summary>
	/// Forwards a button name to the Lua global onDialogButtonClick; no error handler is given, so
	/// an error message is just popped. If there is no Lua state, nothing happens.
	/// </summary>
	public static void DialogButtonClick(string functionName)
	{
		if (m_luaState != null) {
			System.IntPtr L = m_luaState.L;
			
			LuaDLL.lua_getglobal(L, "onDialogButtonClick");
			if (LuaDLL.lua_type(L, -1) == LuaTypes.LUA_TFUNCTION)
			{
				LuaDLL.lua_pushstring(L, functionName);
				if (LuaDLL.lua_pcall(L, 1, 0, 0) != 0) {
					LuaDLL.lua_pop(L, 1);
				}
			}
			else
			{
				LuaDLL.lua_pop(L, 1);
			}
		}
	}
}
