/*
 * These tests run chunks through LuaToolkitTests.Run on the shared game state. The values that
 * Privedex.CONST reports are compared with the matching Unity values, and the two setters are
 * checked by reading back GameDefine.clickSize and the target frame rate. Both tests save the
 * global values that the setters change and restore them in finally, so later tests in the
 * collection see the game as it started.
 */
using UnityEngine;
using Xunit;

// Privedex.CONST as scripts use it in the started game: the constants, the setters and what they
// change, and the privacy links of the route section.
[Collection("game")]
public class PrivedexConstTests
{
    public PrivedexConstTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
    }

    [Fact]
    public void ScriptsReadTheConstantsAndTheSettersTakeEffect()
    {
        // These are saved before the chunk changes them, for the finally block to restore.
        int fps = Application.targetFrameRate;
        float[] click = GameDefine.clickSize;
        try
        {
            // The setters run first, so GetFPS in the same chunk already reads back 30.
            object[] r = LuaToolkitTests.Run(@"local C = Privedex.CONST
                C.SetBlockBoxSize('40*60')
                C.SetFPS(30)
                return C.dataPath, C.platform, C.appSign, C.ScreenWidth, C.ScreenDpi, C.DeviceId, C.GLName,
                    C.ProcessorCount, C.GetFPS(), C.GetPrivacyUrl('privacy'), C.GetPrivacyUrl('nosuch')");
            // Lua numbers come back as double, hence the casts. An unknown privacy key reads as
            // nil.
            Assert.Equal(new object[] { Application.persistentDataPath + "/", "LinuxPlayer", "Noname", (double)Screen.width,
                "440", SystemInfo.deviceUniqueIdentifier, "Null Device", (double)SystemInfo.processorCount, 30.0,
                "http://127.0.0.1:8000/privacy.html", null }, r);
            // The string '40*60' is split at '*' into the two click sizes.
            Assert.Equal(new[] { 40f, 60f }, GameDefine.clickSize);
            Assert.Equal(30, Application.targetFrameRate);
        }
        finally
        {
            // Both the engine frame rate and GameGlobal.FPS are put back, since the chunk's SetFPS
            // may have changed either.
            GameApp.SetFPS(fps);
            GameGlobal.FPS = fps;
            GameDefine.clickSize = click;
        }
    }

    [Fact]
    public void BlockBoxSizeReadsTwoSizesAndGivesItsListBack()
    {
        float[] click = GameDefine.clickSize;
        var pooled = SharedList<float>.GetList();
        SharedList<float>.PutList(pooled);
        try
        {
            LuaToolkitTests.Run("Privedex.CONST.SetBlockBoxSize('x*55*9')");
            // 'x' is not a number and reads as 0, and only the first two parts are used, so the 9
            // is ignored.
            Assert.Equal(new[] { 0f, 55f }, GameDefine.clickSize);
            Assert.Same(pooled, SharedList<float>.GetList());
            LuaToolkitTests.Run("Privedex.CONST.SetBlockBoxSize('70')");
            // A single part sets the first size, and the missing second becomes 0.
            Assert.Equal(new[] { 70f, 0f }, GameDefine.clickSize);
        }
        finally
        {
            GameDefine.clickSize = click;
        }
    }
}
