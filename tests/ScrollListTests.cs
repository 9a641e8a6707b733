using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static LuaRgsHelper;

// Scroll lists as scripts drive them: an M3UIScrollEndless under an M3UIScrollView recycles its
// ScrollSurface slots over the items as the input device's touches drag it, and each slot's module
// gets OnScrollChanged(self); an M3UIScrollObjects stacks its items in one column and follows the
// drag of its scroll view. Touches are in screen pixels; the screen's centre (540, 960) is the
// lists' origin.
[Collection("game")]
public class ScrollListTests : IDisposable
{
    // A clip 80 wide shows the slot at the centre; slots are 100 apart.
    const string Prefab = @"{ ""name"": ""SL"", ""layer"": 5, ""children"": [
        { ""name"": ""View"", ""layer"": 5, ""components"": [
            { ""type"": ""UIPanel"", ""fields"": { ""mClipping"": ""SoftClip"", ""mClipRange"": [0, 0, 80, 100], ""mClipSoftness"": [0, 0] } },
            { ""type"": ""M3UIScrollView"", ""fields"": { ""side"": ""Horizontal"", ""momentumAmount"": 0 } } ],
          ""children"": [ { ""name"": ""List"", ""layer"": 5, ""components"": [
            { ""type"": ""M3UIScrollEndless"", ""fields"": { ""SURFACE_NUM"": 3, ""spacing"": 100, ""PrefabSurf"": { ""asset"": ""Slot"" } } } ] } ] },
        { ""name"": ""Column"", ""layer"": 5, ""components"": [
            { ""type"": ""UIPanel"", ""fields"": { ""mClipping"": ""SoftClip"", ""mClipRange"": [0, 0, 300, 200], ""mClipSoftness"": [0, 0] } },
            { ""type"": ""M3UIScrollView"", ""fields"": { ""momentumAmount"": 0 } } ],
          ""children"": [ { ""name"": ""Items"", ""layer"": 5, ""components"": [
            { ""type"": ""M3UIScrollObjects"", ""fields"": { ""direction"": ""Up"", ""padding"": [0, 10] } } ], ""children"": [
            { ""name"": ""A"", ""layer"": 5, ""components"": [ { ""type"": ""UISprite"", ""fields"": { ""width"": 200, ""height"": 100 } },
                { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [200, 100, 1] } } ] },
            { ""name"": ""B"", ""layer"": 5, ""components"": [ { ""type"": ""UISprite"", ""fields"": { ""width"": 200, ""height"": 50 } } ] } ] } ] } ] }";

    const string Slot = @"{ ""name"": ""Slot"", ""layer"": 5, ""components"": [
        { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [100, 100, 1] } },
        { ""type"": ""UISprite"", ""fields"": { ""width"": 100, ""height"": 100 } },
        { ""type"": ""ScrollSurface"", ""fields"": { ""moduleName"": ""ScrollTest"" } } ] }";

    static GameObject list;

    public ScrollListTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
        if (!LuaToAddonMgr.mAddons.ContainsKey("ScrollTest"))
        {
            // The slots' module: its table is defined here instead of by a file in data/.
            LuaToolkitTests.Run("ScrollTest = { OnScrollChanged = function(self) Changed[#Changed + 1] = self.GO_index end }");
            LuaToAddonMgr.mAddons.Add("ScrollTest", new LuaToAddonMgr.AddonStruct { m_Name = "ScrollTest", m_Files = new string[0] });
        }
        GameObject slot = PrefabLoader.Load(Slot, "Slot", null);
        list = NGUITools.AddChild(M5UI2DParent.ParentCanvas, PrefabLoader.Load(Prefab, "ScrollPrefab", (n, t) => slot));
        LuaToolkitTests.Register("SLT", ("list", L => { Put(list); return 1; }));
        LuaToolkitTests.Run(@"Changed = {}
            List = SLT.list():GO_Find('View/List'):GO_GetComponent('M3UIScrollEndless')");
    }

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(list);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; ++i) { EngineLoop.RunFrame(); }
    }

    // A touch dragged from one screen point by (dx, dy), 50 pixels a frame.
    static void Drag(float x, float y, float dx, float dy)
    {
        int f = Time.frameCount, steps = (int)Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) / 50;
        InputDevice.Add(f + 1, 0, TouchPhase.Began, x, y);
        for (int i = 1; i <= steps; ++i) { InputDevice.Add(f + 1 + i, 0, TouchPhase.Moved, x + dx * i / steps, y + dy * i / steps); }
        InputDevice.Add(f + 2 + steps, 0, TouchPhase.Ended, x + dx, y + dy);
        Frames(steps + 4);
    }

    // The item index of each slot, as scripts read it.
    static object[] Slots() { return LuaToolkitTests.Run("local t = {} for i = 0, 2 do local s = List:GetTab()[i] t[#t + 1] = s.GO_index end return unpack(t)"); }

    static float[] SlotXs()
    {
        Transform t = list.transform.Find("View/List");
        float[] xs = new float[3];
        for (int i = 0; i < 3; ++i) { xs[i] = Mathf.Round(t.Find("Scroll-" + i).localPosition.x); }
        return xs;
    }

    [Fact]
    public void ADraggedEndlessListRecyclesItsSlotsOverTheItems()
    {
        LuaToolkitTests.Run("List:ForceAwake() List:Init() List:SetCapacity(20)");
        Frames(2);
        Assert.Equal(new object[] { 0.0, 1.0, 2.0 }, LuaToolkitTests.Run("return unpack(Changed)"));
        Drag(540, 960, -600, 0);
        // Each slot that came to the centre got the next item; slot 0 is back at the centre with item 6.
        Assert.Equal(new object[] { 0.0, 1.0, 2.0, 3.0, 4.0, 5.0, 6.0 }, LuaToolkitTests.Run("return unpack(Changed)"));
        Assert.Equal(new object[] { 6.0, 4.0, 5.0 }, Slots());
        Assert.Equal(new float[] { 0, -200, -100 }, SlotXs());

        LuaToolkitTests.Run("Changed = {} List:SetCapacity(5)");
        Frames(1);
        Transform l = list.transform.Find("View/List");
        Assert.Equal(new[] { false, true, false }, new[] { 0, 1, 2 }.Select(i => l.Find("Scroll-" + i).gameObject.activeSelf));
        Assert.Equal(new object[] { 4.0 }, LuaToolkitTests.Run("return unpack(Changed)"));
    }

    [Fact]
    public void ScriptsCentreAListOnAnItemAndResetIt()
    {
        LuaToolkitTests.Run(@"List:ForceAwake() List:Init() List:SetCapacity(3)
            List.onDragingPage = function(i) Page = i end
            List:SetCenterOnIndex(2)");
        Frames(60);
        Assert.Equal(new object[] { 2.0 }, LuaToolkitTests.Run("return Page"));
        Assert.Equal(new float[] { -200, -100, 0 }, SlotXs());

        // Refilled and reset in one go: every slot refreshes, though its item index is the same.
        LuaToolkitTests.Run("Changed = {} List:SetCapacity(3) List:ResetPosition()");
        Frames(1);
        Assert.Equal(new float[] { 0, 100, 200 }, SlotXs());
        Assert.Equal(new object[] { 0.0, 1.0, 2.0 }, LuaToolkitTests.Run("return unpack(Changed)"));

        // With more items than slots a script can't centre it on an item, but a drag still ends on the
        // slot nearest the centre.
        LuaToolkitTests.Run("Page = nil List:SetCapacity(20) List.centerOnChild = true List:SetCenterOnIndex(5)");
        Assert.Empty(StartedGame.ErrorsOf(() => Drag(540, 960, -240, 0)));
        Assert.Equal(new object[] { 2.0 }, LuaToolkitTests.Run("return Page"));
    }

    [Fact]
    public void ASingleColumnListStacksItsItemsAndSpringsBackInsideItsPanelAfterADrag()
    {
        LuaToolkitTests.Run(@"Far = 0
            local so = SLT.list():GO_Find('Column/Items'):GO_GetComponent('M3UIScrollObjects')
            so:Init() so:RepositionNow()
            so.onDragWithinBounds = function() Far = math.max(Far, -so.basedOnPos.y) end");
        Transform items = list.transform.Find("Column/Items");
        // Stacked up from the origin with a padding of 10: 10 above it and 20 between the items.
        Assert.Equal(new[] { 60f, 155f }, new[] { "A", "B" }.Select(n => items.Find(n).localPosition.y));
        Drag(540, 1020, 0, 150); // on A, up to the clip's top edge
        Frames(60);
        // It followed the touch up 150, then its top sprang back to the clip's top edge (y 100).
        Assert.Equal(new object[] { 150.0 }, LuaToolkitTests.Run("return math.floor(Far + 0.5)"));
        Assert.Equal(-80f, Mathf.Round(items.localPosition.y));

        // Flicked with momentum: down and back up to the edge fast, let go there; the momentum
        // carries it on past the edge, and it comes to rest at the edge again.
        list.transform.Find("Column").GetComponent<M3UIScrollView>().momentumAmount = 35f;
        int f = Time.frameCount;
        float[] ys = { 940, 890, 840, 890, 940 };
        for (int i = 0; i < ys.Length; ++i) { InputDevice.Add(f + 1 + i, 0, i == 0 ? TouchPhase.Began : TouchPhase.Moved, 540, ys[i]); }
        InputDevice.Add(f + 6, 0, TouchPhase.Ended, 540, 940);
        Frames(6);
        Assert.Equal(-80f, Mathf.Round(items.localPosition.y));
        Frames(120);
        Assert.Equal(-80f, Mathf.Round(items.localPosition.y));
    }
}
