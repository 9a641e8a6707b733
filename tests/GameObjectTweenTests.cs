/*
 * Runs Lua chunks that spawn prefabs, move them and tween them through the GO_ API on
 * UnityEngine.GameObject. It writes two prefabs into a temporary data folder, and Run points
 * Application.dataPath there only while a chunk runs. Tween lengths are turned into frame counts
 * with FramesFor, and the tests step the frame loop one frame at a time to catch the exact frame
 * where a tween ends. Objects are spawned through the pool, so they are checked to be deactivated
 * and reused rather than destroyed.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

// Scripts working on GameObjects through the UnityEngine.GameObject class that LuaToGameObject registers, in
// the started game: prefabs spawned by GO_AddChild through the pool, read from a data folder of the test's own,
// and tweens moved by the frame loop.
[Collection("game")]
public class GameObjectTweenTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "go-tests-" + Guid.NewGuid().ToString("N"));

    public GameObjectTweenTests(StartedGame game)
    {
        Assert.True(GameGlobal.IsAppStarted);
        Directory.CreateDirectory(Path.Combine(data, "Resources", "j13"));
        // Board has a UIPanel and two children in order: Piece at index 0, with a sprite, button
        // scaling and a collider, and Flag at index 1.
        File.WriteAllText(Path.Combine(data, "Resources", "j13", "Board.prefab"), @"{ ""name"": ""Board"",
            ""components"": [ { ""type"": ""UIPanel"" } ],
            ""children"": [ { ""name"": ""Piece"", ""components"": [ { ""type"": ""UISprite"" }, { ""type"": ""UIButtonScale"" },
                                                                 { ""type"": ""UnityEngine.BoxCollider"" } ] },
                            { ""name"": ""Flag"" } ] }");
        File.WriteAllText(Path.Combine(data, "Resources", "j13", "Star.prefab"), @"{ ""name"": ""Star"" }");
    }

    public void Dispose()
    {
        Directory.Delete(data, true);
    }

    // Runs a chunk with the prefabs of this test's folder in reach (the asset system reads them on first use).
    object[] Run(string chunk)
    {
        // The game's own path comes back in finally, so a failing chunk does not leave it pointing
        // at this folder for later tests.
        string old = Application.dataPath;
        Application.dataPath = data;
        try { return LuaToolkitTests.Run(chunk); }
        finally { Application.dataPath = old; }
    }

    /// <summary>
    /// One frame is run first so that Time.deltaTime holds a real frame length. With a delta of
    /// 1/60 s, 0.5 s gives 30 frames.
    /// </summary>
    static int FramesFor(float seconds)
    {
        EngineLoop.RunFrame();
        return (int)Math.Round(seconds / Time.deltaTime);
    }

    [Fact]
    public void AScriptFindsMovesTweensSpawnsAndRecyclesObjects()
    {
        int n = FramesFor(0.5f);
        object[] r = Run(@"Board = Privedex.AppLoad_GetInstance():GO_AddChild('j13/Board')
            local piece = Board:GO_Find('Piece')
            piece:GO_SetPosition(100, 50)
            piece:GO_SetScale(2, 2)
            local x, y, z = piece:GO_GetPosition()
            local sx, sy, sz = piece:GO_GetScale()
            Board:GO_TweenPosition({ x = 300, y = -120, z = 0 }, 0.5)
            Board:GO_TweenNGUIFade(1, 0.25, 0.5, 'Linear')
            piece:GO_TweenNGUIScale({ x = 1, y = 1, z = 1 }, { x = 3, y = 3, z = 1 }, 0.5, 'Linear')
            Frames = 0
            Board.GO_onUpdate = function() Frames = Frames + 1 end
            return Board, piece, x, y, z, sx, sy, sz");
        GameObject board = (GameObject)r[0], piece = (GameObject)r[1];
        Assert.Same(GameApp.GetGameObject().transform, board.transform.parent);
        // The positions were set with two arguments, so z is 0; the scale's z keeps 1.
        Assert.Equal(new object[] { 100.0, 50.0, 0.0, 2.0, 2.0, 1.0 }, r[2..]);

        // Counting the frame run by FramesFor, this makes n frames from the start, with the tweens
        // started after the first of them; none may have ended yet.
        for (int f = 1; f < n; ++f) { EngineLoop.RunFrame(); }
        Assert.NotEqual(new Vector3(300, -120, 0), board.transform.localPosition);
        Assert.NotEqual(new Vector3(3, 3, 1), piece.GetComponent<UIButtonScale>().mScale);
        // This frame completes all three 0.5 s tweens at once, and the fade settles on 0.25.
        EngineLoop.RunFrame();
        Assert.Equal(new Vector3(300, -120, 0), board.transform.localPosition);
        Assert.Equal(0.25f, board.GetComponent<UIPanel>().alpha);
        // The scale tween's OnComplete hands its end to the button's press scaling.
        Assert.Equal(new Vector3(3, 3, 1), piece.GetComponent<UIButtonScale>().mScale);
        // GO_onUpdate ran once for each of the n frames since it was set; after it is cleared, the
        // next frame adds nothing.
        Assert.Equal(new object[] { (double)n }, Run("Board.GO_onUpdate = nil; return Frames"));
        EngineLoop.RunFrame();
        Assert.Equal(new object[] { (double)n }, Run("return Frames"));

        // A spawned prefab goes back to the pool and comes out again.
        r = Run(@"local star = Board:GO_AddChild('j13/Star')
            star:GO_DestroySelf()
            local parent = star.GO_parent
            return star, star.GO_active, parent, Board:GO_AddChild('j13/Star'), Board.GO_childCount");
        // GO_DestroySelf leaves the star inactive under the AssetPool object rather than
        // destroying it.
        Assert.Equal(new object[] { false, "AssetPool" }, new object[] { r[1], ((GameObject)r[2]).name });
        Assert.Same(r[0], r[3]);
        Assert.True(((GameObject)r[3]).activeSelf);
        // Three children: Piece, Flag and the reused Star.
        Assert.Equal(3.0, r[4]);
        // Board goes back to the pool too, so it ends inactive instead of being destroyed.
        Run("Board:GO_DestroySelf(); Board = nil");
        Assert.False(board.activeSelf);
    }

    [Fact]
    public void GetComponentTakesATypeNameOnSelfOrAChildByPathOrIndex()
    {
        // The second argument is a child path or a child index. Index 0 is Piece, 'Nothing'
        // matches no child and index 2 is past the two children.
        object[] r = Run(@"local b = Privedex.AppLoad_GetInstance():GO_AddChild('j13/Board')
            B = b
            return b, b:GO_GetComponent('UIPanel'), b:GO_GetComponent('UISprite', 'Piece'), b:GO_GetComponent('UnityEngine.BoxCollider', 0),
                b:GO_GetComponent('UISprite'), b:GO_GetComponent('UISprite', 'Nothing'), b:GO_GetComponent('UISprite', 2)");
        GameObject board = (GameObject)r[0];
        Transform piece = board.transform.Find("Piece");
        Assert.Same(board.GetComponent<UIPanel>(), r[1]);
        Assert.Same(piece.GetComponent<UISprite>(), r[2]);
        Assert.Same(piece.GetComponent<BoxCollider>(), r[3]);
        Assert.Equal(new object[] { null, null, null }, r[4..]);
        // A type name that does not resolve raises a Lua error rather than returning nil.
        var e = Assert.ThrowsAny<Exception>(() => Run("return B:GO_GetComponent('NoSuchType')"));
        Assert.Contains("bad type name : NoSuchType", e.Message);
        Run("B:GO_DestroySelf(); B = nil");
    }

    [Fact]
    public void AKillMidTweenLeavesTheObjectWhereItWasAndAKillWithCompleteEndsIt()
    {
        int n = FramesFor(0.5f);
        object[] r = Run(@"local b = Privedex.AppLoad_GetInstance():GO_AddChild('j13/Board')
            local flag = b:GO_Find('Flag')
            B = b
            b:GO_TweenPosition({ x = 200, y = 0, z = 0 }, 0.5)
            flag:GO_TweenNGUISwing({ x = 0, y = 40, z = 0 }, 0.5)
            return b, flag");
        Transform board = ((GameObject)r[0]).transform, flag = ((GameObject)r[1]).transform;
        // Runs about half of the 0.5 s tweens before killing them.
        for (int f = 0; f < n / 2; ++f) { EngineLoop.RunFrame(); }
        // The board's tween is killed without completing; the flag's swing is killed with complete
        // set.
        Run("B:GO_TweenNGUIKill(); B:GO_Find('Flag'):GO_TweenNGUIKill(true)");
        Vector3 at = board.localPosition;
        Assert.InRange(at.x, 1, 199);
        // An endless swing has no end to jump to: it stops where it is.
        Vector3 flagAt = flag.localPosition;
        Assert.InRange(flagAt.y, 1, 39);
        for (int f = 0; f < n; ++f) { EngineLoop.RunFrame(); }
        // Another n frames change nothing, so both tweens have really stopped.
        Assert.Equal(at, board.localPosition);
        Assert.Equal(flagAt, flag.localPosition);

        // A kill with complete set jumps a tween with an end straight to that end, even on the
        // frame it started.
        Run("B:GO_TweenPosition({ x = -50, y = 10, z = 0 }, 0.5); B:GO_TweenNGUIKill(true); B:GO_DestroySelf(); B = nil");
        Assert.Equal(new Vector3(-50, 10, 0), board.localPosition);
    }
}
