/// <summary>
/// The role of a piece's BoxWidgetRoot: NORMAL is the piece the player drags, SHADOW its drop
/// preview on the board, INIT its empty slot in the tray and HINT the solution overlay.
/// </summary>
public enum BlockBoxType
{
    NORMAL,
    SHADOW,
    INIT,
    HINT,
}
