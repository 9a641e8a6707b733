/*
 * Builds four fixed triangle-grid layouts once and hands them out through read-only properties
 * typed as the BlockFooter base: a working grid, an initial grid, a default grid and a table of
 * initial grids. All use Dimension 84 and differ only in cell counts and zoom, with wider grids
 * given a smaller zoom.
 */
using UnityEngine;

public class BlockTriangleFooter : PolygonFooter
{
    private TriangleFooter mFooter;
    private TriangleFooter mInitFooter;
    private TriangleFooter mDefaultFooter;
    TriangleFooter[] mVaildInitFooters;

    public BlockTriangleFooter()
    {
        mFooter = new TriangleFooter();
        mFooter.width = 9;
        mFooter.height = 6;
        mFooter.zoom = 0.8f;
        mFooter.Dimension = 84;

        mInitFooter = new TriangleFooter();
        mInitFooter.width = 24;
        mInitFooter.height = 6;
        mInitFooter.zoom = 0.54f;
        mInitFooter.Dimension = 84;

        mDefaultFooter = new TriangleFooter();
        mDefaultFooter.width = 13;
        mDefaultFooter.height = 7;
        mDefaultFooter.zoom = 0.8f;
        mDefaultFooter.Dimension = 84;
        // Entries grow from 24x6 to 34x9 cells while zoom falls from 0.54 to 0.40.
        mVaildInitFooters = new TriangleFooter[]
        {
            new TriangleFooter{width = 24, height = 6, zoom = 0.54f, Dimension = 84},
            new TriangleFooter{width = 24, height = 6, zoom = 0.54f, Dimension = 84},
            new TriangleFooter{width = 27, height = 7, zoom = 0.45f, Dimension = 84},
            new TriangleFooter{width = 30, height = 8, zoom = 0.42f, Dimension = 84},
            new TriangleFooter{width = 34, height = 9, zoom = 0.40f, Dimension = 84},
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
    /// <summary>
    /// Hands out the array held in the field, so changes callers make to its entries are seen by
    /// every later caller.
    /// </summary>
    public BlockFooter[] validInitFooters
    {
        get { return mVaildInitFooters; }
    }
}
