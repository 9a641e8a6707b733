/// <summary>
/// The hexagon grids, all with Dimension 84 (cells 90x84 at zoom 1): the board is 7x6 at 0.8, the
/// tray 15x5 at 0.54 and the editor board 9x7 at 0.8. The tray layouts grow in cells as their zoom
/// shrinks, so the tray keeps about the same footprint.
/// </summary>
public class BlockHexaFooter : PolygonFooter
{
    private HexaFooter mFooter;
    private HexaFooter mInitFooter;
    private HexaFooter mDefaultFooter;
    HexaFooter[] mVaildInitFooters;

    public BlockHexaFooter()
    {
        mFooter = new HexaFooter();
        mFooter.width = 7;
        mFooter.height = 6;
        mFooter.zoom = 0.8f;
        mFooter.Dimension = 84;

        mInitFooter = new HexaFooter();
        mInitFooter.width = 15;
        mInitFooter.height = 5;
        mInitFooter.zoom = 0.54f;
        mInitFooter.Dimension = 84;

        mDefaultFooter = new HexaFooter();
        mDefaultFooter.width = 9;
        mDefaultFooter.height = 7;
        mDefaultFooter.zoom = 0.8f;
        mDefaultFooter.Dimension = 84;
        // Five layouts, as BlockPuzzle tries five; the first two repeat the tray layout.
        mVaildInitFooters = new HexaFooter[]
        {
            new HexaFooter{width = 15, height = 5, zoom = 0.54f, Dimension = 84},
            new HexaFooter{width = 15, height = 5, zoom = 0.54f, Dimension = 84},
            new HexaFooter{width = 17, height = 6, zoom = 0.48f, Dimension = 84},
            new HexaFooter{width = 19, height = 7, zoom = 0.43f, Dimension = 84},
            new HexaFooter{width = 21, height = 8, zoom = 0.39f, Dimension = 84},
        };
    }

    public BlockFooter footer
    {
        get { return mFooter; }
    }
    public BlockFooter initFooter
    {
        get { return mInitFooter; }
    }
    public BlockFooter defaultFooter
    {
        get { return mDefaultFooter; }
    }
    public BlockFooter[] validInitFooters
    {
        get { return mVaildInitFooters; }
    }
}
