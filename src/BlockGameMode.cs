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
/// Game types. The triangle game goes by several names in the code (and by the literal 0); they
/// are all one value.
/// </summary>
public static class BlockGameType
{
    public const int TRIANGLE = 0;
    public const int TRI = TRIANGLE;
    public const int NORMAL = TRIANGLE;
    public const int BLOCK = TRIANGLE;
    public const int BLOCKFUN = TRIANGLE;
    public const int HEXA = 1;
    public const int SQUARE = 2;
}
