/// <summary>
/// Holds the shared grid geometry: hexagon in HEXA mode, triangle otherwise, chosen once on first
/// use.
/// </summary>
public static class BlocksFooter
{
    internal static PolygonFooter footer;

    static BlocksFooter()
    {
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            footer = new BlockHexaFooter();
        }
        else
        {
            footer = new BlockTriangleFooter();
        }
    }
}
