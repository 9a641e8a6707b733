using LuaInterface;

/// <summary>
/// Package-file maintenance for editor scripts, over BlockCreator's own: swap, delete and reshuffle
/// levels of a package, or assemble a package from levels of others. Level indexes from Lua are
/// 1-based as in the BlockCreator table; the Porting list ("pkg_index,...") is passed on as
/// BlockCreator.Porting reads it. The current package is reloaded after a change to it.
/// </summary>
public static class BlockPackagePage
{
    static BlockCreator mCreator = new BlockCreator();

    static void Reload(string pkgName)
    {
        if (pkgName == BlockGlobal.packageName)
        {
            BlockGlobal.LoadPackage(pkgName);
        }
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_SwitchLevel(System.IntPtr L)
    {
        string pkgName = LuaRgsHelper.Get<string>(1);
        int index1 = LuaRgsHelper.Get<int>(2);
        int index2 = LuaRgsHelper.Get<int>(3);
        mCreator.SwitchLevel(pkgName, index1 - 1, index2 - 1);
        Reload(pkgName);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_Delete(System.IntPtr L)
    {
        string pkgName = LuaRgsHelper.Get<string>(1);
        int index = LuaRgsHelper.Get<int>(2);
        mCreator.Delete(pkgName, index - 1);
        Reload(pkgName);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_ShuppleIndex(System.IntPtr L)
    {
        string pkgName = LuaRgsHelper.Get<string>(1);
        int index = LuaRgsHelper.Get<int>(2);
        mCreator.ShuppleIndex(pkgName, index - 1);
        Reload(pkgName);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_Porting(System.IntPtr L)
    {
        string pkgName = LuaRgsHelper.Get<string>(1);
        string porting = LuaRgsHelper.Get<string>(2);
        mCreator.Porting(pkgName, porting);
        Reload(pkgName);
        return 0;
    }

    public static string libName = "BlockPackagePage";

    public static void Register(System.IntPtr L)
    {
        using (LuaRgsHelper.RgsModule rgs = LuaRgsHelper.RgsM(libName))
        {
            LuaRgsHelper.FunctionX("SwitchLevel", TOLUA_SwitchLevel);
            LuaRgsHelper.FunctionX("Delete", TOLUA_Delete);
            LuaRgsHelper.FunctionX("ShuppleIndex", TOLUA_ShuppleIndex);
            LuaRgsHelper.FunctionX("Porting", TOLUA_Porting);
        }
    }
}
