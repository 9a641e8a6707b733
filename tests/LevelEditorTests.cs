using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The level editor as scripts and the designer use it in the started game: a script puts the shipped
// BlockCreator scene under the UI root; the designer's mouse draws tiles (left button) and obstacles (right
// button) on its BlockDrawControl; the Lua table BlockCreator splits the drawing or a random board into pieces
// and writes the package file, which BlockGlobal.LoadPackage reads back; the results reach the frames as the
// BLOCKFUN_CREATELEVEL_* events.
[Collection("game")]
public class LevelEditorTests : IDisposable
{
    static bool ready;
    readonly StartedGame game;

    public LevelEditorTests(StartedGame game)
    {
        this.game = game;
        new FrameTests(game);   // the frame module FrameTest, whose OnEvent keeps the last event in Seen
        if (!ready)
        {
            ready = true;
            LuaToolkitTests.Run(@"local f = uGUI.CreateFrame('EditorTest', FT.prefab())
                f:RegisterEvent('BLOCKFUN_CREATELEVEL_TILE')
                f:RegisterEvent('BLOCKFUN_CREATELEVEL_OKAY')
                f:RegisterEvent('BLOCKFUN_CREATELEVEL_INVALIDATE')
                f:RegisterEvent('BLOCKFUN_CREATELEVEL_TEST')
                f:Show()");
        }
        LuaToolkitTests.Run("uGUI.GetNGUIParent():GO_AddChild('addons/blockfun/BlockCreator')");
        Frames(1);
    }

    // The editor's grid would take the other tests' touches.
    public void Dispose()
    {
        UnityEngine.Object.Destroy(BlockCreatorScene.main.gameObject);
        Frames(1);
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; ++i) { EngineLoop.RunFrame(); }
    }

    // The event the frame got since the last call, with its arguments.
    static object[] Event()
    {
        return LuaToolkitTests.Run("local ev = Seen or {} Seen = nil return select(2, unpack(ev))");
    }

    // A click of a mouse button (0 left, 1 right) on cell (x, y) of the editor's grid.
    static void Click(int button, int x, int y)
    {
        Transform draw = BlockCreatorScene.main.mDrawCtrl.transform;
        Vector3 at = UICamera.mainCamera.WorldToScreenPoint(draw.TransformPoint(BlocksFooter.footer.defaultFooter.PuzzleToWorld(x, y)));
        InputDevice.Add(Time.frameCount + 1, -1 - button, TouchPhase.Began, at.x, at.y);
        InputDevice.Add(Time.frameCount + 2, -1 - button, TouchPhase.Ended, at.x, at.y);
        Frames(2);
    }

    static (int, int)[] Cells(BlockData.Level l, byte[] codes)
    {
        return codes.Select(c => (c % l.width, c / l.width)).ToArray();
    }

    // Whether two cells share an edge on the level's board as the puzzle lays it out: triangles side by side,
    // or above one another where the upper one points up (x + y even, the other way on a reversed level);
    // hexagons above one another, or in the next column at rows y, y+1 from an odd column and y-1, y from an
    // even one.
    static bool Touch(BlockData.Level l, (int x, int y) a, (int x, int y) b)
    {
        int dx = b.x - a.x, dy = b.y - a.y;
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            return dx == 0 ? Math.Abs(dy) == 1 : Math.Abs(dx) == 1 && (a.x % 2 != 0 ? dy == 0 || dy == 1 : dy == 0 || dy == -1);
        }
        int upper = Math.Max(a.y, b.y);
        return dy == 0 ? Math.Abs(dx) == 1 : dx == 0 && Math.Abs(dy) == 1 && ((a.x + upper) % 2 == 0) != l.isReverse;
    }

    // Checks that the level's pieces are blockcount connected pieces of allowed sizes, none sharing a cell, and
    // gives their cells.
    static HashSet<(int, int)> AssertPieces(BlockData.Level l, int min, int max)
    {
        var all = new HashSet<(int, int)>();
        Assert.Equal(l.blockcount, l.level.Length);
        foreach (byte[] piece in l.level)
        {
            (int, int)[] cells = Cells(l, piece);
            Assert.InRange(cells.Length, min, max);
            var reached = new List<(int, int)> { cells[0] };
            for (int i = 0; i < reached.Count; ++i)
            {
                reached.AddRange(cells.Where(c => !reached.Contains(c) && Touch(l, reached[i], c)).ToList());
            }
            Assert.True(reached.Count == cells.Length, "a piece in two parts: " + string.Join(" ", cells));
            Assert.All(cells, c => Assert.True(all.Add(c)));
        }
        return all;
    }

    [Fact]
    public void ADrawnBoardIsSplitBySaveLevelIntoConnectedPiecesAndReadBackAsDrawn()
    {
        // A new package with capitals in its name, given one level (from the shipped package) to overwrite.
        LuaToolkitTests.Run(@"BlockGlobal.LoadPackage('Editor1')
            BlockGlobal.SetBlockCount(4) BlockGlobal.SetMinBlockTile(4) BlockGlobal.SetMaxBlockTile(6) BlockGlobal.SetLevelCount(1)
            BlockPackagePage.Porting('Editor1', 'triangle_0')");
        // 18 tiles in columns 3-8 and rows 2-4, a tile put and taken away, a tile made an obstacle, and an
        // obstacle clicked left of the grid, which places nothing.
        for (int x = 3; x <= 8; ++x)
        {
            for (int y = 2; y <= 4; ++y) { Click(0, x, y); }
        }
        Click(0, 10, 4);
        Click(0, 10, 4);
        Click(0, 9, 3);
        Click(1, 9, 3);
        Click(1, -2, 3);
        Assert.Equal(new object[] { "BLOCKFUN_CREATELEVEL_TILE", 18.0 }, Event());

        LuaToolkitTests.Run("BlockCreator.SaveLevel(1)");
        Assert.Equal(new object[] { "BLOCKFUN_CREATELEVEL_OKAY" }, Event());
        Assert.True(File.Exists(Path.Combine(game.Persistent, "package", "Editor1_package.json")));

        // Cropped to columns 3-9 and rows 2-4; 3 + 2 is odd, so the level's triangles are reversed.
        Assert.Equal(1.0, LuaToolkitTests.Run("BlockGlobal.LoadPackage('Editor1') return BlockGlobal.GetCount()")[0]);
        BlockData.Level level = BlockGlobal.mPackage.levels[0];
        Assert.Equal((7, 3, true), (level.width, level.height, level.isReverse));
        var tiles = Enumerable.Range(0, 6).SelectMany(x => Enumerable.Range(0, 3).Select(y => (x, y))).ToHashSet();
        Assert.Equal(tiles, AssertPieces(level, 4, 6));
        Assert.Equal(new[] { (6, 1) }, Cells(level, level.hinder));

        // Drawn again from the package (one column on, keeping the triangles' directions); copied, drawn over by
        // a random board and pasted back; and handed to the puzzle as level 1.
        Action redrawn = () =>
        {
            var drawn = BlockCreatorScene.main.mDrawCtrl.mEditInfo;
            Assert.Equal(tiles.Select(c => (c.x + 1, c.y)).ToHashSet(), drawn.Where(e => !e.mIsHinder).Select(e => (e.point.x, e.point.y)).ToHashSet());
            Assert.Equal(new[] { (7, 1) }, drawn.Where(e => e.mIsHinder).Select(e => (e.point.x, e.point.y)));
        };
        LuaToolkitTests.Run("BlockCreator.LoadLevelDraw(1)");
        redrawn();
        LuaToolkitTests.Run("BlockCreator.CopyLevel(1) BlockCreator.LoadRandomDraw()");
        Assert.InRange((double)Event()[1], 17, 25);
        LuaToolkitTests.Run("BlockCreator.PasteLevel()");
        redrawn();
        LuaToolkitTests.Run("BlockCreator.PlayGame(1)");
        Assert.Equal(new object[] { "BLOCKFUN_CREATELEVEL_TEST", 1.0 }, Event());

        // A copy of the level without obstacle data is pasted as its tiles alone.
        level.hinder = null;
        BlockCreator.CopyToJsonInfo(level);
        LuaToolkitTests.Run("BlockCreator.PasteLevel()");
        Assert.Equal(tiles.Select(c => (c.x + 1, c.y)).ToHashSet(), BlockCreatorScene.main.mDrawCtrl.mEditInfo.Select(e => (e.point.x, e.point.y)).ToHashSet());
    }

    [Fact]
    public void ABoardThePiecesCannotCoverAndALevelIndexOf0ChangeNoLevel()
    {
        LuaToolkitTests.Run(@"BlockGlobal.LoadPackage('Editor4')
            BlockGlobal.SetBlockCount(5) BlockGlobal.SetMinBlockTile(4) BlockGlobal.SetMaxBlockTile(6) BlockGlobal.SetLevelCount(1)
            BlockPackagePage.Porting('Editor4', 'triangle_0')");
        string file = Path.Combine(game.Persistent, "package", "Editor4_package.json"), saved = File.ReadAllText(file);

        // No tiles yet, then 17 tiles, where 5 pieces of 4 to 6 tiles need 20 to 30.
        foreach (string draw in new[] { "", "BlockCreator.LoadLevelDraw(1)" })
        {
            Event();
            LuaToolkitTests.Run(draw + " BlockCreator.SaveLevel(1)");
            Assert.Equal(new object[] { "BLOCKFUN_CREATELEVEL_INVALIDATE", 20.0, 30.0 }, Event());
        }

        LuaToolkitTests.Run(@"BlockGlobal.SetBlockCount(4)
            BlockCreator.SaveLevel(0) BlockCreator.LoadLevelDraw(0) BlockCreator.CopyLevel(0)");
        Assert.Empty(Event());
        Assert.Equal(saved, File.ReadAllText(file));
        // Random levels made for index 0 are added at the end.
        LuaToolkitTests.Run("BlockCreator.RandomLevelDraw(0)");
        Assert.Equal(2, BlockGlobal.mPackage.GetCount());
    }

    [Fact]
    public void APackageIsMadeFromLevelsOfOthersAndItsLevelsSwappedReshuffledAndDeleted()
    {
        LuaToolkitTests.Run(@"BlockGlobal.LoadPackage('Editor5')
            BlockPackagePage.Porting('Editor5', 'triangle_2,triangle_0,hexagon_1')
            BlockPackagePage.SwitchLevel('Editor5', 1, 3)
            BlockPackagePage.ShuppleIndex('Editor5', 1)
            BlockPackagePage.Delete('Editor5', 2)");
        BlockData.Level[] made = BlockGlobal.mPackage.levels.ToArray();
        LuaToolkitTests.Run("BlockGlobal.LoadPackage('hexagon')");
        BlockData.Level hexagon2 = BlockGlobal.mPackage.levels[1];
        LuaToolkitTests.Run("BlockGlobal.LoadPackage('triangle')");
        BlockData.Level triangle3 = BlockGlobal.mPackage.levels[2];
        Assert.Equal(new[] { (hexagon2.data, 0), (triangle3.data, 1) }, made.Select(l => (l.data, l.num)));
        Assert.Equal(hexagon2.index.OrderBy(i => i), made[0].index.OrderBy(i => i));
        Assert.Equal(triangle3.index, made[1].index);
    }

    [Fact]
    public void RandomLevelDrawMakesLevelsOfConnectedPiecesInBothShapes()
    {
        // A crowded board (up to 80 of the 91 cells), where a quarter of the tries get stuck and are made again.
        LuaToolkitTests.Run(@"BlockGlobal.LoadPackage('Editor2')
            BlockGlobal.SetBlockCount(20) BlockGlobal.SetMinBlockTile(3) BlockGlobal.SetMaxBlockTile(4) BlockGlobal.SetLevelCount(30)
            BlockCreator.RandomLevelDraw(1)");
        Assert.Equal(30, BlockGlobal.mPackage.GetCount());
        foreach (BlockData.Level l in BlockGlobal.mPackage.levels) { AssertPieces(l, 3, 4); }
        // Hexagons on the grid the started game fixed at its first board (13x7); the rules the levels follow
        // don't depend on its size.
        try
        {
            LuaToolkitTests.Run(@"BlockGlobal.SetGameMode(1)
                BlockGlobal.LoadPackage('Editor3')
                BlockCreator.RandomLevelDraw(1)");
            Assert.Equal(30, BlockGlobal.mPackage.GetCount());
            foreach (BlockData.Level l in BlockGlobal.mPackage.levels) { AssertPieces(l, 3, 4); }
        }
        finally
        {
            LuaToolkitTests.Run("BlockGlobal.SetGameMode(0)");
        }
    }
}
