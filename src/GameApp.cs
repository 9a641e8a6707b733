/*
 * Boots the game and holds its shared startup state. The GameApp component picks one of three
 * start paths in Awake and Start. The Updater path reads the packaged config and hands control to
 * GameUpdater. The Develop path reads the same config and then runs GameAppLoad's coroutine, which
 * initialises the subsystems and lets Lua post asset loads and poll a ticker until it reports
 * done. GameAppVers reads the update config, localized texts and update script from packages, and
 * manages the PlayerPrefs version keys and the update directories. GameGlobal keeps process-wide
 * flags and the saved audio and progress preferences, which GameDefine's table lookups sit beside.
 */
using LitJson;
using LuaInterface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Scene component that drives startup; its static members are also used as app-wide helpers by the
/// loader and by Lua.
/// </summary>
public class GameApp : MonoBehaviour
{
    public enum GameChoose : byte
    {
        Browse = 0,
        Develop = 1,
        Updater = 2,
    }
    /// <summary>
    /// Selects the startup path in Awake and Start, and whether the focus and pause handlers run
    /// their body.
    /// </summary>
    public GameObject kFadePrefab = null;
    public GameChoose gamePlay = GameChoose.Develop;

    /// <summary>
    /// Set in Awake, so it stays null until the component has awoken.
    /// </summary>
    public static GameApp mInstance { get; private set; }
    internal static GameObject GetGameObject()
    {
        return mInstance == null ? null : mInstance.gameObject;
    }

    //主要!!!
    private void Awake()
    {
        // Assigned before the isPlaying check, so GetGameObject also works when the component
        // awakes outside play mode.
        mInstance = this;

        if (!Application.isPlaying) { return; }

        //设置最高帧率
        Application.targetFrameRate = GameGlobal.FPS;

        //设置后台加载优先级
        Application.backgroundLoadingPriority = ThreadPriority.High;

        DG.Tweening.DOTween.Init(true, true, DG.Tweening.LogBehaviour.Verbose);
        // Preallocates DOTween's pools for 400 tweeners and 200 sequences.
        DG.Tweening.DOTween.SetTweensCapacity(400, 200);

        // The scene's UI root: frames are created under it and the scripts' screen points go
        // through its camera.
        UIRoot[] roots = FindObjectsOfType<UIRoot>();
        // With several UIRoot objects only the first one found is used; with none, the parent
        // canvas and camera are left unset.
        if (roots.Length > 0)
        {
            M5UI2DParent.ParentCanvas = roots[0].gameObject;
            M5UI2DParent.NGUICamera = roots[0].GetComponentInChildren<UICamera>(true);
        }

        //MonoBirth
        LowMemoryManager.Load(gameObject);
        GM_TOOL.TcpClient.Load(gameObject);

        //流程接口阶段
        FWDebugUtil.LogNote("GameApp Awake");
        // Runs in Awake so the config and the updater bundle are ready before Start calls
        // GameAppVers.StartUpdate.
        if (gamePlay == GameChoose.Updater) { GameAppVers.PreloadUpdateBundle(); }
    }
    private void Start()
    {
        //游戏开始阶段Start
        if (gamePlay == GameChoose.Updater) { GameAppVers.StartUpdate(); }
        else if (gamePlay == GameChoose.Develop) { if (GameAppVers.LoadConfig()) { GameAppLoad.StartLoad(); } }
        else if (gamePlay == GameChoose.Browse) { }
    }
    private void Update()
    {
        //每一帧更新!
        if (Application.platform == RuntimePlatform.Android)
        {
            // GetKey is true on every frame the key is held, so the quit event can be raised on
            // several frames in a row.
            if (Input.GetKey(KeyCode.Home) || Input.GetKey(KeyCode.Escape) || Input.GetKey(KeyCode.Menu))
            {
                M5UI2DParent.CallOnEvent("BLOCKFUN_GAMEQUIT");
            }
        }
    }
    //插件启动线程调用
    public static void PreQualityDoInit()
    {
        //启动阶段即初始化
        QualitySettings.vSyncCount = 1;
        // Applies the same frame rate as Awake; called from the loader after the first frame has
        // passed.
        Application.targetFrameRate = GameGlobal.FPS;
        Application.runInBackground = true;

        //取消关闭屏幕
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }
    //插件启动线程调用
    public static void PreIAPDoInit()
    {
        iap.Init();

        GoogleGDPRMgr.Init();
        GoogleFirebaseMgr.Init();
        GoogleAdMobMgr.Init();  //开启初始化v2
    }
    public static void PreloadCache()
    {
    }

    /// <summary>
    /// Captured when GameApp's static fields are first initialised, so GetTickCount gives
    /// milliseconds since then.
    /// </summary>
    public static int mStartTickCount = Environment.TickCount;
    public static int GetTickCount() { return Environment.TickCount - mStartTickCount; }
    public static int mSaveFPS = GameGlobal.FPS;
    public static int GetFPS() { return Application.targetFrameRate; }
    public static void SetFPS(int _fps)
    {
        Application.targetFrameRate = _fps;
        // mSaveFPS records the last rate applied through SetFPS or LoadFPS; GetFPS reads the live
        // Application value instead.
        mSaveFPS = _fps;
    }
    public static void LoadFPS()
    {
        Application.targetFrameRate = GameGlobal.FPS;
        mSaveFPS = Application.targetFrameRate;
    }
    //--------------------
    private void OnApplicationFocus(bool isFocus)
    {
        if (Application.isPlaying && gamePlay != GameChoose.Browse)
        {
        }
    }
    private void OnApplicationPause(bool isPaused)
    {
        if (Application.isPlaying && gamePlay != GameChoose.Browse)
        {
        }
    }
    private void OnApplicationQuit()
    {
        // Raised before Firebase is disposed, so OnDestroy, which runs afterwards, can tell a quit
        // from a plain destroy.
        GameGlobal.IsAppExit = true;

        Firebase.FirebaseApp.DefaultInstance.Dispose();
    }
    private void OnDestroy()
    {
        if (!GameGlobal.IsAppExit)
        {
        }
    }
    private void FixedUpdate()
    {
        // 启动完成以后才开始定时调用垃圾收集
        if (!GameGlobal.IsAppStarted) { return; }

        gFixedTickCnt += 1;
        // Calls the UI collector on every 30th fixed step; the counter goes back to 0 at each hit,
        // so it never grows past 30.
        if (0 == (gFixedTickCnt % 30))
        {
            gFixedTickCnt = 0;

            M5UI2DParent.gc();
        }
    }
    private static uint gFixedTickCnt = 0;
}
/// <summary>
/// Asset-loading coroutine plus the Lua callbacks it exposes; a single instance lives from
/// StartLoad until LoadRoutine finishes.
/// </summary>
class GameAppLoad
{
    public static GameAppLoad mInstance { get; private set; }

    internal void Load()
    {
        // mInstance is also set by StartLoad; the ToLua_* callbacks read it and fall back to
        // default answers when it is null.
        mInstance = this;
    }
    internal void Unload()
    {
        mInstance = null;
    }

    /// <summary>
    /// Initialises the prefab, asset pool and audio source managers in that order; it always
    /// returns true.
    /// </summary>
    public static bool GameObjectPool_LoadData()
    {
        GameApp.PreloadCache();
        PrefabManager.Init();
        AssetPoolManager.Init();
        AudioSourceMgr.Init();
        return true;
    }

    public class RequestInfo
    {
        public Waste.Request request;
        public string name;
        public object asset;
    }
    /// <summary>
    /// Requests in posting order; mRequestIndex is how many from the front have completed and had
    /// their asset taken.
    /// </summary>
    public List<RequestInfo> mRequestInfos = new List<RequestInfo>(100);
    public int mRequestIndex;
    /// <summary>
    /// Lua function set through ToLua_SetLoadTicker; LoadRoutine calls it once per frame until it
    /// returns true.
    /// </summary>
    public LuaFunction mTicker = null;
    public int mInitTick = 0;

    /// <summary>
    /// Returns the total number of queued requests, which Lua can later pass to WaitRequest as the
    /// count to wait for; a failed LoadAsync is logged and leaves the count unchanged.
    /// </summary>
    public int PostRequest(string name)
    {
        Waste.Request req = Waste.AssetBundleManager.LoadAsync<UnityEngine.Object>(name);
        if (req != null)
        {
            RequestInfo r = new RequestInfo { name = name, request = req };
            mRequestInfos.Add(r);
        }
        else
        {
            FWDebugUtil.LogError("[GameAppLoad] PostRequest, failed LoadAsync, {0}", name);
        }
        return mRequestInfos.Count;
    }
    public bool WaitRequest(int waitCount)
    {
        int reqCnt = mRequestInfos.Count;
        // Completion is consumed strictly in order: a finished request behind an unfinished one is
        // not counted yet. With 5 posted and the first 3 done, the loop stops at index 3, so
        // WaitRequest(3) is true and WaitRequest(5) false.
        while (mRequestIndex < reqCnt)
        {
            RequestInfo r = mRequestInfos[mRequestIndex];
            Waste.Request req = r.request;
            if (!req.isDone) { break; }
            // Keeps the loaded asset in the entry, drops the request reference and releases the
            // request, so each request is released exactly once.
            r.request = null;
            r.asset = req.asset;
            req.Release();
            ++mRequestIndex;
        }
        return mRequestIndex >= waitCount;
    }
    //----------------
    public static void StartLoad()
    {
        GameApp app = GameApp.mInstance;
        mInstance = new GameAppLoad();
        // The loader needs GameApp.mInstance as the coroutine's host, so this must run after
        // GameApp's Awake, as it does from Start.
        CoroutineToolX.X_StartBoostCoroutine(app, "GameAppLoad", mInstance.LoadRoutine());
    }
    public IEnumerator LoadRoutine()
    {
        mInitTick = GameApp.GetTickCount();
        yield return null;

        // Runs after one yielded frame; the steps are split across frames by the yields below.
        GameApp.PreIAPDoInit();
        GameApp.PreQualityDoInit();
        Waste.AssetBundleManager.Init();
        Waste.AssetBundleWorker.Init();
        // The player's saved settings, which the sound calls read and write from here on.
        GameGlobal.OnBeginScene();
        FWDebugUtil.LogNote("[GameAppLoad] basic init done");
        yield return null;

        LuaToAddonMgr.Init();
        MBLocalization.Init();
        Waste.MBLoadAssistor.Init();
        yield return null;

        // Lua's Load step can post requests and set mTicker through the ToLua_* callbacks; mTicker
        // is checked right after it, so it must be set by then to be polled.
        LuaToAddonMgr.Call("appload", "Load");
        yield return null;

        Waste.AssetBundleWorker.EnableWork2(true);
        //------
        if (mTicker != null)
        {
            while (true)
            {
                try
                {
                    int ret = mTicker.BeginPCall();
                    mTicker.PCall(ret, 0);
                    // Reads the ticker's return value from the top of the Lua stack before
                    // EndPCall clears it; a truthy value ends polling.
                    bool b = LuaDLL.lua_toboolean(LuaToAddonMgr.m_L, -1);
                    mTicker.EndPCall(ret);
                    if (b) { break; }
                }
                catch (Exception e)
                {
                    FWDebugUtil.LogError("[GameAppLoad] error {0}", e.ToString());
                    // An exception stops the polling, but loading still finishes below and the app
                    // is still marked started.
                    break;
                }
                yield return null;
            }
            mTicker.Dispose();
        }
        // Clears mInstance, so from here the Lua callbacks return their null-instance answers.
        Unload();
        // Enables the periodic UI collection in GameApp.FixedUpdate.
        GameGlobal.IsAppStarted = true;
        int totals = GameApp.GetTickCount() - mInitTick;
        FWDebugUtil.LogNote("GameAppLoad: total time : {0}ms", totals);
    }
    //--------------------
    #region "XLua Delegate"
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int ToLua_PostRequest(IntPtr L)
    {
        GameAppLoad m = mInstance;
        if (m == null)
        {
            // Answers 0 when no loader is running, so Lua sees no queued requests.
            LuaRgsHelper.Put(0);
            return 1;
        }
        int rt = 0;
        // Argument 1 is a Lua array of asset names; each element from index 1 to its length is
        // posted in order. The returned count is the queue size after the last post, or 0 for an
        // empty array.
        int pn = LuaDLL.lua_objlen(L, 1);
        for (int i = 0; i < pn; ++i)
        {
            LuaDLL.lua_rawgeti(L, 1, i + 1);
            string pwszName = LuaDLL.lua_tostring(L, -1);
            LuaDLL.lua_pop(L, 1);
            rt = m.PostRequest(pwszName);
        }
        LuaRgsHelper.Put(rt);
        return 1;
    }
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int ToLua_WaitRequest(IntPtr L)
    {
        GameAppLoad m = mInstance;
        if (m == null)
        {
            // Answers true when no loader is running, so a Lua loop waiting on this call ends.
            LuaRgsHelper.Put(true);
            return 1;
        }
        int waitCount = LuaRgsHelper.Get<int>(1);
        bool rt = m.WaitRequest(waitCount);
        LuaRgsHelper.Put(rt);
        return 1;
    }
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int ToLua_SetLoadTicker(IntPtr L)
    {
        GameAppLoad m = mInstance;
        if (m == null) { return 0; }
        // Replaces any earlier ticker without disposing it.
        LuaFunction f = LuaRgsHelper.Get<LuaFunction>(1);
        m.mTicker = f;
        return 0;
    }
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int ToLua_SetStarted(IntPtr L)
    {
        bool b = LuaRgsHelper.Get<bool>(1);
        // The flag is set even after loading has finished; the elapsed time is only logged while
        // the loader instance exists.
        GameGlobal.IsAppStarted = b;
        GameAppLoad m = mInstance;
        if (m == null) { return 0; }
        int total = GameApp.GetTickCount() - m.mInitTick;
        FWDebugUtil.LogNote("AppLoad start time : {0}ms", total);
        return 0;
    }
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int ToLua_GetInstance(IntPtr L)
    {
        GameObject o = GameApp.GetGameObject();
        LuaRgsHelper.Put(o);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static public int PoolManager_LoadData(IntPtr L)
    {
        bool rt = GameObjectPool_LoadData();
        LuaRgsHelper.Put(rt);
        return 1;
    }
    #endregion
}
/// <summary>
/// Version, config and update-directory helpers used by the updater and the Develop start path.
/// </summary>
static class GameAppVers
{
    /// <summary>
    /// PlayerPrefs key names for the base-resource marker, the client version and the app version.
    /// </summary>
    public static string mPrefsBaseRes = "m9syBaseResS1";
    public static string mPrefsClientVer = "m9syClientVerS1";
    public static string mPrefsAppVer = "m9syAppVerS1";

    public static void StartUpdate()
    {
        GameUpdater.Init();
    }
    public static void CheckFirstRun()
    {
        FWDebugUtil.LogNote("[GameAppVers]checkFirstRun");
        string appVers = Waste.AssetBundleUri.appVersion;
        // A missing key reads as the empty string, so the first run ever also takes the delete
        // branch.
        if (PlayerPrefs.GetString(mPrefsAppVer, string.Empty) != appVers)
        {
            FWDebugUtil.LogNote("[GameAppVers]checkFirstRun Delete All Files");
            bool ok = deleteUpdateFiles();
            // The keys change only when deletion succeeded, so a failed delete is retried on the
            // next launch.
            if (ok)
            {
                PlayerPrefs.SetString(mPrefsAppVer, appVers);
                PlayerPrefs.DeleteKey(mPrefsClientVer);
                PlayerPrefs.DeleteKey(mPrefsBaseRes);
            }
        }
        else { CheckVerifyVersDir(); }
    }
    static void CheckVerifyVersDir()
    {
        string abDir = Waste.AssetBundleUri.m_dir_update;
        string abVersDir = Waste.AssetBundleUri.m_dir_vers;
        if (!System.IO.Directory.Exists(abDir)) { System.IO.Directory.CreateDirectory(abDir); }
        if (!System.IO.Directory.Exists(abVersDir)) { System.IO.Directory.CreateDirectory(abVersDir); }
    }
    public static JsonData mAllCfg = null;
    public static JsonData mPingCfg = null;
    public static JsonData mRouteCfg = null;
    public static bool LoadConfig()
    {
        int isCN = GameUpdater.IsCN();
        // IsCN values other than 1 and 2 keep the current language name, which starts as zh_cn.
        // This must run before LoadConfigPkg, which reads that name.
        if (isCN == 1) { mVersl10nName = "zh_cn"; }
        else if (isCN == 2) { mVersl10nName = "en_us"; }
        //-------
        string rawText = null;
        LoadConfigPkg(out rawText);

        if (rawText == null)
        {
            FWDebugUtil.LogError("load update config failed.");
            return false;
        }
        mAllCfg = JsonMapper.ToObject(rawText);
        if (mAllCfg == null)
        {
            FWDebugUtil.LogError("包内clicfg.txt解析json失败 !!!");
            return false;
        }
        string signName = Waste.AssetBundleUri.m_app_sign;
        // A build signed with the name "Noname" uses the "Dev" section of the config; any other
        // signing name uses the section named after it.
        if (signName == "Noname")
        {
            mRouteCfg = mAllCfg["Dev"];
        }
        else
        {
            mRouteCfg = mAllCfg[signName];
        }
        if (mRouteCfg == null)
        {
            FWDebugUtil.LogError("RouteCfg == null   SignName:{0}", signName);
            return false;
        }
        return true;
    }
    static StringComparison HttpUrlCmpInt = StringComparison.OrdinalIgnoreCase;
    public static bool PingByUDPAddr()
    {
        if (mAllCfg == null) { return false; }
        // Pings every address in the "Ping" section with a 3000 argument and keeps the one with
        // the smallest positive time; results of 0 or less are skipped. With times 80, 40 and -1,
        // the 40 address wins.
        mPingCfg = mAllCfg["Ping"];
        string cn = string.Empty;
        int ct = 0;
        var iD = mPingCfg as System.Collections.IDictionary;
        foreach (string k in iD.Keys)
        {
            string addr = string.Format("{0}", iD[k]);
            int t = xd_gameware.MyPingByUDP(addr, 3000);
            GameUpdater.DbgLog("{0},{1}", addr, t);
            if (t > 0)
            {
                if (ct == 0 || ct > t) { ct = t; cn = addr; }
            }
        }
        if (string.IsNullOrEmpty(cn)) { return false; }
        // Splits at the first ':' only, so for a host:port entry just the host is kept, both as
        // OptIP and as the route prefix.
        string[] items = cn.Split(new char[] { ':' }, 2);
        GameGlobal.OptIP = items[0];
        var iter = mRouteCfg as System.Collections.IDictionary;
        foreach (string k in iter.Keys)
        {
            string v = mRouteCfg[k].AsString;
            if (v.StartsWith("http://", HttpUrlCmpInt) ||
                v.StartsWith("https://", HttpUrlCmpInt)) { continue; }
            mRouteCfg[k] = "http://" + items[0] + mRouteCfg[k];
        }
        return true;
    }
    public static void PreloadUpdateBundle()
    {
        // The first run after an app upgrade wipes the previous version's downloads before the
        // config and the updater bundle are read from the update directory.
        CheckFirstRun();
        // The updater bundle is preloaded only when the config loaded and a route section was
        // found.
        if (!LoadConfig()) { return; }
        GameUpdater.PreloadUpdateBundle();
    }
    //---
    internal static string mVersl10nName = "zh_cn";
    /// <summary>
    /// Localized texts for the update screens, filled by LoadConfigPkg and read through
    /// getLocaleText.
    /// </summary>
    static MBLocalization.TextInfo[] mVersTexts = null;
    public static string mUpdateScript = string.Empty;
    public static void LoadConfigPkg(out string updateCfg)
    {
        updateCfg = null;

        string zipName = "vers-config.xpq3";
        // Packages are added in order: the downloaded copy in the update directory first (if
        // present), then the copy shipped with the app. LoadPkg is given each package's position,
        // which LoadText later uses as the index into this list.
        List<Waste.AssetBundleManager.PackageInfo> pkgs = new List<Waste.AssetBundleManager.PackageInfo>(2);
        StringComparer cmp = StringComparer.OrdinalIgnoreCase;
        // Asset names are looked up ignoring case.
        Dictionary<string, Waste.AssetBundleManager.Xpq3AssetInfo> assetInfos = new Dictionary<string, Waste.AssetBundleManager.Xpq3AssetInfo>(10, cmp);

        Waste.PkgTools.PkgFunctions.initPkgSystem(Application.dataPath);
        //----在StreamingAssets中
        string fileXpq3 = Waste.AssetBundleUri.m_dir_update + zipName;
        if (System.IO.File.Exists(fileXpq3))
        {
            var pkg = Waste.AssetBundleManager.OpenPkg(fileXpq3);
            if (pkg != null) { pkgs.Add(pkg); }
        }
        var asPkg = Waste.AssetBundleManager.OpenPkgInAssets(zipName);
        if (asPkg != null) { pkgs.Add(asPkg); }

        for (int pi = 0; pi < pkgs.Count; ++pi)
        {
            Waste.AssetBundleManager.LoadPkg(assetInfos, pkgs[pi], pi);
        }
        //----
        string scriptRaw = LoadText(
            "update/updateScript",
            ".bytes",
            assetInfos, pkgs);
        if (!string.IsNullOrEmpty(scriptRaw))
        {
            // The update script is handed to GameUpdater as UTF-8 bytes only when it was found and
            // is non-empty.
            GameUpdater.scriptFile = Encoding.UTF8.GetBytes(scriptRaw);
        }
        //
        updateCfg = LoadText(
            "update/clicfg",
            ".txt",
            assetInfos, pkgs);

        string l10n = mVersl10nName;
        // The zh_cn texts are always loaded as the base; a second language is loaded as well only
        // when the chosen name is not zh_cn.
        string defaultL10nText = LoadText(
            "update/l10n/" + "zh_cn" + "/text/update",
            ".txt",
            assetInfos, pkgs);
        string chanceL10nText = null;
        if ("zh_cn" != l10n)
        {
            chanceL10nText = LoadText("update/l10n/" + l10n + "/text/update", ".txt",
                assetInfos, pkgs);
        }
        mVersTexts = MBLocalization.LoadTexts(defaultL10nText, chanceL10nText);
        //----
        for (int pi = 0; pi < pkgs.Count; ++pi)
        {
            ClosePkg(pkgs[pi]);
        }

        Waste.PkgTools.PkgFunctions.releaseAllPkg();
    }
    static void ClosePkg(Waste.AssetBundleManager.PackageInfo pkg)
    {
        if (pkg == null) { return; }
        IntPtr c = pkg.handle;
        if (c == IntPtr.Zero) { return; }
        // The handle is zeroed before closing, so a second call for the same package returns
        // early.
        pkg.handle = IntPtr.Zero;
        Waste.PkgTools.PkgFunctions.closePkg(c);
    }
    static string LoadText(string name, string ext,
        Dictionary<string, Waste.AssetBundleManager.Xpq3AssetInfo> assetInfos,
        List<Waste.AssetBundleManager.PackageInfo> packageInfos)
    {
        Waste.AssetBundleManager.Xpq3AssetInfo info = null;
        bool ret = assetInfos.TryGetValue(name, out info);
        //----
        // 可以取得bundle&file数据信息, 在xpq3取出文件数据
        if (info == null && !ret)
        {
            return null;
        }
        IntPtr outData = IntPtr.Zero;
        // sourceData picks the package in the list and fileData the entry inside it. The content
        // arrives in a native buffer that is decoded from UTF-8 and then freed, so the returned
        // string does not depend on the buffer.
        Waste.AssetBundleManager.PackageInfo pkg = packageInfos[info.sourceData];
        int sz = Waste.PkgTools.PkgFunctions.getFileContent(pkg.handle, info.fileData, out outData);
        // A negative size means the read failed and gives null.
        if (sz < 0) { return null; }
        string text = Waste.UTF8.GetString(outData, sz);
        Waste.PkgTools.PkgFunctions.destroyBuffer(outData);
        return text;
    }
    public static string getLocaleText(string l10nId)
    {
        return MBLocalization.Find(mVersTexts, l10nId);
    }
    //------------
    public static bool CheckNeedDownloadBase()
    {
        // The check runs only while the base-resource marker is unset; once
        // SetFinishedDownloadBase has stored it, this always returns false.
        if (PlayerPrefs.GetString(mPrefsBaseRes, string.Empty) == string.Empty)
        {
            FWDebugUtil.LogNote("[GameUpdater]CheckNeedDownloadBase");
            TextAsset asset = Resources.Load<TextAsset>("xpq3_idx");
            if (asset == null) { return false; }
            var items = asset.text.Split(new char[] { '\n' });
            // The index is split on '\n', so a text with at most two line breaks counts as short
            // and a base download is needed. For example, "a\nb\n" gives 3 items and returns true;
            // a missing index returns false.
            if (items.Length <= 3) { return true; }
        }
        return false;
    }
    public static void SetFinishedDownloadBase()
    {
        PlayerPrefs.SetString(mPrefsBaseRes, "Okay");
    }
    public static bool deleteUpdateFiles(bool deleteVerDir = true)
    {
        try
        {
            // 删除文件目录 updates, downloads
            string abDir = Waste.AssetBundleUri.m_dir_update;
            string abVersDir = Waste.AssetBundleUri.m_dir_vers;
            // Both directories are created first, so the GetFiles calls below find an existing
            // directory.
            if (!System.IO.Directory.Exists(abDir)) { System.IO.Directory.CreateDirectory(abDir); }
            if (!System.IO.Directory.Exists(abVersDir)) { System.IO.Directory.CreateDirectory(abVersDir); }

            // The .bytes and .xpq3 files are removed first, and any error there aborts with false.
            // The later "*.*" pass removes the remaining files but logs a failing file and goes on
            // with the next one.
            string[] files = System.IO.Directory.GetFiles(abDir, "*.bytes");
            foreach (string file in files)
            {
                FWDebugUtil.Log("[GameAppVers]delete file path, {0}", file);
                System.IO.File.Delete(file);
            }
            files = System.IO.Directory.GetFiles(abDir, "*.xpq3");
            foreach (string file in files)
            {
                FWDebugUtil.Log("[GameAppVers]delete file path, {0}", file);
                System.IO.File.Delete(file);
            }
            files = System.IO.Directory.GetFiles(abDir, "*.*");
            foreach (string file in files)
            {
                try
                {
                    FWDebugUtil.Log("[GameAppVers]delete file path, {0}", file);
                    System.IO.File.Delete(file);
                }
                catch (Exception ex)
                {
                    FWDebugUtil.LogError("[GameAppVers] delete file error, {0}", file);
                    FWDebugUtil.Exception(ex);
                }
            }
            // With deleteVerDir false the version directory is kept.
            if (deleteVerDir)
            {
                files = System.IO.Directory.GetFiles(abVersDir, "*.*");
                foreach (string file in files)
                {
                    FWDebugUtil.LogNote("[GameAppVers]delete file path, {0}", file);
                    System.IO.File.Delete(file);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            FWDebugUtil.LogError("[GameAppVers]delete file error！！！");
            FWDebugUtil.Exception(ex);
            return false;
        }
    }
    public static IEnumerator UnloadAll()
    {
        // Cleared first, so the periodic UI collection stops before the scene and assets are
        // unloaded.
        GameGlobal.IsAppStarted = false;
        GameMod.GlobalTimer.Unload();
        yield return null;

        // 重要!!!-----------------
        if (SceneLoad.mScene0 != null)
        {
            FWDebugUtil.Log("PrivedexUpdater.UnloadAll: waiting for Unload Scene");
            yield return SceneLoad.UnloadRoutine();
        }
        // Waits for the scene unload, when a scene was loaded, before unused assets are released.
        yield return CoroutineTool.WaitForUnloadUnusedAssets();
        yield return null;
    }
    /// <summary>
    /// Returns 2 when a is newer, -1 when b is newer and 0 when equal. When the part counts differ,
    /// the longer string counts as newer without comparing values: "1.2.3" against "1.3" gives 2.
    /// </summary>
    public static int checkVersionCompare(string a, string b)
    {
        var an = a.Split(new char[] { '.' });
        var bn = b.Split(new char[] { '.' });
        if (an.Length != bn.Length)
        {
            return an.Length > bn.Length ? 2 : -1;
        }
        int ait = 0, bit = 0;
        for (int i = 0, il = an.Length; i < il; ++i)
        {
            // A part that does not parse counts as 0, so "1.x" and "1.0" compare equal.
            int.TryParse(an[i], out ait);
            int.TryParse(bn[i], out bit);
            if (ait != bit)
            {
                return ait > bit ? 2 : -1;
            }
        }
        return 0;
    }
}
///
public static class GameDefine
{
	#region 常量表
    /// <summary>
    /// Values read from the define table by OnGameStart; until it runs, the ints are 0 and
    /// clickSize is null.
    /// </summary>
    public static int dragforce { get; set; }
	public static int tapOffset { get; set; }
	public static float[] clickSize { get; set; }
	public static int goldinit{ get; set; }//初始金币
	public static int golddaily{ get; set; }//领取每日金币
	public static int goldads{ get; set; }//领取广告金币
	public static void OnGameStart()
	{
		// Ids 501 to 506 fill the properties in this order; a missing id gives 0 or an empty
		// array.
		clickSize = GetFloatArray (501);
		goldinit = GetInt (502);
		golddaily = GetInt (503);
		goldads = GetInt (504);
		tapOffset = GetInt (505);
        dragforce = GetInt(506);

    }
	/// <summary>
	/// Returns 0 both for a missing id and for a value that does not parse as an int.
	/// </summary>
	public static int GetInt( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			int result = 0;
			if (int.TryParse (tmp.value, out result)) 
			{
				return result;
			}
		}
		return 0;
	}
	public static int[] GetIntArray( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			// Values are lists separated by '*'. A part that does not parse becomes 0 and keeps
			// its position, so "1*x*3" gives [1, 0, 3].
			var values = tmp.value.Split ('*');
			var result = new List<int>();
			foreach (var item in values) {
				int tmpI = 0;
				int.TryParse(item, out tmpI);
				result.Add(tmpI);
			}
			return result.ToArray();
		}
		return new int[0];
	}
	public static float GetFloat( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			float result = 0f;
			if (float.TryParse (tmp.value, out result)) 
			{
				return result;
			}
		}
		return 0;
	}
	public static float[] GetFloatArray( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			var values = tmp.value.Split ('*');
			var result = new List<float>();
			foreach (var item in values) {
				float tmpI = 0f;
				float.TryParse(item, out tmpI);
				result.Add(tmpI);
			}
			return result.ToArray();
		}
		return new float[0];
	}
	/// <summary>
	/// A missing id gives the empty string.
	/// </summary>
	public static string GetString( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			return tmp.value;
		}
		return string.Empty;
	}
	public static string[] GetStringArray( int nId )
	{
		var tmp = Waste.MBDefineInt<mb_data_define>.Find(nId);
		if (tmp != null) 
		{
			return tmp.value.Split ('*');
		}
		return new string[0];
	}
	#endregion
}
#region 游戏存档
/// <summary>
/// Saved player preferences behind GameGlobal's getters and setters; volumes are whole percents.
/// </summary>
[System.Serializable]
public class JsonGamePrefs : UJsonBase<JsonGamePrefs>
{
    public bool mEnableMusic = true;
    public bool mEnableSound = true;
    public bool mEnableVoice = true;

    /// <summary>
    /// Defaults read back through GameGlobal as 0.3, 1.0 and 1.0.
    /// </summary>
    public int mMusicVolume = 30;
    public int mSoundVolume = 100;
    public int mVoiceVolume = 100;

    public int mDoneTimesDoodle;
    public int mDoneTimesJigsaw;
    public int mDoneTimesTangram;
    public int mDoneTimesPuzzle;
}
#endregion
/// <summary>
/// Process-wide flags and settings, plus access to the saved preferences once OnBeginScene has
/// loaded them.
/// </summary>
public static class GameGlobal
{
    public static void SetGmGlobalFlag(string k, bool b)
    {
        if (null == mGmFlagDict)
        {
            // Created on first write; keys ignore case, and a later write to the same key
            // overwrites the earlier value.
            mGmFlagDict = new Dictionary<string, bool>(10, StringComparer.OrdinalIgnoreCase);
        }

        // GM flag variable
        if (mGmFlagDict.ContainsKey(k))
        {
            mGmFlagDict[k] = b;
        }
        else
        {
            mGmFlagDict.Add(k, b);
        }
    }
    public static bool IsGmGlobalFlag(string type)
    {
        // Unknown flags, and every flag before the first write, read as false.
        if (null == mGmFlagDict) { return false; }

        bool ret = false;
        if (mGmFlagDict.TryGetValue(type, out ret)) { return ret; }
        return false;
    }
    //-----
    public static string platform = "Android";
    public static int Gui2Culling = 11;
    /// <summary>
    /// Bitmask for the UI camera's culling layer: 1 &lt;&lt; 11 is 2048. It depends on Gui2Culling
    /// being declared above it, because static fields are initialised in declaration order;
    /// otherwise it would see 0 and give 1.
    /// </summary>
    public static int nUiCamera2Culling = 1 << Gui2Culling;
    public static int IsEEA = 0;
    public static int FPS = 60;
    public static int NoADS = 0;
    public static int TestADS = 0;
    public static string OptIP = "www.game-host.example";
    static Dictionary<string, bool> mGmFlagDict = null;
    static JsonGamePrefs mJsonCfg = null;

    public static int SwitchMusic = 1;
    public static bool IsAppExit = false;
    public static bool IsAppStarted = false;
    public static bool IsEnableAtlasAutoUnload = true;
    public static float gDefaultMusicMax = 1f;

    static JsonGamePrefs LoadConfig()
    {
        // Loads the instance only once; later calls reuse it.
        if (mJsonCfg == null) { mJsonCfg = JsonGamePrefs.GetInstance(); }
        return mJsonCfg;
    }
    public static void OnBeginScene()
    {
        LoadConfig();
    }
    public static void SetMusicEnable(bool enable = true)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mEnableMusic = enable;
            // Each setter saves the preferences right away, and the music and sound setters then
            // refresh the playing volumes through AudioSourceMgr.
            mJsonCfg.Flush();

            AudioSourceMgr.UpdateMusicVolume();
        }
    }
    public static bool GetMusicEnable()
    {
        if (mJsonCfg != null) { return mJsonCfg.mEnableMusic; }
        else { return true; }
    }

    public static void SetSoundEnable(bool enable = true)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mEnableSound = enable;
            mJsonCfg.Flush();

            AudioSourceMgr.UpdateSoundVolume();
        }
    }
    public static bool GetSoundEnable()
    {
        if (mJsonCfg != null) { return mJsonCfg.mEnableSound; }
        else { return true; }
    }

    public static void SetVoiceEnable(bool enable = true)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mEnableVoice = enable;
            mJsonCfg.Flush();
        }
    }
    public static bool GetVoiceEnable()
    {
        if (mJsonCfg != null) { return mJsonCfg.mEnableVoice; }
        else { return true; }
    }

    public static void SetMusicVolume(float v)
    {
        if (mJsonCfg != null)
        {
            // The volume is stored as a truncated percent: 0.355 becomes 35 and reads back as
            // 0.35.
            mJsonCfg.mMusicVolume = (int)(v * 100.0f);
            mJsonCfg.Flush();

            AudioSourceMgr.UpdateMusicVolume();
        }
    }
    public static float GetMusicVolume()
    {
        if (mJsonCfg != null) { return mJsonCfg.mMusicVolume / 100.0f; }
        else { return 1.0f; }
    }

    public static void SetSoundVolume(float v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mSoundVolume = (int)(v * 100.0f);
            mJsonCfg.Flush();

            AudioSourceMgr.UpdateSoundVolume();
        }
    }
    public static float GetSoundVolume()
    {
        if (mJsonCfg != null) { return mJsonCfg.mSoundVolume / 100.0f; }
        else { return 1.0f; }
    }

    public static void SetVoiceVolume(float v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mVoiceVolume = (int)(v * 100.0f);
            mJsonCfg.Flush();
        }
    }
    public static float GetVoiceVolume()
    {
        if (mJsonCfg != null) { return mJsonCfg.mVoiceVolume / 100.0f; }
        else { return 1.0f; }
    }

    public static int IncDoneTimesDoodle()
    {
        int ret = 0;
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesDoodle++;
            ret = mJsonCfg.mDoneTimesDoodle;
            mJsonCfg.Flush();
        }
        else { ret = 9999; }

        return ret;
    }
    public static int IncDoneTimesJigsaw()
    {
        int ret = 0;
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesJigsaw++;
            ret = mJsonCfg.mDoneTimesJigsaw;
            mJsonCfg.Flush();
        }
        else { ret = 9999; }

        return ret;
    }
    public static int IncDoneTimesTangram()
    {
        int ret = 0;
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesTangram++;
            ret = mJsonCfg.mDoneTimesTangram;
            mJsonCfg.Flush();
        }
        else { ret = 9999; }

        return ret;
    }
    public static int IncDoneTimesPuzzle()
    {
        int ret = 0;
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesPuzzle++;
            ret = mJsonCfg.mDoneTimesPuzzle;
            mJsonCfg.Flush();
        }
        else { ret = 9999; }

        return ret;
    }

    public static void SetDoneTimesDoodle(int v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesDoodle = v;
            mJsonCfg.Flush();
        }
    }
    public static int GetDoneTimesDoodle()
    {
        // Before the preferences are loaded, each done-times getter returns 10 and each setter
        // does nothing.
        if (mJsonCfg != null) { return mJsonCfg.mDoneTimesDoodle; }
        else { return 10; }
    }

    public static void SetDoneTimesJigsaw(int v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesJigsaw = v;
            mJsonCfg.Flush();
        }
    }
    public static int GetDoneTimesJigsaw()
    {
        if (mJsonCfg != null) { return mJsonCfg.mDoneTimesJigsaw; }
        else { return 10; }
    }

    public static void SetDoneTimesTangram(int v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesTangram = v;
            mJsonCfg.Flush();
        }
    }
    public static int GetDoneTimesTangram()
    {
        if (mJsonCfg != null) { return mJsonCfg.mDoneTimesTangram; }
        else { return 10; }
    }

    public static void SetDoneTimesPuzzle(int v)
    {
        if (mJsonCfg != null)
        {
            mJsonCfg.mDoneTimesPuzzle = v;
            mJsonCfg.Flush();
        }
    }
    public static int GetDoneTimesPuzzle()
    {
        if (mJsonCfg != null) { return mJsonCfg.mDoneTimesPuzzle; }
        else { return 10; }
    }
}
