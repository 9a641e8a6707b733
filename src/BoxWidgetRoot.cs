/*
 * Manages one puzzle piece on screen. SetData turns the piece's byte cell indices into puzzle
 * coordinates in mInitPoints and lays out one BoxWidgetHandler per cell, reusing handlers left
 * from earlier use and recycling any surplus. Placement code tests a candidate root cell with
 * IsValidPosition, then writes the piece's mRootIndex into the shared BoardInfo list with
 * SetValidPosition or SetInitValidPosition, and clears those marks with RemoveLastPosition. Entry
 * i of mInitPoints belongs to mBoxWidgets[i], so the two lists must keep the same order. Every
 * board lookup sets the static BoardInfoFinder.point immediately before calling FindIndex.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.NGUI;
public class BoxWidgetRoot : MonoBehaviour
{
    /// <summary>
    /// Puzzle coordinates of each cell, in the same order as mBoxWidgets; entry 0 is the anchor
    /// that GetItemIndex moves onto the requested root point.
    /// </summary>
    internal List<BlockPoint> mInitPoints = new List<BlockPoint>();
    internal List<BoxWidgetHandler> mBoxWidgets = new List<BoxWidgetHandler>();

    internal bool mIsPermitClick = true;
    /// <summary>
    /// Value written into BoardInfo.index for board cells this piece claims; board cells whose
    /// index is below zero count as free.
    /// </summary>
    internal int mRootIndex = -1;

    internal byte[] mSubBlock;
    internal bool mUsedHint = false;
    internal bool mIsSet = false;
    internal bool mIsLockVacancy = false;
    internal BoxWidgetHandler mRotateRoot;
    internal BlockBoxType mBlockType;
    internal UIWidget mBoxWidget;
    internal bool mIsReverse = false;
    /// <summary>
    /// SetTintColorIndex changes only this field and the sprites, while SetData and SetPoints pass
    /// mColorIndex to the handlers, so the next SetData restores the base color.
    /// </summary>
    internal int mTintColorIndex;
    internal int mColorIndex;
    internal GameObject mBoxParent;
    internal Transform mTrans;

    /// <summary>
    /// Caches the root widget; SetData resets its alpha and SwitchFadeOut fades it, so both depend
    /// on this running first.
    /// </summary>
    void Awake()
    {
        mBoxWidget = gameObject.GetComponent<UIWidget>();
    }

    /// <summary>
    /// Resets all per-piece state so a spawned root can be refilled for a new piece without being
    /// recreated.
    /// </summary>
    public void SetData(GameObject parent, byte[] subBlock, int index, int colorIndex, bool isReverse, BlockBoxType blockType)
    {
        mInitPoints.Clear();
        mUsedHint = false;

        mColorIndex = colorIndex;
        mTintColorIndex = colorIndex;
        mRootIndex = index;
        mSubBlock = subBlock;
        mBoxParent = parent;
        mIsSet = false;
        mIsPermitClick = true;
        mIsLockVacancy = false;
        mIsReverse = isReverse;
        mBlockType = blockType;
        mTrans = transform;
        mBoxWidget.alpha = 1f;
        int boxIndex = 0;
        for (int i = 0; i < mSubBlock.Length; i++)
        {
            BlockPoint point = BlocksFooter.footer.footer.IndexToPuzzle(mSubBlock[i]);
            // A cell points up when x+y is even, e.g. (2,4) is up and (3,4) is down; isReverse
            // inverts this for every cell.
            bool isUp = isReverse ? (point.x + point.y) % 2 != 0 : (point.x + point.y) % 2 == 0;
            mInitPoints.Add(point);

            BoxWidgetHandler boxWidget = null;
            // A new handler is created only when none exists at boxIndex; with 2 handlers left
            // over and 4 cells, indices 0 and 1 are reused and 2 and 3 are created.
            if (mBoxWidgets.Count - 1 < boxIndex)
            {
                boxWidget = BoxWidgetHandler.Create(mBoxParent);
                mBoxWidgets.Add(boxWidget);
            }
            else
            {
                boxWidget = mBoxWidgets[boxIndex];
                boxWidget.transform.parent = mBoxParent.transform;
            }

            Vector3 position = BlocksFooter.footer.footer.PuzzleToWorld(point.x, point.y);
            boxWidget.transform.localPosition = position;
            boxWidget.transform.localScale = Vector3.one * BlocksFooter.footer.footer.zoom;
            boxWidget.tag = mBlockType == BlockBoxType.NORMAL ? "_box" : "Untagged";
            boxWidget.mWidgetRoot = this;
            boxWidget.SetData(mColorIndex, isUp, mBlockType);
            boxWidget.transform.parent = transform;
            boxIndex++;
        }

        // Recycles handlers beyond the cell count, e.g. a 3-cell piece reusing a root that held 5
        // handlers keeps only the first 3.
        ClearBoxWidget(boxIndex);
        SetOutline(false);
    }

    /// <summary>
    /// Picks the cell nearest the mean of all cells by Manhattan distance; the strict comparison
    /// keeps the earliest index on ties. For cells (0,0),(1,0),(2,0) the mean is (1,0), the
    /// distances are 1,0,1, and index 1 is chosen.
    /// </summary>
    void SetRotateRoot()
    {
        int avgX = 0;
        int avgY = 0;

        for (int i = 0; i < mInitPoints.Count; i++)
        {
            avgX += mInitPoints[i].x;
            avgY += mInitPoints[i].y;
        }
        float floatAvgX = (float)avgX / mInitPoints.Count;
        float floatAvgY = (float)avgY / mInitPoints.Count;
        float min = 9999f;
        int selectedIndex = 0;

        for (int i = 0; i < mInitPoints.Count; i++)
        {
            float dist = Mathf.Abs(mInitPoints[i].x - floatAvgX) + Mathf.Abs(mInitPoints[i].y - floatAvgY);
            if (min > dist)
            {
                min = dist;
                selectedIndex = i;
            }
        }
        mRotateRoot = mBoxWidgets[selectedIndex];
    }

    /// <summary>
    /// Rounds the root's local position to whole units, bumping an odd x up to the next even value
    /// (3.4 rounds to 3 and becomes 4; -3 becomes -2), and zeroes z.
    /// </summary>
    public void UpdateVector3Int()
    {
        Vector3 localPos = mTrans.localPosition;
        int x = Mathf.RoundToInt(localPos.x);
        if ((x & 1) == 1)
            x++;
        localPos.x = x;
        localPos.y = Mathf.RoundToInt(localPos.y);
        localPos.z = 0f;
        mTrans.localPosition = localPos;
    }

    /// <summary>
    /// The piece fits only if every cell maps to a board cell that exists and is unoccupied (index
    /// &lt; 0). In the triangle game the first cell must also match the board cell's up/down
    /// orientation.
    /// </summary>
    public bool IsValidPosition(List<BoardInfo> boardInfos, BlockPoint currentRootPoint)
    {
        // Returns at the first cell that fails; a piece with no cells passes. The orientation test
        // uses mBoxWidgets[0].mIsUp, the flag last given to that handler by SetData or SetPoints.
        for (int i = 0; i < mInitPoints.Count; i++)
        {
            BlockPoint gapPoint;
            int boardIndex = GetItemIndex(out gapPoint, boardInfos, currentRootPoint, i);
            if (boardIndex < 0)
                return false;
            if (boardInfos[boardIndex].index >= 0)
                return false;
            if (i == 0)
            {
                if (boardInfos[boardIndex].isUp != mBoxWidgets[0].mIsUp && BlockGameMode.gameInt == BlockGameType.TRIANGLE)
                    return false;
            }
        }
        return true;
    }

    int GetItemIndex(out BlockPoint gapPoint, List<BoardInfo> boardInfos, BlockPoint currentRootPoint, int index)
    {
        return GetItemIndex(mInitPoints, out gapPoint, boardInfos, currentRootPoint, index);
    }

    /// <summary>
    /// Shifts each cell by the offset that moves cell 0 onto currentRootPoint, then returns that
    /// cell's board index, or -1 when it is off the board. The tray-fit test (CheckVaildInitPosition)
    /// maps the cells the same way.
    /// </summary>
    internal static int GetItemIndex(List<BlockPoint> initPoints, out BlockPoint gapPoint, List<BoardInfo> boardInfos, BlockPoint currentRootPoint, int index)
    {
        // Offset that moves cell 0 onto the root: with cell 0 at (2,1) and root (5,3) the offset
        // is (3,2), so a cell at (3,1) maps to (6,3) on square and triangle boards.
        int x = currentRootPoint.x - initPoints[0].x;
        int y = currentRootPoint.y - initPoints[0].y;

        // On hex boards, an odd column offset changes the row of cells whose column parity differs
        // from cell 0's: with cell 0 in an even column, a cell in an odd column moves one extra
        // row up in y; with cell 0 odd, a cell in an even column moves one row less. Even offsets
        // leave rows unchanged.
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            int hy = y;
            if (initPoints[0].x % 2 == 0)
            {
                if (initPoints[index].x % 2 != 0)
                {
                    if (x % 2 != 0)
                    {
                        hy++;
                    }
                }
            }

            if (initPoints[0].x % 2 != 0)
            {
                if (initPoints[index].x % 2 == 0)
                {
                    if (x % 2 != 0)
                    {
                        hy--;
                    }
                }
            }
            gapPoint = new BlockPoint(initPoints[index].x + x, initPoints[index].y + hy);
        }
        else
            gapPoint = new BlockPoint(initPoints[index].x + x, initPoints[index].y + y);

        // The FindIndex predicate reads this shared static, so it must be set right before the
        // search; the first matching board cell is returned, or -1 when none matches.
        BoardInfoFinder.point = new BlockPoint(gapPoint.x, gapPoint.y);
        int boardIndex = boardInfos.FindIndex(BoardInfoFinder.CompareTo);
        return boardIndex;
    }

    public void SetOutline(bool isShow)
    {
        for (int i = 0; i < mBoxWidgets.Count; i++)
        {
            mBoxWidgets[i].SetOutline(isShow);
        }
    }

    /// <summary>
    /// Rebuilds mInitPoints from where the handlers now sit: each handler is briefly parented under
    /// initPoint so its local position is in that space for WorldToPuzzle, then moved back under
    /// this root and snapped to whole units. mInitPoints needs at least as many entries as
    /// mBoxWidgets.
    /// </summary>
    public void SetPoints(GameObject initPoint, bool isRotate = false)
    {
        for (int i = 0; i < mBoxWidgets.Count; i++)
        {
            Transform trans = mBoxWidgets[i].transform;
            trans.parent = initPoint.transform;
            BlockPoint point = BlocksFooter.footer.initFooter.WorldToPuzzle(trans.localPosition);
            mInitPoints[i] = new BlockPoint(point.x, point.y);
            trans.parent = transform;
            Vector3 localPos = trans.localPosition;
            localPos.x = Mathf.RoundToInt(localPos.x);
            localPos.y = Mathf.RoundToInt(localPos.y);
            localPos.z = 0f;
            trans.localPosition = localPos;

            // When isRotate is true, each handler's up flag is inverted, keeping the base color
            // and block type.
            if (isRotate)
            {
                mBoxWidgets[i].SetData(mColorIndex, !mBoxWidgets[i].mIsUp, mBlockType);
            }
        }
    }

    /// <summary>
    /// Applies only to NORMAL pieces; the sprite table depends on the game type, and colorIndex
    /// must be a valid index into HexaUri or BlockUri.
    /// </summary>
    public void SetTintColorIndex(int colorIndex)
    {
        if (mBlockType != BlockBoxType.NORMAL)
            return;
        mTintColorIndex = colorIndex;
        int count = mBoxWidgets.Count;
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            for (int i = 0; i < count; i++)
            {
                UISprite sprite = mBoxWidgets[i].mBoxSprite;
                sprite.spriteName = BoxWidgetHandler.HexaUri[colorIndex];
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                UISprite sprite = mBoxWidgets[i].mBoxSprite;
                sprite.spriteName = BoxWidgetHandler.BlockUri[colorIndex];
            }
        }
    }

    /// <summary>
    /// Marks each mapped cell and every existing board neighbour of it with mRootIndex, or -1 when
    /// isSet is false, so a placed piece also claims the cells around it. Cells that fall off the
    /// board are skipped rather than failing, and overlapping neighbourhoods are simply written
    /// again.
    /// </summary>
    public void SetInitValidPosition(List<BoardInfo> boardInfos, BlockPoint currentRootPoint, bool isSet)
    {
        SharedList<BlockPoint> neighborsList = SharedList<BlockPoint>.GetList();
        for (int i = 0; i < mInitPoints.Count; i++)
        {
            BlockPoint gapPoint;
            int index = GetItemIndex(out gapPoint, boardInfos, currentRootPoint, i);
            if (index >= 0)
            {
                boardInfos[index].index = isSet ? mRootIndex : -1;

                neighborsList.Clear();

                // Only TRIANGLE, SQUARE and HEXA add neighbours; any other game type marks just
                // the piece's own cells.
                if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
                {
                    GetNeighborPoints(gapPoint, ref neighborsList);
                }
                else if (BlockGameMode.gameInt == BlockGameType.SQUARE)
                {
                    GetSquareNeighborPoints(gapPoint, ref neighborsList);
                }
                else if (BlockGameMode.gameInt == BlockGameType.HEXA)
                {
                    GetHexaNeighborPoints(gapPoint, ref neighborsList);
                }

                for (int j = 0; j < neighborsList.Count; j++)
                {
                    BoardInfoFinder.point = neighborsList[j];
                    int nIndex = boardInfos.FindIndex(BoardInfoFinder.CompareTo);
                    if (nIndex >= 0)
                    {
                        boardInfos[nIndex].index = isSet ? mRootIndex : -1;
                    }
                }
            }
        }

        SharedList<BlockPoint>.PutList(neighborsList);
    }

    /// <summary>
    /// Adds 12 triangle neighbours: 10 fixed ones plus two cells two columns away, one row up for
    /// an up cell and one row down otherwise. For the up cell (2,2) these extra two are (0,1) and
    /// (4,1).
    /// </summary>
    void GetNeighborPoints(BlockPoint point, ref SharedList<BlockPoint> list)
    {
        list.Add(new BlockPoint(point.x - 1, point.y));
        list.Add(new BlockPoint(point.x + 1, point.y));
        list.Add(new BlockPoint(point.x - 2, point.y));
        list.Add(new BlockPoint(point.x + 2, point.y));
        list.Add(new BlockPoint(point.x, point.y + 1));
        list.Add(new BlockPoint(point.x, point.y - 1));

        list.Add(new BlockPoint(point.x - 1, point.y - 1));
        list.Add(new BlockPoint(point.x - 1, point.y + 1));
        list.Add(new BlockPoint(point.x + 1, point.y - 1));
        list.Add(new BlockPoint(point.x + 1, point.y + 1));

        bool isUp = (point.x + point.y) % 2 == 0;
        if (isUp)
        {
            list.Add(new BlockPoint(point.x - 2, point.y - 1));
            list.Add(new BlockPoint(point.x + 2, point.y - 1));
        }
        else
        {
            list.Add(new BlockPoint(point.x - 2, point.y + 1));
            list.Add(new BlockPoint(point.x + 2, point.y + 1));
        }
    }

    /// <summary>
    /// The 8 cells around a square cell, diagonals included.
    /// </summary>
    void GetSquareNeighborPoints(BlockPoint point, ref SharedList<BlockPoint> list)
    {
        list.Add(new BlockPoint(point.x - 1, point.y));
        list.Add(new BlockPoint(point.x + 1, point.y));
        list.Add(new BlockPoint(point.x, point.y + 1));
        list.Add(new BlockPoint(point.x, point.y - 1));
        list.Add(new BlockPoint(point.x - 1, point.y - 1));
        list.Add(new BlockPoint(point.x - 1, point.y + 1));
        list.Add(new BlockPoint(point.x + 1, point.y - 1));
        list.Add(new BlockPoint(point.x + 1, point.y + 1));
    }

    /// <summary>
    /// Odd columns take side neighbours in the same or next row, even columns in the same or
    /// previous row. For (3,2) the list is (2,3),(2,2),(4,3),(4,2),(3,3),(3,1).
    /// </summary>
    void GetHexaNeighborPoints(BlockPoint point, ref SharedList<BlockPoint> list)
    {
        bool isFlat = point.x % 2 != 0;
        list.Add(new BlockPoint(point.x - 1, point.y + (isFlat ? 1 : 0)));
        list.Add(new BlockPoint(point.x - 1, point.y - (isFlat ? 0 : 1)));
        list.Add(new BlockPoint(point.x + 1, point.y + (isFlat ? 1 : 0)));
        list.Add(new BlockPoint(point.x + 1, point.y - (isFlat ? 0 : 1)));
        list.Add(new BlockPoint(point.x, point.y + 1));
        list.Add(new BlockPoint(point.x, point.y - 1));
    }

    /// <summary>
    /// Marks only the piece's own cells, with no neighbours and no occupancy check, so
    /// IsValidPosition is expected to pass first.
    /// </summary>
    public void SetValidPosition(List<BoardInfo> boardInfos, BlockPoint currentRootPoint)
    {
        for (int i = 0; i < mInitPoints.Count; i++)
        {
            BlockPoint gapPoint;
            int index = GetItemIndex(out gapPoint, boardInfos, currentRootPoint, i);
            if (index >= 0)
            {
                boardInfos[index].index = mRootIndex;
            }
        }
    }

    /// <summary>
    /// Clears by scanning the whole board for mRootIndex, so it also removes the neighbour marks
    /// from SetInitValidPosition wherever the piece was placed; any other piece sharing the same
    /// mRootIndex would be cleared too.
    /// </summary>
    public void RemoveLastPosition(List<BoardInfo> boardInfos)
    {
        boardInfos.ForEach(item =>
        {
            if (item.index == mRootIndex)
            {
                item.index = -1;
            }
        });
    }

    /// <summary>
    /// Disables interaction and recycles handlers from index onward, then drops them from the list;
    /// the default 0 empties the piece. index must not exceed mBoxWidgets.Count.
    /// </summary>
    public void ClearBoxWidget(int index = 0)
    {
        for (int i = index; i < mBoxWidgets.Count; i++)
        {
            GameObject go = mBoxWidgets[i].gameObject;
            mBoxWidgets[i].interactable = false;
            go.GreenRecycle();
        }
        mBoxWidgets.RemoveRange(index, mBoxWidgets.Count - index);
    }

    public void SwitchCrash(bool isCrash)
    {
        for (int i = 0; i < mBoxWidgets.Count; i++)
        {
            BoxWidgetHandler handler = mBoxWidgets[i];
            handler.interactable = isCrash;
        }
    }

    public void SwitchOverlay(bool isOverlay)
    {
        for (int i = 0; i < mBoxWidgets.Count; i++)
        {
            BoxWidgetHandler handler = mBoxWidgets[i];
            handler.SetOverlayDepth(isOverlay, 8);
        }
    }

    /// <summary>
    /// No-op when the root has no UIWidget, e.g. when Awake found none.
    /// </summary>
    public void SwitchFadeOut(float endValue, float duration)
    {
        if (mBoxWidget == null)
            return;
        mBoxWidget.DOSpriteFade(endValue, duration);
    }

    /// <summary>
    /// Spawns the root from a resource path under parent; SetData must be called before the piece
    /// is used.
    /// </summary>
    public static BoxWidgetRoot Create(GameObject parent)
    {
        BoxWidgetRoot instance = parent.Spawn<BoxWidgetRoot>("addons/blockfun/BoxWidgetRoot");
        return instance;
    }
}
/// <summary>
/// Holds the search point for FindIndex, since CompareTo compares against this shared static rather
/// than against a captured variable; every caller must set point before each search.
/// </summary>
internal static class BoardInfoFinder
{
    public static BlockPoint point;
    public static bool CompareTo(BoardInfo item)
    {
        return item.point == point;
    }
}
/// <summary>
/// Same pattern as BoardInfoFinder, for BlockDrawControl.EditInfo lists.
/// </summary>
internal static class EditInfoFinder
{
    public static BlockPoint point;
    public static bool CompareTo(BlockDrawControl.EditInfo item)
    {
        return item.point == point;
    }
}
