using UnityEngine;

/// <summary>
/// Grid of flat-topped hexagons in columns, indexed x + y * width like the triangle grid. Odd
/// columns sit half a row higher than even ones, so a cell in an odd column touches rows y and y+1
/// of the columns beside it and a cell in an even column rows y-1 and y, as the hexagon neighbour
/// routines of the puzzle and the editor assume.
/// </summary>
public class HexaFooter : BlockFooter
{
    private int mWidth = 5;
    private int mHeight = 5;
    private float mSizeF = 2.0f;

    private float mZoom = 1.0f;

    public int width
    {
        get { return mWidth; }
        set { mWidth = value; }
    }
    public int height
    {
        get { return mHeight; }
        set { mHeight = value; }
    }
    public float Dimension
    {
        get { return mSizeF; }
        set { mSizeF = value; }
    }
    public float zoom
    {
        get { return mZoom; }
        set { mZoom = value; }
    }

    /// <summary>
    /// Column pitch: three quarters of the 90-unit cell width, 0.8 of Dimension 84, rounded up.
    /// With zoom 0.8: 53.76 becomes 54.
    /// </summary>
    public float SizeX
    {
        get
        {
            return Mathf.CeilToInt(zoom * mSizeF * 0.8f);
        }
    }
    /// <summary>
    /// Row pitch: the whole 84-unit cell height, rounded up. With zoom 0.8: 67.2 becomes 68.
    /// </summary>
    public float SizeY
    {
        get
        {
            return Mathf.CeilToInt(zoom * mSizeF);
        }
    }

    /// <summary>
    /// The raised odd columns put the drawn grid's centre a quarter row above the origin; layouts
    /// move down by this much to centre it.
    /// </summary>
    public int Offset
    {
        get
        {
            return Mathf.CeilToInt(SizeY * 0.25f);
        }
    }

    public bool Contains(BlockPoint point)
    {
        return point.x >= 0 && point.x < width && point.y >= 0 && point.y < height;
    }

    public BlockPoint IndexToPuzzle(int index)
    {
        BlockPoint point = BlockPoint.Empty;
        point.x = index % width;
        point.y = index / width;
        return point;
    }
    public int PuzzleToIndex(int x, int y)
    {
        return x + y * width;
    }
    public int PuzzleToIndex(BlockPoint point)
    {
        return PuzzleToIndex(point.x, point.y);
    }
    /// <summary>
    /// Inverse of PuzzleToWorld: the column first, then the row within that column's half-row
    /// shift. The result can fall outside the grid.
    /// </summary>
    public BlockPoint WorldToPuzzle(Vector3 position)
    {
        BlockPoint point = BlockPoint.Empty;
        point.x = Mathf.RoundToInt(position.x / SizeX + width / 2.0f - 0.5f);
        point.y = Mathf.RoundToInt((position.y - ColumnShift(point.x)) / SizeY + height / 2.0f - 0.5f);
        return point;
    }
    public Vector3 PuzzleToWorld(BlockPoint point)
    {
        return PuzzleToWorld(point.x, point.y);
    }
    /// <summary>
    /// Centres the even columns on the origin as TriangleFooter does; odd columns are raised half a
    /// row. With width 7, height 6 and zoom 0.8, (1,0) maps to (-108, -136).
    /// </summary>
    public Vector3 PuzzleToWorld(float x, float y)
    {
        Vector3 position = Vector3.zero;
        position.x = (x - width / 2.0f + 0.5f) * SizeX;
        position.y = (y - height / 2.0f + 0.5f) * SizeY + ColumnShift(Mathf.RoundToInt(x));
        position.z = 0;
        return position;
    }

    private float ColumnShift(int x)
    {
        return x % 2 != 0 ? SizeY * 0.5f : 0f;
    }
}
