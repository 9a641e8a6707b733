/// <summary>
/// One cell of a board or tray occupancy grid: its point, whether a triangle cell points up, and
/// the root index of the piece that holds it (negative: free).
/// </summary>
public class BoardInfo
{
    public BlockPoint point;
    public int index = -1;
    public bool isUp;
}
