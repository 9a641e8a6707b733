/// <summary>
/// One integer cell of a board grid (the triangle or hexagon board, the tray, the editor grid):
/// x is the column and y the row. Points compare by value.
/// </summary>
public struct BlockPoint
{
    public int x;
    public int y;

    public static readonly BlockPoint Empty = new BlockPoint(0, 0);

    public BlockPoint(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public BlockPoint(BlockPoint point)
    {
        x = point.x;
        y = point.y;
    }

    public static BlockPoint operator -(BlockPoint a, BlockPoint b)
    {
        return new BlockPoint(a.x - b.x, a.y - b.y);
    }

    public static bool operator ==(BlockPoint a, BlockPoint b)
    {
        return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(BlockPoint a, BlockPoint b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is BlockPoint && (BlockPoint)obj == this;
    }

    public override int GetHashCode()
    {
        return (x * 397) ^ y;
    }
}
