/*
 * Drives UI frames through Lua as scripts do. The constructor sets up the FrameTest module and an
 * FT.prefab() function once per process, then each test creates frames with uGUI.CreateFrame and
 * checks them both from Lua and from C#. Events are sent with M5UI2DParent.CallOnEvent and show up
 * in the global Seen table that OnEvent fills. The GC test advances real game time frame by frame
 * and checks that only a frame hidden for longer than 15 s is destroyed.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static LuaRgsHelper;

// Frames as scripts make them: uGUI.CreateFrame instantiates a frame prefab under the scene's UI
// root, the prefab's LuaCSFrame binds its module, and C# events reach the module's OnEvent.
[Collection("game")]
public class FrameTests
{
    /// <summary>
    /// The frame prefab: a UIPanel plus a LuaCSFrame bound to the module named FrameTest.
    /// </summary>
    const string Prefab = @"{ ""components"": [ { ""type"": ""UIPanel"" },
        { ""type"": ""LuaCSFrame"", ""fields"": { ""moduleName"": ""FrameTest"" } } ] }";

    public FrameTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
        // xUnit builds a new instance for every test while the Lua state is shared by the whole
        // collection, so the module and FT are set up only the first time.
        if (LuaToAddonMgr.mAddons.ContainsKey("FrameTest")) { return; }
        // The frames' module: its table is defined here instead of by a file in data/.
        LuaToolkitTests.Run(@"FrameTest = { OnEvent = function(self, ev, ...) Seen = { self, ev, ... } end }");
        LuaToAddonMgr.mAddons.Add("FrameTest", new LuaToAddonMgr.AddonStruct { m_Name = "FrameTest", m_Files = new string[0] });
        // FT.prefab loads the prefab and pushes it as the single return value, which the 1
        // declares to Lua.
        LuaToolkitTests.Register("FT", ("prefab", L => { Put(PrefabLoader.Load(Prefab, "FramePrefab", null)); return 1; }));
    }

    static LuaCSFrame Cached(string name) { return M5UI2DParent.GetLuaCSFrame(name); }

    [Fact]
    public void ScriptCreatesShowsHidesAndDestroysAFrameThatReceivesEvents()
    {
        // hidden is read before Show. SetFrameLevel returns nothing, so n is 0. The point goes
        // through ScreenToWorldPoint and back and is rounded, so 100 and 200 must come back
        // unchanged.
        object[] r = LuaToolkitTests.Run(@"local f = uGUI.CreateFrame('FT1', FT.prefab())
            local hidden = f:IsShown()
            f:RegisterEvent('FT_EVENT')
            f:SetFrameStrata('DIALOG')
            local n = select('#', f:SetFrameLevel(2))
            f:Show()
            local p = uGUI.WorldToScreenPoint(uGUI.ScreenToWorldPoint({ x = 100, y = 200, z = 0 }))
            return f, uGUI.FT1 == f, f:GetName(), hidden, f:IsShown(), n, f:GetFrameStrata(), f:GetFrameLevel(), math.floor(p.x + 0.5), math.floor(p.y + 0.5)");
        var frame = (LuaCSFrame)r[0];
        // Lua numbers come back as doubles, so 0, 2, 100 and 200 are compared as 0.0, 2.0, 100.0
        // and 200.0.
        Assert.Equal(new object[] { true, "FT1", false, true, 0.0, "DIALOG", 2.0, 100.0, 200.0 }, r.Skip(1));
        Assert.Same(M5UI2DParent.ParentCanvas, frame.transform.parent.gameObject);
        // 4002 is the panel depth expected for strata DIALOG at frame level 2.
        Assert.Equal(4002, frame.GetComponent<UIPanel>().depth);

        M5UI2DParent.CallOnEvent("FT_EVENT", 7, "x");
        // OnEvent receives the frame as self, then the event name, then the arguments, with 7
        // turned into the Lua number 7.0.
        Assert.Equal(new object[] { frame, "FT_EVENT", 7.0, "x" }, LuaToolkitTests.Run("return unpack(Seen)"));

        r = LuaToolkitTests.Run(@"Seen = nil
            local f = uGUI.FT1
            f:Hide()
            local shown = f:IsShown()
            uGUI.DestroyFrame('FT1')
            return shown, uGUI.FT1 == nil");
        Assert.Equal(new object[] { false, true }, r);
        M5UI2DParent.CallOnEvent("FT_EVENT", 8);
        // Seen was cleared before the destroy and stays nil, so a destroyed frame no longer gets
        // events it registered for.
        Assert.Equal(new object[] { null }, LuaToolkitTests.Run("return Seen"));
        Assert.Null(Cached("FT1"));
    }

    [Fact]
    public void GcDestroysOnlyAFrameHiddenForOver15Seconds()
    {
        LuaToolkitTests.Run("uGUI.CreateFrame('FTshown', FT.prefab()):Show()");
        RunSeconds(2);
        LuaToolkitTests.Run("uGUI.CreateFrame('FTold', FT.prefab())");
        RunSeconds(8);
        LuaToolkitTests.Run("uGUI.CreateFrame('FTnew', FT.prefab())");
        LuaCSFrame old = Cached("FTold");
        RunSeconds(9);
        // UnityEngine.Object's == reports a destroyed object as null even while the C# reference
        // is still held.
        Assert.True(old == null);
        Assert.Null(Cached("FTold"));
        Assert.Equal(new object[] { true, true, true }, LuaToolkitTests.Run("return uGUI.FTold == nil, uGUI.FTnew ~= nil, uGUI.FTshown:IsShown()"));
        Assert.NotNull(Cached("FTnew"));
        // The shared game outlives this test, so the frames it kept are removed here.
        LuaToolkitTests.Run("uGUI.DestroyFrame('FTnew') uGUI.DestroyFrame('FTshown')");
    }

    static void RunSeconds(int s)
    {
        // Advances s seconds of game time only if each frame moves the clock by 1/FPS.
        for (int f = 0; f < s * GameGlobal.FPS; ++f) { EngineLoop.RunFrame(); }
    }
}
