using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The board geometry: cell indexes, cell points and local positions of the triangle and hexagon
// grids (board, tray, editor board and the tray layouts), and the triangles' up/down rule.
public class FooterTests
{
    static IEnumerable<BlockFooter> Grids(bool hexa)
    {
        PolygonFooter p = hexa ? new BlockHexaFooter() : (PolygonFooter)new BlockTriangleFooter();
        yield return p.footer;
        yield return p.initFooter;
        yield return p.defaultFooter;
        foreach (BlockFooter f in p.validInitFooters) { yield return f; }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EveryCellRoundTripsThroughItsIndexAndItsPosition(bool hexa)
    {
        foreach (BlockFooter g in Grids(hexa))
        {
            Vector3 pitch = g.PuzzleToWorld(1, 1) - g.PuzzleToWorld(1, 0);
            pitch.x = (g.PuzzleToWorld(2, 0) - g.PuzzleToWorld(1, 0)).x;
            Assert.True(pitch.x > 0 && pitch.y > 0);
            for (int i = 0; i < g.width * g.height; ++i)
            {
                BlockPoint p = g.IndexToPuzzle(i);
                Assert.True(g.Contains(p));
                Assert.Equal(i, g.PuzzleToIndex(p));
                Vector3 w = g.PuzzleToWorld(p);
                Assert.Equal(p, g.WorldToPuzzle(w));
                // A touch near the cell's centre snaps to that cell.
                Assert.Equal(p, g.WorldToPuzzle(w + new Vector3(0.3f * pitch.x, -0.3f * pitch.y, 0)));
            }
            // Columns are centred on the origin.
            Assert.Equal(0f, g.PuzzleToWorld(0, 0).x + g.PuzzleToWorld(g.width - 1, 0).x, 3);
        }
    }

    [Fact]
    public void BoardCellsSitWhereTheLayoutPutsThem()
    {
        BlockFooter tri = new BlockTriangleFooter().footer;     // 9x6, cells 34 apart, rows 58
        Assert.Equal(new Vector3(-136, -145, 0), tri.PuzzleToWorld(0, 0));
        Assert.Equal(new Vector3(0, 145, 0), tri.PuzzleToWorld(4, 5));
        Assert.Equal(0, tri.Offset);

        BlockFooter hex = new BlockHexaFooter().footer;         // 7x6, columns 54 apart, rows 68
        Assert.Equal(new Vector3(-162, -170, 0), hex.PuzzleToWorld(0, 0));
        Assert.Equal(new Vector3(-108, -136, 0), hex.PuzzleToWorld(1, 0)); // odd columns half a row up
        Assert.Equal(new BlockPoint(1, 0), hex.WorldToPuzzle(new Vector3(-108, -115, 0)));
        Assert.Equal(new BlockPoint(0, 1), hex.WorldToPuzzle(new Vector3(-162, -115, 0)));
        Assert.Equal(17, hex.Offset);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PointsOutsideTheBoardAreNotCells(bool hexa)
    {
        foreach (BlockFooter g in Grids(hexa))
        {
            var outside = new[]
            {
                new BlockPoint(-1, 0), new BlockPoint(g.width, 0),
                new BlockPoint(0, -1), new BlockPoint(1, g.height),
            };
            foreach (BlockPoint p in outside)
            {
                BlockPoint back = g.WorldToPuzzle(g.PuzzleToWorld(p));
                Assert.Equal(p, back);
                Assert.False(g.Contains(back));
            }
            Assert.False(g.Contains(g.WorldToPuzzle(new Vector3(5000, -5000, 0))));
            Assert.False(g.Contains(g.IndexToPuzzle(g.width * g.height)));
        }
    }

    [Fact]
    public void ATrianglePieceFitsOnlyWhereItsFirstCellPointsTheSameWay()
    {
        Assert.Equal(BlockGameType.TRIANGLE, BlockGameMode.gameInt);
        // Two rows of the triangle board; a cell points up when x + y is even.
        var board = new List<BoardInfo>();
        for (int y = 0; y < 2; ++y)
        {
            for (int x = 0; x < 9; ++x)
            {
                board.Add(new BoardInfo { point = new BlockPoint(x, y), isUp = (x + y) % 2 == 0 });
            }
        }
        var piece = new CheckVaildInitPosition();
        piece.SetData(new byte[] { 0, 10 }, 0, false);          // board cells (0,0) and (1,1): up
        Assert.True(piece.IsValidPosition(board, new BlockPoint(2, 0)));
        Assert.False(piece.IsValidPosition(board, new BlockPoint(3, 0)));
        Assert.False(piece.IsValidPosition(board, new BlockPoint(8, 0)));  // second cell off the board

        piece.SetData(new byte[] { 0, 10 }, 0, true);           // reversed: the first cell points down
        Assert.True(piece.IsValidPosition(board, new BlockPoint(3, 0)));
        Assert.False(piece.IsValidPosition(board, new BlockPoint(2, 0)));
    }
}
