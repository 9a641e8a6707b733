using UnityEngine;

/// <summary>
/// Geometry of one board grid: its size in cells, the cell scale, and the mapping between cell
/// points, row-major cell indexes (x + y * width) and local positions centred on the origin.
/// </summary>
public interface BlockFooter
{
    int width { get; set; }
    int height { get; set; }
    float Dimension { get; set; }
    float zoom { get; set; }
    int Offset { get; }

    bool Contains(BlockPoint point);
    BlockPoint IndexToPuzzle(int index);
    int PuzzleToIndex(BlockPoint point);
    BlockPoint WorldToPuzzle(Vector3 position);
    Vector3 PuzzleToWorld(BlockPoint point);
    Vector3 PuzzleToWorld(float x, float y);
}

/// <summary>
/// The grids of one cell shape: the play board, the tray, the editor board, and the tray layouts
/// tried in turn until every piece fits.
/// </summary>
public interface PolygonFooter
{
    BlockFooter footer { get; }
    BlockFooter initFooter { get; }
    BlockFooter defaultFooter { get; }
    BlockFooter[] validInitFooters { get; }
}
