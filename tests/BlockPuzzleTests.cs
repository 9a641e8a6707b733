using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The puzzle as scripts and the player run it in the started game: a script puts the shipped BlockPuzzle
// object under the UI root and loads a level of the shipped package; the player's touches come through the
// input device and NGUI's camera; a full board raises BLOCKFUN_PUZZLE_CLEARED to the frames listening.
[Collection("game")]
public class BlockPuzzleTests
{
    const float Lift = 60;  // the first move of a touch, past NGUI's drag threshold
    static bool ready;

    public BlockPuzzleTests(StartedGame game)
    {
        new FrameTests(game);   // the frame module FrameTest, whose OnEvent keeps the last event in Seen
        if (ready) { return; }
        ready = true;
        LuaToolkitTests.Run(@"local f = uGUI.CreateFrame('PuzzleTest', FT.prefab())
            f:RegisterEvent('BLOCKFUN_PUZZLE_CLEARED')
            f:Show()
            uGUI.GetNGUIParent():GO_AddChild('addons/blockfun/BlockPuzzle')
            BlockGlobal.LoadPackage('triangle')");
    }

    // The event the frame got since the last call.
    static string Event()
    {
        return (string)LuaToolkitTests.Run("local ev = Seen and Seen[2] Seen = nil return ev")[0];
    }

    static BoxWidgetRoot Root(string name)
    {
        return BlockPuzzle.main.drawRoot.transform.Find(name).GetComponent<BoxWidgetRoot>();
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; ++i) { EngineLoop.RunFrame(); }
    }

    // A finger presses the piece's first cell, moves past the drag threshold and then to where the piece's
    // root lands on target (the piece hangs tapOffset above the finger, centred), and lifts.
    static void Drag(BoxWidgetRoot piece, Vector3 target)
    {
        Camera cam = UICamera.mainCamera;
        Vector3 at = cam.WorldToScreenPoint(piece.mBoxWidgets[0].transform.position);
        InputDevice.Add(Time.frameCount + 1, 0, TouchPhase.Began, at.x, at.y);
        InputDevice.Add(Time.frameCount + 2, 0, TouchPhase.Moved, at.x, at.y + Lift);
        Frames(2);
        Bounds b = NGUIMath.CalculateRelativeWidgetBounds(piece.transform);
        Transform drag = piece.transform.parent;
        Vector3 to = cam.WorldToScreenPoint(drag.TransformPoint(drag.InverseTransformPoint(target)
            + new Vector3(b.center.x, b.min.y - GameDefine.tapOffset, 0)));
        InputDevice.Add(Time.frameCount + 1, 0, TouchPhase.Moved, to.x, to.y + Lift);
        InputDevice.Add(Time.frameCount + 2, 0, TouchPhase.Ended, to.x, to.y + Lift);
        Frames(2 + 20);   // a piece flying back is in the tray after 0.24 s
    }

    static int FreeCells()
    {
        return BlockPuzzle.main.mBoardInfos.Count(c => c.index < 0);
    }

    [Fact]
    public void PiecesDraggedOntoTheirCellsClearLevel1AndAWrongDropFliesBackToTheTray()
    {
        LuaToolkitTests.Run("BlockPuzzle.LoadLevel(1)");
        Event();
        Frames(1);
        Assert.Equal(17, FreeCells());          // 6x3 cells, one obstacle
        for (int i = 0; i < 4; ++i)
        {
            BoxWidgetRoot piece = Root("BoxBoardRoot-" + i), hint = Root("BoxHintRoot-" + i);
            Drag(piece, hint.transform.position);
            Assert.Equal(hint.transform.localPosition, piece.transform.localPosition);
            Assert.Equal(Vector3.one, piece.transform.localScale);
            Assert.Equal(i == 3 ? "BLOCKFUN_PUZZLE_CLEARED" : null, Event());
        }
        Assert.Equal(0, FreeCells());
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name.EndsWith("win"));

        // Lifted off the board and dropped on another piece, the first piece goes back to its tray slot.
        BoxWidgetRoot first = Root("BoxBoardRoot-0"), slot = Root("BoxInitRoot-0");
        Drag(first, Root("BoxHintRoot-1").transform.position);
        Assert.Equal(slot.transform.localPosition, first.transform.localPosition);
        Assert.Equal(5, FreeCells());
        Assert.Equal(new object[] { 1.0, 0.0 }, LuaToolkitTests.Run("return BlockPuzzle.ClickHint(), BlockPuzzle.ClickHint()"));
        Frames(40);     // the hint pops in over 0.57 s
        Assert.Equal(new[] { true, false, false, false }, Enumerable.Range(0, 4).Select(i => Root("BoxHintRoot-" + i).gameObject.activeSelf));

        LuaToolkitTests.Run("BlockPuzzle.ClickReply()");
        Frames(30);
        Assert.Equal(17, FreeCells());
        for (int i = 0; i < 4; ++i)
        {
            Assert.Equal(Root("BoxInitRoot-" + i).transform.localPosition, Root("BoxBoardRoot-" + i).transform.localPosition);
        }
        Assert.Null(Event());
    }

    [Fact]
    public void AVacancyLevelKeepsItsLockedPiecesOnTheBoardThroughEachReply()
    {
        // Level 2's three pieces are alike: one is left in the tray with a decoy, the other two are locked in place.
        // The level comes from a package whose levels carry no obstacle data.
        JsonArray levels = JsonNode.Parse(File.ReadAllText(Path.Combine(StartedGame.DataDir(), "package", "triangle_package.json"))).AsArray();
        foreach (JsonNode l in levels) { l.AsObject().Remove("hinder"); }
        File.WriteAllText(BlockGlobal.m_dir_package + "plain_package.json", levels.ToJsonString());
        LuaToolkitTests.Run("BlockGlobal.LoadPackage('plain') BlockPuzzle.LoadLevelVacancy(2, 1, 1) BlockGlobal.LoadPackage('triangle')");
        Event();
        Frames(1);
        int free = Enumerable.Range(0, 3).Single(i => !Root("BoxBoardRoot-" + i).mIsLockVacancy);
        Assert.Equal(4, FreeCells());
        Drag(Root("BoxBoardRoot-" + free), Root("BoxHintRoot-" + free).transform.position);
        Assert.Equal(0, FreeCells());
        Assert.Equal("BLOCKFUN_PUZZLE_CLEARED", Event());
        for (int reply = 0; reply < 2; ++reply)
        {
            LuaToolkitTests.Run("BlockPuzzle.ClickReply()");
            Frames(30);
            Assert.Equal(4, FreeCells());
            Assert.All(BlockPuzzle.main.mBoardInfos.Where(c => c.index >= 0), c => Assert.NotEqual(free, c.index));
        }
    }

    [Fact]
    public void EveryPieceOfACrowdedLevelFindsItsPlaceInTheTray()
    {
        // Reversed triangles: the tray-fit test reserves the same margins as the placement.
        LuaToolkitTests.Run("BlockPuzzle.LoadLevel(3)");
        Assert.All(Enumerable.Range(0, 7), i => Assert.Contains(BlockPuzzle.main.mInitInfos, c => c.index == i));

        // Hexagons, in a game started in that mode: the tray-fit test maps cells across odd columns as the
        // placement does.
        string log = PlayerRun.Run(null, @"BlockGlobal.SetGameMode(1)
            local c = uGUI.GetNGUIParent():GO_AddChild('addons/blockfun/BlockPuzzle')
            BlockGlobal.LoadPackage('hexagon')
            BlockPuzzle.LoadLevel(2)
            for i = 0, 5 do
                local x, y = c:GO_Find('Puzzle/Root/BoxInitRoot-' .. i):GO_GetPosition()
                Privedex.Log('t: piece {0} at y {1}', i, y)
            end");
        Assert.Contains("validInitFooter, 2", log);
        double[] ys = Regex.Matches(log, @"t: piece \d at y (\S+)").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(6, ys.Length);
        Assert.All(ys, y => Assert.True(y < -400, "a piece left on the board at y " + y));
    }

    [Fact]
    public void TheFlowAreaGivesSpawnPointsOnItsTopEdge()
    {
        // The flow area spans the 1080x1920 screen around its centre.
        Frames(1);
        object[] at = LuaToolkitTests.Run("return BlockFlowing.GetTopPosition()");
        Assert.InRange((double)at[0], -540, 540);
        Assert.Equal(960.0, at[1]);
    }

    [Fact]
    public void APressWithNoPuzzleLeftIsIgnored()
    {
        LuaToolkitTests.Run("BlockPuzzle.LoadLevel(1)");
        Frames(1);
        GameObject scene = BlockPuzzle.main.transform.parent.gameObject;
        BoxWidgetRoot piece = Root("BoxBoardRoot-0");
        Vector3 scale = piece.transform.localScale;
        // A second puzzle object, made and destroyed, takes the current puzzle with it.
        LuaToolkitTests.Run("uGUI.GetNGUIParent():GO_AddChild('addons/blockfun/BlockPuzzle')");
        Object.Destroy(BlockPuzzle.main.transform.parent.gameObject);
        Frames(1);
        try
        {
            Assert.Null(BlockPuzzle.main);
            Vector3 at = UICamera.mainCamera.WorldToScreenPoint(piece.mBoxWidgets[0].transform.position);
            Assert.Empty(StartedGame.ErrorsOf(() =>
            {
                InputDevice.Add(Time.frameCount + 1, 0, TouchPhase.Began, at.x, at.y);
                InputDevice.Add(Time.frameCount + 2, 0, TouchPhase.Ended, at.x, at.y);
                Frames(3);
            }));
            Assert.Equal(scale, piece.transform.localScale);
        }
        finally
        {
            // The scene gets a puzzle again, for the other tests.
            Object.Destroy(scene);
            Frames(1);
            LuaToolkitTests.Run("uGUI.GetNGUIParent():GO_AddChild('addons/blockfun/BlockPuzzle')");
        }
        Assert.NotNull(BlockPuzzle.main);
    }
}
