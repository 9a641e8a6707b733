/*
 * Checks scripted widgets end to end. Each test builds a fresh copy of a small prefab under the UI
 * root and reaches it from Lua through WT.widgets. It sets handlers there and queues synthetic
 * touches that the engine loop delivers, then reads results back from Lua and from the scene. The
 * instance sits in a static field shared by the constructor, the Lua function and Dispose, so it
 * is replaced before each test and destroyed after it.
 */
using System;
using UnityEngine;
using Xunit;
using static LuaRgsHelper;

// Widgets as scripts drive them: the Lua classes Button, FontString and DragDropItem on objects under
// the scene's UI root, with handlers set by SetScript that the input device's touches reach through
// UICamera. The root is 1080x1920 pixels with its centre at the origin: local (x, y) is screen
// (540 + x, 960 + y).
[Collection("game")]
public class WidgetTests : IDisposable
{
    /// <summary>
    /// The children are placed where the touches below land: OK at local (0, 600) is screen (540,
    /// 1560), Piece at (-300, -400) is (240, 560), and Slot at (300, -400) is (840, 560). Each
    /// collider matches its sprite's size.
    /// </summary>
    const string Prefab = @"{ ""name"": ""W"", ""layer"": 5, ""children"": [
        { ""name"": ""OK"", ""layer"": 5, ""components"": [
            { ""type"": ""UnityEngine.Transform"", ""fields"": { ""localPosition"": [0, 600, 0] } },
            { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [300, 100, 1] } },
            { ""type"": ""UISprite"", ""fields"": { ""width"": 300, ""height"": 100 } }, { ""type"": ""UIButton"" } ],
          ""children"": [ { ""name"": ""Label"", ""components"": [ { ""type"": ""UILabel"", ""fields"": { ""text"": ""OK"" } } ] } ] },
        { ""name"": ""Piece"", ""layer"": 5, ""components"": [
            { ""type"": ""UnityEngine.Transform"", ""fields"": { ""localPosition"": [-300, -400, 0] } },
            { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [150, 150, 1] } },
            { ""type"": ""UISprite"", ""fields"": { ""width"": 150, ""height"": 150 } }, { ""type"": ""DragDropItem"" } ] },
        { ""name"": ""Slot"", ""layer"": 5, ""components"": [
            { ""type"": ""UnityEngine.Transform"", ""fields"": { ""localPosition"": [300, -400, 0] } },
            { ""type"": ""UnityEngine.BoxCollider"", ""fields"": { ""size"": [200, 200, 1] } },
            { ""type"": ""UISprite"", ""fields"": { ""width"": 200, ""height"": 200 } } ] } ] }";

    static GameObject widgets;

    public WidgetTests(StartedGame game)
    {
        // Fails early if the fixture has not started the app, since the UI root and the engine
        // loop are used below.
        Assert.True(GameGlobal.IsAppStarted);
        widgets = NGUITools.AddChild(M5UI2DParent.ParentCanvas, PrefabLoader.Load(Prefab, "WidgetPrefab", null));
        // The Lua function pushes the current instance and returns one value, so scripts always
        // see the copy made for this test.
        LuaToolkitTests.Register("WT", ("widgets", L => { Put(widgets); return 1; }));
    }

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(widgets);
    }

    // A touch from one screen point to another over a few frames (a tap when both are the same).
    static void Touch(float x0, float y0, float x1, float y1)
    {
        // Events are queued for later frames: Began at f+1, four Moved at quarter steps over f+2
        // to f+5, then Ended at f+6. For example, going from 240 to 840 moves x by 150 per step.
        int f = Time.frameCount;
        InputDevice.Add(f + 1, 0, TouchPhase.Began, x0, y0);
        for (int i = 1; i <= 4; ++i) { InputDevice.Add(f + 1 + i, 0, TouchPhase.Moved, x0 + (x1 - x0) * i / 4, y0 + (y1 - y0) * i / 4); }
        InputDevice.Add(f + 6, 0, TouchPhase.Ended, x1, y1);
        // Eight frames cover all six queued events plus two more, so handlers have run before the
        // caller checks.
        for (int i = 0; i < 8; ++i) { EngineLoop.RunFrame(); }
    }

    [Fact]
    public void ATapOnAButtonCallsItsOnClickHandlerUntilTheHandlerIsRemoved()
    {
        object[] r = LuaToolkitTests.Run(@"Clicks = {}
            local ok = WT.widgets():GO_Find('OK'):GO_GetComponent('UIButton')
            local f = function(go) Clicks[#Clicks + 1] = go end
            ok:SetScript('OnClick', f)
            return rawequal(ok:GetScript('OnClick'), f), ok:GetScript('OnDragStart')");
        // GetScript returns the very function that was set, and a handler never set comes back as
        // null.
        Assert.Equal(new object[] { true, null }, r);
        Touch(540, 1560, 540, 1560);
        GameObject ok = widgets.transform.Find("OK").gameObject;
        // The handler ran once, with the button's GameObject as its argument.
        Assert.Equal(new object[] { ok }, LuaToolkitTests.Run("return unpack(Clicks)"));

        r = LuaToolkitTests.Run(@"local go = WT.widgets():GO_Find('OK')
            go:GO_RemoveScript('OnClick')
            return go:GO_GetComponent('UIButton'):GetScript('OnClick')");
        Assert.Equal(new object[] { null }, r);
        Touch(540, 1560, 540, 1560);
        // Lua numbers return as doubles. A count still at one shows the second tap reached no
        // handler.
        Assert.Equal(new object[] { 1.0 }, LuaToolkitTests.Run("return #Clicks"));
    }

    [Fact]
    public void ALabelsTextReadsBackWhatWasSet()
    {
        object[] r = LuaToolkitTests.Run(@"local label = WT.widgets():GO_GetFontString('OK/Label')
            local before = label.text
            label.text = 'Go on'
            return before, label.text");
        Assert.Equal(new object[] { "OK", "Go on" }, r);
        // Setting text from Lua writes through to the UILabel itself.
        Assert.Equal("Go on", widgets.transform.Find("OK/Label").GetComponent<UILabel>().text);
    }

    [Fact]
    public void ADraggedItemReportsStartAndReleaseWithTheSurfaceAndGoesBackUnlessSnapped()
    {
        LuaToolkitTests.Run(@"Drags = {}
            local item = WT.widgets():GO_Find('Piece'):GO_GetComponent('DragDropItem')
            item:SetScript('OnDragDropStart', function(go) Drags[#Drags + 1] = go end)
            item:SetScript('OnDragDropRelease', function(go, surface)
                Drags[#Drags + 1] = surface or 'none'
                if surface then item:SnapToStation({ x = 300, y = -400, z = 0 }, true) end
            end)");
        Transform piece = widgets.transform.Find("Piece");
        // The touch ends at screen (540, 300), local (0, -660), away from the slot's collider, so
        // the release gets no surface.
        Touch(240, 560, 540, 300); // dropped on no surface: back to its station
        Assert.Equal(new Vector3(-300, -400, 0), piece.localPosition);
        Touch(240, 560, 840, 560); // dropped on the slot: the handler snaps it there
        Assert.Equal(new Vector3(300, -400, 0), piece.localPosition);
        // Expected order: start, 'none', start, the Slot surface, then Staying read after the
        // snap.
        Assert.Equal(new object[] { piece.gameObject, "none", piece.gameObject, widgets.transform.Find("Slot").gameObject, true },
            LuaToolkitTests.Run("Drags[#Drags + 1] = WT.widgets():GO_Find('Piece'):GO_GetComponent('DragDropItem').Staying return unpack(Drags)"));
        Touch(840, 560, 540, 300); // staying, it can't be dragged
        Assert.Equal(new Vector3(300, -400, 0), piece.localPosition);
        // Still five entries, so the third touch raised neither a start nor a release.
        Assert.Equal(new object[] { 5.0 }, LuaToolkitTests.Run("return #Drags"));
    }
}
