using System.IO;
using LitJson;
using LuaInterface;
using UnityEngine;

/// <summary>
/// State the block puzzle and its level editor share: the generator settings, the current package
/// and where package files live. Scripts reach it through the Lua table BlockGlobal.
/// </summary>
public static class BlockGlobal
{
    // Generator settings; the defaults are BlockCreator's own.
    public static string packageName = string.Empty;
    public static int minBlockTile = 4;
    public static int maxBlockTile = 6;
    public static int blockCount = 4;
    public static int overlapBlockCount = 999;
    public static bool mIsDouble = false;
    public static bool mIsRotate = false;
    public static bool mIsFake = false;
    public static int fakeCount = 0;
    // Levels made by one generate call.
    public static int levelCount = 1;

    /// <summary>
    /// The levels of the package last loaded by LoadPackage; empty before that.
    /// </summary>
    public static BlockData.Package mPackage = new BlockData.Package();

    /// <summary>
    /// Folder of the package files (name + "_package.json") the editor writes, under the persistent
    /// folder, ending with a separator. It is created when first asked for.
    /// </summary>
    public static string m_dir_package
    {
        get
        {
            string dir = Application.persistentDataPath + "/package/";
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The file of a package: the one under m_dir_package, where BlockCreator saves, or else the
    /// one shipped in the data folder's package/.
    /// </summary>
    public static string PackageUri(string name)
    {
        string file = name + "_package.json";
        string uri = m_dir_package + file;
        return File.Exists(uri) ? uri : Application.dataPath + "/package/" + file;
    }

    /// <summary>
    /// Reads a package file (PackageUri) into mPackage. No file gives an empty package.
    /// </summary>
    public static void LoadPackage(string name)
    {
        BlockData.Package package = new BlockData.Package();
        package.name = name;
        string uri = PackageUri(name);
        if (File.Exists(uri))
        {
            JsonData data = JsonHelper.Reader(uri);
            if (data != null)
            {
                package.levels.AddRange(BlockData.Json.Deserialize(data.ToJson()));
            }
        }
        mPackage = package;
    }

    #region Lua

    /// <summary>
    /// Makes name the current package and loads it; returns its level count.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_LoadPackage(System.IntPtr L)
    {
        packageName = LuaRgsHelper.Get<string>(1);
        LoadPackage(packageName);
        LuaRgsHelper.Put<int>(mPackage.GetCount());
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_GetPackageName(System.IntPtr L)
    {
        LuaRgsHelper.Put<string>(packageName);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_GetCount(System.IntPtr L)
    {
        LuaRgsHelper.Put<int>(mPackage.GetCount());
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetGameMode(System.IntPtr L)
    {
        BlockGameMode.gameInt = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_GetGameMode(System.IntPtr L)
    {
        LuaRgsHelper.Put<int>(BlockGameMode.gameInt);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetMinBlockTile(System.IntPtr L)
    {
        minBlockTile = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetMaxBlockTile(System.IntPtr L)
    {
        maxBlockTile = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetBlockCount(System.IntPtr L)
    {
        blockCount = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetOverlapBlockCount(System.IntPtr L)
    {
        overlapBlockCount = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetDouble(System.IntPtr L)
    {
        mIsDouble = LuaRgsHelper.Get<bool>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetRotate(System.IntPtr L)
    {
        mIsRotate = LuaRgsHelper.Get<bool>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetFake(System.IntPtr L)
    {
        mIsFake = LuaRgsHelper.Get<bool>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetFakeCount(System.IntPtr L)
    {
        fakeCount = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SetLevelCount(System.IntPtr L)
    {
        levelCount = LuaRgsHelper.Get<int>(1);
        return 0;
    }

    public static string libName = "BlockGlobal";

    public static void Register(System.IntPtr L)
    {
        using (LuaRgsHelper.RgsModule rgs = LuaRgsHelper.RgsM(libName))
        {
            LuaRgsHelper.FunctionX("LoadPackage", TOLUA_LoadPackage);
            LuaRgsHelper.FunctionX("GetPackageName", TOLUA_GetPackageName);
            LuaRgsHelper.FunctionX("GetCount", TOLUA_GetCount);
            LuaRgsHelper.FunctionX("SetGameMode", TOLUA_SetGameMode);
            LuaRgsHelper.FunctionX("GetGameMode", TOLUA_GetGameMode);
            LuaRgsHelper.FunctionX("SetMinBlockTile", TOLUA_SetMinBlockTile);
            LuaRgsHelper.FunctionX("SetMaxBlockTile", TOLUA_SetMaxBlockTile);
            LuaRgsHelper.FunctionX("SetBlockCount", TOLUA_SetBlockCount);
            LuaRgsHelper.FunctionX("SetOverlapBlockCount", TOLUA_SetOverlapBlockCount);
            LuaRgsHelper.FunctionX("SetDouble", TOLUA_SetDouble);
            LuaRgsHelper.FunctionX("SetRotate", TOLUA_SetRotate);
            LuaRgsHelper.FunctionX("SetFake", TOLUA_SetFake);
            LuaRgsHelper.FunctionX("SetFakeCount", TOLUA_SetFakeCount);
            LuaRgsHelper.FunctionX("SetLevelCount", TOLUA_SetLevelCount);
        }
    }

    #endregion
}
