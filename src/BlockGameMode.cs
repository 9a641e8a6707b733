/// <summary>
/// The cell shape the block game runs with, one of BlockGameType's values. Scripts set it through
/// BlockGlobal.SetGameMode before the first board is built, since BlocksFooter picks its geometry
/// from it once.
/// </summary>
public static class BlockGameMode
{
    public static int gameInt = BlockGameType.TRIANGLE;
}

/// <summary>
/// Game types: the cell shape of the board.
/// </summary>
public static class BlockGameType
{
    public const int TRIANGLE = 0;
    public const int HEXA = 1;
    public const int SQUARE = 2;
}
