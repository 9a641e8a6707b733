/*
 * Bridges Lua UI calls to a level editor. Static TOLUA_ wrappers read a 1-based level index from
 * the Lua stack and forward it to instance handlers on the single live scene object, reached
 * through main. The handlers use a shared BlockCreator to write the board drawn in
 * BlockDrawControl into the level package, reload the package from BlockGlobal.packageName, and
 * keep the chosen level in mLevel for drawing or playing. Register must run for Lua to see these
 * functions, and Awake must have run before any wrapper that goes through main.
 */
using LuaInterface;
using UnityEngine;

public class BlockCreatorScene : MonoBehaviour
{
    //单例
    public static BlockCreatorScene main { get; private set; }

    public GameObject drawControl;

    internal BlockCreator mCreator = new BlockCreator();
    internal BlockDrawControl mDrawCtrl;
    internal BlockData.Level mLevel;

    void Awake()
    {
        // Every wrapper except CopyLevel goes through main, so Lua calls made before Awake or
        // after OnDestroy would find it null.
        main = this;
        mDrawCtrl = drawControl.X_GetComponent<BlockDrawControl>();
    }

    void OnDestroy()
    {
        main = null;
    }

    void LoadLevel()
    {
        // Raises the test event with the level's num plus one, so mLevel must already be set by
        // the caller.
        M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_TEST", mLevel.num + 1);
    }

    /// <summary>
    /// Lua passes a 1-based index, so with 5 levels only 1..5 pass; the handlers return silently
    /// on any other.
    /// </summary>
    static bool IsLevel(int index)
    {
        return index >= 1 && index - 1 < BlockGlobal.mPackage.GetCount();
    }

    void OnClickLoad(int index)
    {
        if (!IsLevel(index))
        {
            return;
        }

        // Index 3 from Lua selects levels[2].
        mLevel = BlockGlobal.mPackage.levels[index - 1];
        LoadLevel();
    }

    void OnClickAddGenerator(int index)
    {
        int[][] board = mDrawCtrl.GetBoard();

        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            // 六边形
            mCreator.CreateHexaLevel(BlockGlobal.levelCount, true, board, false, false, index - 1);
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            // 三角形
            mCreator.CreateTriLevel(BlockGlobal.levelCount, true, board, mDrawCtrl.IsReverse(), false, index - 1);
        }

        BlockGlobal.LoadPackage(BlockGlobal.packageName);
        mLevel = BlockGlobal.mPackage.levels[index - 1];
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_OnClickLoad(System.IntPtr L)
    {
        int index = LuaRgsHelper.Get<int>(1);
        main.OnClickLoad(index);
        return 0;
    }

    void OnClickRandomGenerator(int index)
    {
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            // 六边形
            mCreator.RandomHexaLevel(BlockGlobal.levelCount, false, index - 1);
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            // 三角形
            mCreator.RandomTriLevel(BlockGlobal.levelCount, false, index - 1);
        }

        // The package is reloaded after generating so mLevel is read from the freshly saved data
        // rather than the copy held before the call. An index of 0 appends the levels and draws
        // none.
        BlockGlobal.LoadPackage(BlockGlobal.packageName);
        if (!IsLevel(index))
        {
            return;
        }
        mLevel = BlockGlobal.mPackage.levels[index - 1];

        mDrawCtrl.LoadLevelDraw(mLevel);
    }

    void OnClickUpdate(int index)
    {
        if (!IsLevel(index))
        {
            return;
        }
        // The board is read before saving, so the level is overwritten with whatever is currently
        // drawn.
        int[][] board = mDrawCtrl.GetBoard();

        // Game types other than HEXA and TRIANGLE write nothing, but the package is still reloaded
        // below.
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            // 六边形
            mCreator.CreateHexaLevel(BlockGlobal.levelCount, true, board, false, true, index - 1);
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            // 三角形
            mCreator.CreateTriLevel(BlockGlobal.levelCount, true, board, mDrawCtrl.IsReverse(), true, index - 1);
        }

        // The reload makes mLevel point at the saved data rather than at a copy held before
        // CreateHexaLevel or CreateTriLevel ran.
        BlockGlobal.LoadPackage(BlockGlobal.packageName);
        mLevel = BlockGlobal.mPackage.levels[index - 1];
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_OnClickRandomGenerator(System.IntPtr L)
    {
        // Each wrapper returns 0, which in the Lua C function convention means no values are
        // pushed back to Lua.
        int index = LuaRgsHelper.Get<int>(1);
        main.OnClickRandomGenerator(index);
        return 0;
    }

    void OnClickLoadRandomDraw()
    {
        mDrawCtrl.SetRandomBoard(BlockGlobal.minBlockTile, BlockGlobal.maxBlockTile, BlockGlobal.blockCount);
    }

    void OnClickLoadLevelDraw(int index)
    {
        // Reloading before the range check means the check uses the level count from the saved
        // package.
        BlockGlobal.LoadPackage(BlockGlobal.packageName);
        if (!IsLevel(index))
        {
            return;
        }
        mLevel = BlockGlobal.mPackage.levels[index - 1];
        mDrawCtrl.LoadLevelDraw(mLevel);
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_OnClickLoadRandomDraw(System.IntPtr L)
    {
        main.OnClickLoadRandomDraw();
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_OnClickLoadLevelDraw(System.IntPtr L)
    {
        int index = LuaRgsHelper.Get<int>(1);
        main.OnClickLoadLevelDraw(index);
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static int TOLUA_OnClickUpdate(System.IntPtr L)
    {
        int index = LuaRgsHelper.Get<int>(1);
        main.OnClickUpdate(index);
        return 0;
    }

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int TOLUA_OnClickCopyLevel(System.IntPtr L)
	{
		int index = LuaRgsHelper.Get<int>(1);
		if (!IsLevel(index))
		{
			return 0;
		}
		// Reads the package already in memory without reloading it, and needs no scene instance
		// because it never touches main.
		BlockData.Level level = BlockGlobal.mPackage.levels[index - 1];
		BlockCreator.CopyToJsonInfo(level);
		return 0;
	}

	[MonoPInvokeCallback(typeof(LuaCSFunction))]
	static int TOLUA_OnClickPasteLevel(System.IntPtr L)
	{
		BlockData.Level level = BlockCreator.ReadFromJsonInfo();
		// A null result from ReadFromJsonInfo leaves the current drawing unchanged. A pasted level
		// is only drawn and is not stored in mLevel or the package until SaveLevel is called.
		if (level != null)
		{
			main.mDrawCtrl.LoadLevelDraw(level);
		}
		return 0;
	}

    //储存的直接名字
    public static string libName = "BlockCreator";

    //导出给lua的接口
    public static void Register(System.IntPtr L)
    {
        // Functions are exposed under the module named by libName. For example, Lua
        // BlockCreator.SaveLevel(3) reaches OnClickUpdate(3), which writes levels[2].
        using (LuaRgsHelper.RgsModule rgs = LuaRgsHelper.RgsM(libName))  //代表内部的函数名
        {
            //方法名字，函数对应 例如 BlockCreator.Function name
            LuaRgsHelper.FunctionX("RandomLevelDraw", TOLUA_OnClickRandomGenerator);
            LuaRgsHelper.FunctionX("LoadLevelDraw", TOLUA_OnClickLoadLevelDraw);
            LuaRgsHelper.FunctionX("LoadRandomDraw", TOLUA_OnClickLoadRandomDraw);
            LuaRgsHelper.FunctionX("PlayGame", TOLUA_OnClickLoad);
            LuaRgsHelper.FunctionX("SaveLevel", TOLUA_OnClickUpdate);
            LuaRgsHelper.FunctionX("CopyLevel", TOLUA_OnClickCopyLevel);
            LuaRgsHelper.FunctionX("PasteLevel", TOLUA_OnClickPasteLevel);
        }
    }
}
