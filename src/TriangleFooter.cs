/*
 * Maps a width-by-height triangle grid between row-major indices, cell coordinates and local
 * positions centred on the middle of the grid. The cell steps come from Dimension and zoom, so the
 * same cells take less space at a smaller zoom.
 */
using UnityEngine;

public class TriangleFooter : BlockFooter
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

    public float SizeX
    {
        get
        {
            // Rounded up to whole units. Example: zoom 0.8, Dimension 84 gives SizeX ceil(33.6) =
            // 34 and SizeY ceil(57.12) = 58.
            return Mathf.CeilToInt(zoom*mSizeF * 0.5f);
        }
    }
    public float SizeY
    {
        get
        {
            return Mathf.CeilToInt(zoom*mSizeF * 0.85f);
        }
    }

    public int Offset
    {
        get
        {
            return 0;
        }
    }

    public bool Contains(BlockPoint point)
    {
        return point.x >= 0 && point.x < width && point.y >= 0 && point.y < height;
    }

    public BlockPoint IndexToPuzzle(int index)
    {
        BlockPoint point = BlockPoint.Empty;
        // Row-major: with width 9, index 20 gives x = 2, y = 2, and PuzzleToIndex(2, 2) returns
        // 20.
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
    public BlockPoint WorldToPuzzle(Vector3 position)
    {
        BlockPoint point = BlockPoint.Empty;
        // Inverse of PuzzleToWorld, rounded to the nearest cell; the result may lie outside the
        // grid, which Contains checks. Example: width 9, SizeX 34, x 0 gives cell 4.
        point.x = Mathf.RoundToInt(position.x / SizeX + width / 2.0f - 0.5f);
        point.y = Mathf.RoundToInt(position.y / SizeY + height / 2.0f - 0.5f);
        return point;
    }
    public Vector3 PuzzleToWorld(BlockPoint point)
    {
        return PuzzleToWorld(point.x, point.y);
    }
    public Vector3 PuzzleToWorld(float x, float y)
    {
        Vector3 position = Vector3.zero;
        // Cells are centred on the grid: with width 9, cell 4 maps to x 0; with width 24, cell 12
        // maps to half a SizeX right of centre.
        position.x = (x - width / 2.0f + 0.5f) * SizeX;
        position.y = (y - height / 2.0f + 0.5f) * SizeY;
        position.z = 0;
        return position;
    }
}
