/*
 * Hosts the shared Lua state that runs addon modules and bridges C# calls into them. Init builds
 * the state once, caches registry references to frequently used name strings and registers the
 * native libraries; LoadCoreModule then reads the manifest into mAddons and resolves lua_core.
 * GetModule lazily creates each module's global table, whose metatable falls back to _G, and runs
 * its files with that table as environment. Calls into Lua follow two steps: a CallCheck overload
 * leaves the traceback handler and the function on the stack, arguments are pushed, then
 * CallFunction runs lua_pcall and restores the stack. The nested Weak class pushes C# objects as
 * userdata with per-type metatables.
 */
using GameMod;
using NGUI.ToLua;
using LuaInterface;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

#pragma warning disable 618
public partial class LuaToAddonMgr
{

	/// <summary>
	/// Runtime record for one addon: m_Ref_Module is the registry reference to its environment
	/// table, or LUA_NOREF until GetModule creates it; m_Index is the order of first resolution and
	/// is used to reload in that order; m_Time is when its files were last run.
	/// </summary>
	public class AddonStruct
	{
		public enum State
		{
			None,
			Loaded,
			Failed,
		}

		public string m_Name;
		public string [] m_Files;
		public int m_Ref_Module;
		public int m_Errc;
		public int m_Index;
		public DateTime m_Time;
		public State m_LoadState;

		/// <summary>
		/// func is a registry reference to the function's name string, such as m_ref_OnLoad; a
		/// missing function returns silently. ReadyCall pushes the arguments after CallCheck has
		/// placed the handler and the function.
		/// </summary>
		public void Call(int func, params object [] args)
		{
			if(!CallCheck(this, func)) return;

			CallFunction(ReadyCall(args), 0);
		}
	}

	/// <summary>
	/// Set by Unload; while it is set, a repeated Init reloads the core module instead of
	/// rebuilding the state.
	/// </summary>
	private static bool _isUnload = false;
	private static bool _isInit = false;
	public static LuaScriptMgr mScriptMgr = null;
	public static LuaState mBaseState = null;
	/// <summary>
	/// Counter that hands out m_Index when a module is first resolved.
	/// </summary>
	public static int mRefAddonIndex = 0;
	public static Dictionary<string, AddonStruct> mAddons = null;
	public static IntPtr m_L;
	/// <summary>
	/// Registry reference to a table whose __index is _G; it becomes the metatable of every module
	/// table, so module code reads globals while its own assignments stay in the module table.
	/// </summary>
	public static int m_ref_G_metatable = 0;
	public static ObjectTranslator mTranslator;
	public static char [] mDotSep = new char [] { '.' };
	public static Action<IntPtr, string> AddonLoadedCallback;
	/// <summary>
	/// Registry references to name strings, so callers can push these names with lua_rawgeti
	/// instead of lua_pushstring; all are listed in m_refs for release.
	/// </summary>
	public static int m_ref_gameObject;
	public static int m_ref_Component;
	public static int m_ref_OnLoad;
	public static int m_ref_OnEvent;
	public static int m_ref_OnDestroy;
	public static int m_ref___tostring;
	public static int m_ref_tostring;
	public static int m_ref_OnScrollChanged;
	public static int m_ref_OnData;
	/// <summary>
	/// Every reference made by GetRefString and GetRefGlobal, so DestroyRefIndex can release them
	/// together.
	/// </summary>
	private static List<int> m_refs;

	/// <summary>
	/// Registers each native binding on the shared state; it runs after the _G metatable, name
	/// references and array indexer are set up in InitStep_basic.
	/// </summary>
	static void InjectLibToLua()
	{
		LuaToNGUI.Register(m_L);
		LuaToGameObject.Register(m_L);
		LuaToHttpRequest.Register(m_L);
		LuaToPrivedex.Register(m_L);
		LuaToGameFunc.Register(m_L);
		LuaToRandomFunc.Register(m_L);
		LuaToCString.Register(m_L);

		LuaToMB.Register(m_L);
		LuaToFrame.Register(m_L);
		LuaToFontString.Register(m_L);
		LuaToSlider.Register(m_L);
		LuaToTexture.Register(m_L);
		LuaToInputField.Register(m_L);
		LuaToButton.Register(m_L);
		LuaToDragDropItem.Register(m_L);
		LuaToCheckButton.Register(m_L);
		LuaToScrollSurface.Register(m_L);
		LuaToScrollView.Register(m_L);
		LuaToScrollObjects.Register(m_L);

		LuaToScrollEndless.Register(m_L);
		LuaToNGUILazyTexture.Register(m_L);
		BlockGlobal.Register(m_L);
		BlockCreatorScene.Register(m_L);
		BlockPackagePage.Register(m_L);
		BlockPuzzle.Register(m_L);
		BlockFlowHandler.Register(m_L);
	}

	public static bool IsUnload {
		get	{
			return _isUnload;
		}
	}

	/// <summary>
	/// Repeated calls do not rebuild the state: only the first successful pass builds it, and later
	/// calls reload the core module only after Unload.
	/// </summary>
	public static void Init()
	{
		if (!InitStep_basic())
			return;

		LoadCoreModule();
	}

	static bool InitStep_basic()
	{
		var app = GameApp.mInstance;
		// Until the app exists and a game mode is chosen, this returns before setting _isInit, so
		// a later Init can still proceed.
		if (app == null || app.gamePlay == default(GameApp.GameChoose))
			return false;

		if (_isInit) {
			if (_isUnload)
				LoadCoreModule();
			return false;
		}
		_isInit = true;

		mScriptMgr = new LuaScriptMgr();
		mBaseState = mScriptMgr.lua;
		mTranslator = mBaseState.GetTranslator();
		m_L = mBaseState.L;
		LuaStatic.Load = ReadLuaFile;
		using(new Waste.TinyPerf("uLua start"))
		{
			mScriptMgr.Start();
		}

		m_refs = new List<int>(100);

		var L = m_L;
		// Builds a table whose __index is _G; luaL_ref in GetRefGlobal pops the stack top, so it
		// must directly follow.
		LuaDLL.lua_newtable(L);
		LuaDLL.lua_pushvalue(L, LuaIndexes.LUA_GLOBALSINDEX);
		LuaDLL.lua_setfield(L, -2, "__index");
		m_ref_G_metatable = GetRefGlobal();

		m_ref_gameObject    = GetRefString("gameObject");
		m_ref_Component     = GetRefString("Component");
		m_ref_OnLoad        = GetRefString("OnLoad");
		m_ref_OnEvent       = GetRefString("OnEvent");
		m_ref_OnDestroy     = GetRefString("OnDestroy");
		m_ref___tostring    = GetRefString("__tostring");
		m_ref_tostring      = GetRefString("tostring");
		m_ref_OnData        = GetRefString("OnData");
		m_ref_OnScrollChanged = GetRefString("OnScrollChanged");
		
		// Installs IndexArray as __index on the luaNet_array metatable so Lua code can index C#
		// arrays; the final pop drops the metatable and leaves the stack as before.
		LuaDLL.luaL_getmetatable(L, "luaNet_array");
		LuaDLL.lua_pushstring(L, "__index");
		LuaDLL.lua_pushstdcallcfunction(L, IndexArray);
		LuaDLL.lua_rawset(L, -3);
		LuaDLL.lua_pop(L, 1);

		InjectLibToLua();
		
		return true;
	}

	/// <summary>
	/// Releases every cached registry reference; the m_ref_ fields still hold the released numbers
	/// afterwards.
	/// </summary>
	static void DestroyRefIndex()
	{
		if (mScriptMgr == null) return;

		var L = m_L;
		for (int count = m_refs.Count, i = 0; i < count; ++i)
		{
			LuaDLL.luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, m_refs[i]);
		}
		m_refs = null;

		mBaseState = null;
	}
	
	/// <summary>
	/// Rebuilds mAddons from the manifest and discards earlier records; every module starts
	/// unresolved (LUA_NOREF, None state). Only lua_core is resolved here, and other modules
	/// resolve on their first GetModule.
	/// </summary>
	public static void LoadCoreModule()
	{
		_isUnload = false;
		var modules = LuaToAddon.LoadModules();
		mAddons = new Dictionary<string, AddonStruct>(modules.Count);
		for (int i = 0; i < modules.Count; ++i) {
			var meta = modules[i];
			var m = new AddonStruct {
				m_Name = meta.m_Name,
				m_Files = meta.m_Files,
				m_Ref_Module = LuaToAddon.LUA_NOREF
			};
			mAddons[meta.m_Name] = m;
		}
		GameApp.mInstance.gameObject.AddComponent<GlobalTimer>();
		LuaToLoadAddon.Init();

		// GetModule returns null when lua_core is not in the manifest or a segment of its name
		// already holds a non-table value.
		if (GetModule(m_L, "lua_core") == null)
			FWDebugUtil.LogError("failed load lua_core");
	}

	/// <summary>
	/// Milliseconds since the app's recorded start tick.
	/// </summary>
	public static int GetTickCount()
	{
		return Environment.TickCount - GameApp.mStartTickCount;
	}

	/// <summary>
	/// For each resolved module only the first name segment is cleared from _G, so a module "a.b"
	/// removes the whole global a, siblings under it included. Registry references and the Lua
	/// state remain.
	/// </summary>
	public static void Unload()
	{
		_isUnload = true;
		if(mAddons == null) return;
		LuaDLL.lua_pushvalue(m_L, LuaIndexes.LUA_GLOBALSINDEX);
		foreach(var kvp in mAddons)
		{
			var m = kvp.Value;
			// LUA_NOREF marks a module that was never resolved, so no global table was created for it.
			if(m.m_Ref_Module == LuaToAddon.LUA_NOREF) continue;
			string [] sep = m.m_Name.Split(mDotSep);
			if(sep == null || sep.Length == 0) continue;
			LuaDLL.lua_pushstring(m_L, sep[0]);
			LuaDLL.lua_pushnil(m_L);
			LuaDLL.lua_rawset(m_L, -3);
		}
		LuaDLL.lua_pop(m_L, 1);
		mAddons = null;
	}

	/// <summary>
	/// Stores v in the registry and returns the reference; luaL_ref pops the pushed string, so the
	/// stack is left unchanged.
	/// </summary>
	public static int GetRefString(string v)
	{
		LuaDLL.lua_pushstring(m_L, v);
		int r = LuaDLL.luaL_ref(m_L, LuaIndexes.LUA_REGISTRYINDEX);
		m_refs.Add(r);
		return r;
	}

	/// <summary>
	/// Pops whatever value is on top of the stack into the registry; the caller must have pushed
	/// it.
	/// </summary>
	public static int GetRefGlobal()
	{
		int r = LuaDLL.luaL_ref(m_L, LuaIndexes.LUA_REGISTRYINDEX);
		m_refs.Add(r);
		return r;
	}
	
	/// <summary>
	/// Resolves a dotted module name to its record, creating nested global tables on first use and
	/// running the module files once. Example: "ui.shop" looks up _G.ui, creating it if nil, then
	/// ui.shop inside it; each new table gets the _G-fallback metatable and a _M field that points
	/// to itself. A Failed record returns null and a Loaded one returns at once without rerunning
	/// files.
	/// </summary>
	public static AddonStruct GetModule(IntPtr L, string name)
	{
		var m0 = mAddons.X_TryGetValue(name);
		if(m0 == null) return null;
		if(m0.m_LoadState != AddonStruct.State.None) {
			if (m0.m_LoadState == AddonStruct.State.Failed)
				return null;
			return m0;
		}
		string [] sep = name.Split(mDotSep);
		// Only the current parent table stays on the stack: each iteration pushes the child and
		// then removes the parent beneath it.
		LuaDLL.lua_pushvalue(L, LuaIndexes.LUA_GLOBALSINDEX);
		for(int i = 0; i < sep.Length; ++i)
		{
			LuaDLL.lua_pushstring(L, sep[i]);
			LuaDLL.lua_rawget(L, -2);
			var t = LuaDLL.lua_type(L, -1);
			switch (t)
			{
			// Stack is parent, nil; after the pop and newtable it is parent, new, and the rawset
			// at -4 stores new in parent under sep[i].
			case LuaTypes.LUA_TNIL:
				LuaDLL.lua_pop(L, 1);
				LuaDLL.lua_newtable(L);
				LuaDLL.lua_pushstring(L, sep[i]);
				LuaDLL.lua_pushvalue(L, -2);
				LuaDLL.lua_rawset(L, -4);
				LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m_ref_G_metatable);
				LuaDLL.lua_setmetatable(L, -2);
				LuaDLL.lua_pushvalue(L, -1);
				LuaDLL.lua_setfield(L, -2, "_M");
				break;
			case LuaTypes.LUA_TTABLE:
				break;
			// A non-table value under that name marks the module Failed for good; the pop removes
			// that value and its parent.
			default:
				m0.m_LoadState = AddonStruct.State.Failed;
				LuaDLL.lua_pop(L, 2);
				return null;
			}
			LuaDLL.lua_remove(L, -2);
		}
		// The stack now holds only the innermost table, which luaL_ref pops into the registry as
		// the module environment.
		m0.m_Index = ++mRefAddonIndex;
		m0.m_Ref_Module = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
		LoadModuleScript(m0);

		return m0;
	}
	
	/// <summary>
	/// Compiles a chunk and leaves it on the stack on success; on failure the error message is
	/// popped and logged, so the stack is unchanged. A leading UTF-8 byte order mark (EF BB BF) is
	/// skipped because the Lua parser does not accept it.
	/// </summary>
	unsafe internal static bool LoadBuffer(byte* data, int len, string file)
	{
		var datap = data;
		if (len >= 3 && *data == 0xEF && *(data + 1) == 0xBB && *(data + 2) == 0xBF) {
			datap += 3;
			len -= 3;
		}
		var L = m_L;
		var ret = SLuaDLL.luaL_loadbuffer(L, datap, len, file);
		if (ret == 0)
			return true;
		string str = LuaDLL.lua_tostring(L, -1);
		LuaDLL.lua_pop(L, 1);
		FWDebugUtil.LogError("LuaToAddonMgr.LoadBuffer : failed load file {0}, err :\n{1}", file, str);
		return false;
	}

	/// <summary>
	/// A negative byteCount means the asset could not be opened. The chunk name drops the first
	/// eight characters and appends the extension: "lua/src/ui/main" with ".bytes" becomes
	/// "ui/main.bytes".
	/// </summary>
	unsafe internal static bool LoadRawFile(string file, string e)
	{
		using (var v = Waste.AssetBundleManager.ABLoadRaw(file, e)) {
			if (v.byteCount < 0) {
				FWDebugUtil.LogError("AssetBundleManager.ABLoadRaw : failed open file {0}", file);
				return false;
			}
			var chunkName = file.Substring(8) + e;
			return LoadBuffer(v.bytep, v.byteCount, chunkName);
		}
	}

	/// <summary>
	/// A trailing ".lua" in any case is dropped and dots become slashes, so "net.http.lua" loads
	/// "lua/ulua/net/http" with the ".bytes" extension.
	/// </summary>
	static byte[] ReadLuaFile(string name)
	{
		if(name.ToLower().EndsWith(".lua"))
		{
			name = name.Substring(0, name.LastIndexOf('.'));
		}
		name = name.Replace('.', '/');
		var path = "lua/ulua/" + name;
		return Waste.AssetBundleManager.ABLoadBytes(path, ".bytes");
	}

	/// <summary>
	/// Runs each module file in order with the module table as its environment, so top-level
	/// assignments land in that table. A file that fails to load or run adds one to m_Errc and the
	/// rest still run; the module is marked Loaded even when every file failed. Hot reload calls
	/// this again, rerunning the files into the same table.
	/// </summary>
	public static void LoadModuleScript(AddonStruct m)
	{
		if(m.m_Ref_Module < 0) return;
		m.m_Time = DateTime.Now;
		int ec = 0;
		var L = m_L;
		// The traceback handler stays below each chunk, so the handler index -2 in lua_pcall
		// points at it while the chunk is at -1; the pop after the loop removes it.
		LuaDLL.lua_pushstdcallcfunction(L, mBaseState.tracebackFunction);
		for(int i = 0, j = m.m_Files.Length; i < j; ++i)
		{
			string f = m.m_Files[i];
			if(!LoadRawFile(f, ".bytes"))
			{
				FWDebugUtil.LogError("[LuaToAdodnMgr] failed load file {0} in module {1}", f, m.m_Name);
				++ec;
				continue;
			}
			LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m.m_Ref_Module);
			// setfenv pops the module table and makes it the chunk's environment.
			LuaDLL.lua_setfenv(L, -2);
			if (LuaDLL.lua_pcall(L, 0, 0, -2) != 0)
			{
				string err_msg = LuaDLL.lua_tostring(L, -1);
				LuaDLL.lua_pop(L, 1);
				FWDebugUtil.LogError("[LuaToAdodnMgr] failed call file {0} in module {1}, err :\n{2}", f, m.m_Name, err_msg);
				++ec;
				continue;
			}
		}
		LuaDLL.lua_pop(L, 1);
		m.m_Errc = ec;
		m.m_LoadState = AddonStruct.State.Loaded;
		if (AddonLoadedCallback != null)
			AddonLoadedCallback(L, m.m_Name);
	}

	/// <summary>
	/// Shared tail of the CallCheck overloads. It expects a container table and a key on the stack
	/// and looks the key up raw, so names reachable only through the _G fallback are not found. On
	/// a function it replaces the table with the traceback handler, leaving handler and function;
	/// otherwise it pops both, so false leaves the stack as it was before the table and key were
	/// pushed.
	/// </summary>
	static bool CallCheck()
	{
		var L = m_L;
		LuaDLL.lua_rawget(L, -2);
		if(LuaDLL.lua_type(L, -1) != LuaTypes.LUA_TFUNCTION)
		{
			LuaDLL.lua_pop(L, 2);
			return false;
		}
		LuaDLL.lua_pushstdcallcfunction(L, mBaseState.tracebackFunction);
		LuaDLL.lua_replace(L, -3);
		return true;
	}

	/// <summary>
	/// ref_name is a registry reference to the function's name string; an unresolved module
	/// (negative m_Ref_Module) fails without touching the stack.
	/// </summary>
	public static bool CallCheck(AddonStruct m, int ref_name)
	{
		var L = m_L;
		if(L == IntPtr.Zero) return false;
		if(m.m_Ref_Module < 0) return false;
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m.m_Ref_Module);
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, ref_name);
		return CallCheck();
	}

	static bool CallCheck(AddonStruct m, string name)
	{
		var L = m_L;
		if(L == IntPtr.Zero) return false;
		if(m.m_Ref_Module < 0) return false;
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m.m_Ref_Module);
		LuaDLL.lua_pushstring(L, name);
		if(!CallCheck()) {
			FWDebugUtil.LogError("Call check : bad function {0} in module {1}", name, m.m_Name);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Resolves the module by name, loading it on first use, then checks for the function; both
	/// kinds of failure are logged.
	/// </summary>
	public static bool CallCheck(string mod, string name)
	{
		var L = m_L;
		if(L == IntPtr.Zero) return false;
		var m = GetModule(L, mod);
		if(m == null) {
			FWDebugUtil.LogError("Call check : failed get module {0}", mod);
			return false;
		}
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, m.m_Ref_Module);
		LuaDLL.lua_pushstring(L, name);
		if(!CallCheck()) {
			FWDebugUtil.LogError("Call check : bad function {0} in module {1}", name, m.m_Name);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Pushes the arguments on top of the handler and function left by CallCheck, then calls; a
	/// null array passes none.
	/// </summary>
	static bool CallFunction(object[] args, int ret)
	{
		int arg = 0;
		if(args != null)
		{
			var L = m_L;
			arg = args.Length;
			for(int i = 0; i < arg; i++)
				LuaScriptMgr.PushVarObject(L, args[i]);
		}
		return CallFunction(arg, ret);
	}

	/// <summary>
	/// A missing module or function returns without calling; errors raised inside the call are
	/// logged, not thrown.
	/// </summary>
	public static void Call(string mod, string fn, params object[] args)
	{
		if(!CallCheck(mod, fn)) return;
		CallFunction(args, 0);
	}

	/// <summary>
	/// Same protocol as the module variants, but the function is looked up raw in _G by a registry
	/// reference to its name.
	/// </summary>
	public static bool CallCheckGlobal(int ref_name)
	{
		var L = m_L;
		LuaDLL.lua_pushvalue(L, LuaIndexes.LUA_GLOBALSINDEX);
		LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, ref_name);
		return CallCheck();
	}

	/// <summary>
	/// Expects handler, function and arg arguments on the stack, so the handler sits at -2 - arg.
	/// Example with arg 2 and a height h before CallCheck: oldTop is h + 4, the handler is at h +
	/// 1, and oldTop - arg - 2 = h is restored on every path except ret &gt; 0, where only the
	/// handler is removed and the ret results stay on top.
	/// </summary>
	public static bool CallFunction(int arg, int ret)
	{
		var L = m_L;
		int oldTop = LuaDLL.lua_gettop(L);
		try
		{
			int err = LuaDLL.lua_pcall(L, arg, ret, -2 - arg);
			if (err != 0)
			{
				string msg = LuaDLL.lua_tostring(L, -1);
				LuaDLL.lua_settop(L, oldTop - arg - 2);
				FWDebugUtil.LogError("failed call lua function : {0}", msg);
				return false;
			}
			if(ret == 0)
				LuaDLL.lua_settop(L, oldTop - arg - 2);
			else LuaDLL.lua_remove(L, -1 - ret);
		}
		catch(Exception ex)
		{
			string msg = GetTraceback();
			LuaDLL.lua_settop(L, oldTop - arg - 2);
			FWDebugUtil.LogError("failed call lua function with exception : {0}\ntraceback :\n{1}", ex.ToString(), msg);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Pushes the arguments and returns their count, ready to pass as CallFunction's arg; null
	/// pushes nothing and returns 0.
	/// </summary>
	public static int ReadyCall(params object[] args)
	{
		var L = m_L;
		int arg = 0;
		if (args != null)
		{
			arg = args.Length;
			for (int i = 0; i < arg; i++)
				LuaScriptMgr.PushVarObject(L, args[i]);
		}
		return arg;
	}

	/// <summary>
	/// On Dispose, restores the stack height captured by MakeGuard, for use in a using block.
	/// </summary>
	internal struct GuardStack : IDisposable
	{
		internal int m_index;
		public void Dispose()
		{
			LuaDLL.lua_settop(m_L, m_index);
		}
	}
	internal static GuardStack MakeGuard()
	{
		return new GuardStack {
			m_index = LuaDLL.lua_gettop(m_L)
		};
	}
	public struct Guard : IDisposable
	{
		public Guard(int xx)
		{
		}
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Calls the module function named by ref_name and passes the registry value ref_self as its
	/// only argument.
	/// </summary>
	public static void CallModuleFunction(AddonStruct m, int ref_self, int ref_name)
	{
		using (new Guard(0)) {
			if(!CallCheck(m, ref_name)) return;
			LuaDLL.lua_rawgeti(m_L, LuaIndexes.LUA_REGISTRYINDEX, ref_self);
			CallFunction(1, 0);
		}
	}

	public static string GetTraceback()
	{
		var sb = new StringBuilder(1000);
		MakeTraceback(sb);
		return sb.ToString();
	}

	/// <summary>
	/// Lua C function installed as __index on luaNet_array; exceptions are caught here instead of
	/// crossing into native code and are reported through LuaRaw.Error.
	/// </summary>
	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	public static int IndexArray(IntPtr luaState)
	{
		try {
			return IndexArray_Impl(luaState);
		} catch(Exception ex) {
			LuaRaw.Error("IndexArray", luaState, ex);
		}
		return 0;
	}

	/// <summary>
	/// Argument 1 is the array userdata and argument 2 the key. Numeric keys are zero-based and
	/// truncated toward zero, so a[1.7] reads element 1; "Length" returns the size and any other
	/// string returns nil.
	/// </summary>
	private static int IndexArray_Impl(IntPtr L)
	{
		var rawArray = LuaScriptMgr.GetLuaObject(L, 1) as Array;
		if (rawArray == null)
		{
			LuaDLL.luaL_error(L, "Trying to index an invalid Array reference");
			return 1;
		}

		var t = LuaDLL.lua_type(L, 2);

		if(t == LuaTypes.LUA_TNUMBER) {
			int ikey = (int)LuaDLL.lua_tonumber(L, 2);
			if (ikey < 0 || ikey >= rawArray.Length)
			{
				LuaDLL.luaL_error(L, "array index out of bounds: " + ikey + " " + rawArray.Length);
				return 0;
			}
			object val = rawArray.GetValue(ikey);
			LuaScriptMgr.PushVarObject(L, val);
		} else if(t == LuaTypes.LUA_TSTRING) {
			string skey = LuaScriptMgr.GetLuaString(L, 2);
			if(skey == "Length") LuaScriptMgr.Push(L, rawArray.Length);
			else LuaDLL.lua_pushnil(L);
		}
		return 1;
	}

	/// <summary>
	/// Looks in the cache, then Type.GetType, then the translator. The result is cached even when
	/// it is null, so a name that failed stays unresolved until AddType registers it.
	/// </summary>
	public static Type GetType(string name)
	{
		Type t = null;
		if(mTypeCache.TryGetValue(name, out t))
			return t;
		t = Type.GetType(name);
		if(t == null) {
			t = mTranslator.FindType(name);
		}
		mTypeCache[name] = t;
		return t;
	}

	/// <summary>
	/// Seeded with a few UnityEngine types under namespace-qualified names, because Type.GetType
	/// with a plain name searches only the calling assembly and the core library.
	/// </summary>
	public static Dictionary<string,Type> mTypeCache = MakeTypes();
	private static Dictionary<string, Type> MakeTypes()
	{
		var types = new Type[]{
			typeof(MeshRenderer),
			typeof(BoxCollider),
			typeof(Collider)
		};
		var r = new Dictionary<string, Type>(100);
		for(int i = 0; i < types.Length; ++i)
		{
			var type = types[i];
			r[GetTypeName(type)] = type;
		}
		return r;
	}
	/// <summary>
	/// Namespace plus name, for example "UnityEngine.BoxCollider"; a nested type gives its outer
	/// namespace plus its own name only.
	/// </summary>
	static string GetTypeName(Type type)
	{
		string n = type.Name;
		string ns = type.Namespace;
		if(ns != null && ns.Length > 0)
			n = ns + "." + n;
		return n;
	}
	public static void AddType(Type type)
	{
		mTypeCache[GetTypeName(type)] = type;
	}

	/// <summary>
	/// Pushes C# objects to Lua with a per-type strategy held in a TypeInfo record. A type is
	/// looked up by its exact type, then by its nearest registered base type, whose record is
	/// copied for the derived type; otherwise a TypeInfo_Object record is registered.
	/// </summary>
	internal class Weak
	{
		static Dictionary<Type, int> mDictTypeMeta = new Dictionary<Type, int>(100);
		static Dictionary<Type, TypeInfo> mDictTypeInfos = new Dictionary<Type, TypeInfo>(100);

		/// <summary>
		/// An object the translator already knows reuses its userdata while that userdata is still
		/// in the weak table; if it was collected there, the old index is released and new userdata
		/// is created with metaRef as metatable.
		/// </summary>
		public static void PushMetaObject(object o, int metaRef)
		{
			var L = m_L;
			if(o == null) {
				LuaDLL.lua_pushnil(L);
				return;
			}
			var translator = mTranslator;
			var weakTableRef = translator.weakTableRef;
			int index = -1;
			if (translator.objectsBackMap.TryGetValue(o, out index))
			{
				if (LuaDLL.tolua_pushudata(L, weakTableRef, index))
					return;
				translator.collectObject(index);
			}
			index = translator.addObject(o, false);
			LuaDLL.tolua_pushnewudata(L, metaRef, weakTableRef, index);
		}

		/// <summary>
		/// Each call looks up or creates the type's metatable and takes a new registry reference to
		/// it.
		/// </summary>
		public static T CreateTypeInfo<T>(Type t)
			where T : TypeInfo, new()
		{
			T r = new T();
			r.classType = t;
			r.meta = GetMetatable(t);
			return r;
		}
		public static T AddTypeInfo<T>(Type t)
			where T : TypeInfo, new()
		{
			var r = CreateTypeInfo<T>(t);
			mDictTypeInfos[t] = r;
			return r;
		}

		/// <summary>
		/// True when t is T or derives from it through base classes; interfaces are not considered.
		/// </summary>
		private static bool IsCast<T>(Type t)
		{
			var st = typeof(T);
			do {
				if(t == st) return true;
				t = t.BaseType;
			} while(t != null);
			return false;
		}

		/// <summary>
		/// Finds or creates the metatable named by the assembly-qualified type name; a new one gets
		/// a cache table, the luanet tag, the shared index function and the translator's gc,
		/// tostring and newindex handlers. In both cases the metatable is popped into the registry
		/// and its reference returned.
		/// </summary>
		private static int GetMetatable(Type t)
		{
			var L = m_L;
			var typeName = t.AssemblyQualifiedName;
			LuaDLL.luaL_getmetatable(L, typeName);
			if (LuaDLL.lua_isnil(L, -1))
			{
				LuaDLL.lua_settop(L, -2);
				LuaDLL.luaL_newmetatable(L, typeName);

				LuaDLL.lua_pushstring(L, "cache");
				LuaDLL.lua_newtable(L);
				LuaDLL.lua_rawset(L, -3);

				LuaDLL.lua_pushlightuserdata(L, LuaDLL.luanet_gettag());
				LuaDLL.lua_pushnumber(L, 1);
				LuaDLL.lua_rawset(L, -3);

				LuaDLL.lua_pushstring(L, "__index");
				LuaDLL.lua_pushstring(L, "luaNet_indexfunction");
				LuaDLL.lua_rawget(L, LuaIndexes.LUA_REGISTRYINDEX);
				LuaDLL.lua_rawset(L, -3);

				LuaDLL.lua_pushstring(L, "__gc");
				LuaDLL.lua_pushstdcallcfunction(L, mTranslator.metaFunctions.gcFunction);
				LuaDLL.lua_rawset(L, -3);

				LuaDLL.lua_pushstring(L, "__tostring");
				LuaDLL.lua_pushstdcallcfunction(L, mTranslator.metaFunctions.toStringFunction);
				LuaDLL.lua_rawset(L, -3);

				LuaDLL.lua_pushstring(L, "__newindex");
				LuaDLL.lua_pushstdcallcfunction(L, mTranslator.metaFunctions.newindexFunction);
				LuaDLL.lua_rawset(L, -3);
			}
			return LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
		}

		/// <summary>
		/// Example: with a record registered only for Component, pushing a BoxCollider walks
		/// BoxCollider, Collider, Component; Component's record creates one for BoxCollider through
		/// New, and it is cached so the walk happens once per type.
		/// </summary>
		private static TypeInfo GetTypeInfo(object o)
		{
			var t = o.GetType();
			TypeInfo ti = mDictTypeInfos.X_TryGetValue(t);
			if(ti != null) return ti;
			for(var tb = t.BaseType; tb != null; tb = tb.BaseType)
			{
				ti = mDictTypeInfos.X_TryGetValue(tb);
				if(ti != null) {
					ti = ti.New(t);
					mDictTypeInfos[t] = ti;
					return ti;
				}
			}
			ti = AddTypeInfo<TypeInfo_Object>(t);
			return ti;
		}

		public static void Push(object o)
		{
			if(o == null) {
				LuaDLL.lua_pushnil(m_L);
				return;
			}
			var ti = GetTypeInfo(o);
			ti.Put(o);
		}

		/// <summary>
		/// meta is a registry reference to the type's metatable; Put pushes one value of the type
		/// and New derives a record for a subclass.
		/// </summary>
		public abstract class TypeInfo
		{
			public int meta = LuaIndexes.LUA_NOREF;
			public Type classType;
			public abstract void Put(object obj);
			public abstract TypeInfo New(Type t);
		}

		/// <summary>
		/// Stores Unity objects through a WeakReference, so the translator holds no strong
		/// reference to them; GetObject unwraps it later. Non-Unity objects are pushed as nil.
		/// </summary>
		public class TypeInfo_Weak : TypeInfo
		{
			public static int weakPush = 0;
			public override void Put(object target)
			{
				var o = target as UnityEngine.Object;
				if(o == null) {
					LuaDLL.lua_pushnil(LuaToAddonMgr.m_L);
					return;
				}
				PutWeak(o);
			}
			public override TypeInfo New(Type t)
			{
				return CreateTypeInfo<TypeInfo_Weak>(t);
			}
			public virtual void PutWeak(UnityEngine.Object obj)
			{
				WeakReference _weakObj = new WeakReference(obj);
				var L = LuaToAddonMgr.m_L;
				// Each call creates fresh userdata, so one object pushed twice gives two distinct
				// Lua values.
				int index = LuaToAddonMgr.mTranslator.addObject(_weakObj, true);
				LuaDLL.luanet_newudata(L, index);
				LuaDLL.lua_getref(L, meta);
				LuaDLL.lua_setmetatable(L, -2);
				weakPush++;
			}
		}

		public class TypeInfo_Object : TypeInfo
		{
			public override void Put(object obj)
			{
				var L = LuaToAddonMgr.m_L;
				LuaToAddonMgr.mTranslator.pushObject(L, obj, "luaNet_metatable");
			}
			public override TypeInfo New(Type t)
			{
				return CreateTypeInfo<TypeInfo_Object>(t);
			}
		}

		public class TypeInfo_MetaObject : TypeInfo
		{
			public override void Put(object obj)
			{
				PushMetaObject(obj, meta);
			}

			/// <summary>
			/// The subclass shares the parent's metatable reference instead of getting its own.
			/// </summary>
			public override TypeInfo New(Type t)
			{
				return new TypeInfo_MetaObject {
					meta = meta,
					classType = t,
				};
			}
		}

		/// <summary>
		/// Returns the C# object behind the userdata at stack index idx, or null. A destroyed Unity
		/// object, which compares equal to null though not null, or a dead weak reference also
		/// frees its translator slot.
		/// </summary>
		public static object GetObject(int idx)
		{
			var L = m_L;
			var index = LuaDLL.luanet_rawnetobj(L, idx);
			if(index == -1) return null;
			object target = null;
			mTranslator.objects.TryGetValue(index, out target);
			var wr = target as WeakReference;
			if (wr != null)
			{
				var o = wr.Target as UnityEngine.Object;
				if(o) target = o;
				else {
					target = null;
					mTranslator.collectObject(index);
				}
			} else {
				var o = target as UnityEngine.Object;
				if(o != null && !o) {
					target = null;
					mTranslator.collectObject(index);
				}
			}
			return target;
		}

		public static void RefObject_Push(object obj, ref int luaRef)
		{
			var ti = GetTypeInfo(obj);
			RefObject_Push(obj, ref luaRef, ti.meta);
		}
		/// <summary>
		/// luaRef is the caller's cache: the first call creates the userdata, pushes it, stores a
		/// second copy in the registry and writes that reference back through luaRef.
		/// </summary>
		public static void RefObject_Push(object obj, ref int luaRef, int meta)
		{
			var L = m_L;
			// LUA_NOREF means not created yet; otherwise the cached userdata is pushed, so the same
			// object keeps one identity in Lua.
			if (luaRef != LuaIndexes.LUA_NOREF) {
				LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, luaRef);
				return;
			}
			int index = mTranslator.addObject(obj, true);
			LuaDLL.luanet_newudata(L, index);
			LuaDLL.lua_getref(L, meta);
			LuaDLL.lua_setmetatable(L, -2);

			LuaDLL.lua_pushvalue(L, -1);
			luaRef = LuaDLL.luaL_ref(L, LuaIndexes.LUA_REGISTRYINDEX);
		}
		/// <summary>
		/// Frees the registry reference and the userdata's translator slot and restores the stack
		/// height. The caller must reset its stored reference to LUA_NOREF, or RefObject_Push would
		/// push the freed slot.
		/// </summary>
		public static void RefObject_Unref(int luaRef)
		{
			if(GameGlobal.IsAppExit) return;
			var L = m_L;
			var idx = LuaDLL.lua_gettop(L);
			LuaDLL.lua_rawgeti(L, LuaIndexes.LUA_REGISTRYINDEX, luaRef);
			LuaDLL.luaL_unref(L, LuaIndexes.LUA_REGISTRYINDEX, luaRef);
			int index = LuaDLL.luanet_rawnetobj(L, -1);
			mTranslator.collectObject(index);
			LuaDLL.lua_settop(L, idx);
		}

		/// <summary>
		/// Gives type t a metatable with a shallow copy of every field of s's metatable, unless t
		/// already has one. If s has none, t keeps an empty registered metatable and an error is
		/// logged.
		/// </summary>
		public static void CopyMetatable(Type t, Type s)
		{
			var L = m_L;
			var typeName = t.AssemblyQualifiedName;

			LuaDLL.luaL_getmetatable(L, typeName);
			if(!LuaDLL.lua_isnil(L, -1))
			{
				LuaDLL.lua_pop(L, 1);
				return;
			}
			LuaDLL.lua_pop(L, 1);
			LuaDLL.luaL_newmetatable(L, typeName);
			var ts = LuaDLL.lua_gettop(L);
			LuaDLL.luaL_getmetatable(L, s.AssemblyQualifiedName);
			var ti = ts + 1;
			if (LuaDLL.lua_isnil(L, -1))
			{
				LuaDLL.lua_settop(L, ts - 1);
				FWDebugUtil.LogError("failed get type : {0}", s.Name);
				return;
			}

			LuaDLL.lua_pushnil(L);
			// With key and value on top, the pushvalue and insert give key, key, value; the rawset
			// stores the pair into t's table and leaves the key for the next lua_next.
			while(LuaDLL.lua_next(L, ti) != 0)
			{
				LuaDLL.lua_pushvalue(L, -2);
				LuaDLL.lua_insert(L, -2);
				LuaDLL.lua_rawset(L, ts);
			}
			LuaDLL.lua_settop(L, ts - 1);
		}
	}

	/// <summary>
	/// Both overloads go through Weak.Push, which chooses the strategy from the runtime type, so
	/// the GameObject overload behaves the same.
	/// </summary>
	public static void PushObject(object o)
	{
		Weak.Push(o);
	}

	public static void PushObject(GameObject o)
	{
		Weak.Push(o);
	}
}
