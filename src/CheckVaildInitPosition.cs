/*
 * Describes a piece by its cell coordinates alone, with no widgets, so it can test and mark
 * placements on a BoardInfo list. SetData converts the byte cell indices; IsValidPosition checks a
 * root cell, and PixBlockPosition scans for the first root that fits. SetInitValidPosition then
 * writes or clears mRootIndex on the mapped cells and their neighbours. Cell mapping goes through
 * BoxWidgetRoot.GetItemIndex, so both classes place cells the same way.
 */
using UnityEngine;
using System.Collections.Generic;

public class CheckVaildInitPosition
{
    internal List<BlockPoint> mInitPoints = new List<BlockPoint>();

    internal byte[] mSubBlock;
    internal bool mIsReverse = false;
    /// <summary>
    /// Orientation of cell 0 only, since that is the only cell whose up/down flag is checked
    /// against the board.
    /// </summary>
    internal bool mIsUp = false;
    internal int mRootIndex;

    /// <summary>
    /// Replaces any earlier cells. mIsUp comes from cell 0: (1,2) has an odd sum, so it is false
    /// normally and true when reversed. An empty subBlock leaves mIsUp at its previous value.
    /// </summary>
    public void SetData(byte[] subBlock, int index, bool isReverse)
    {
        mInitPoints.Clear();
        mSubBlock = subBlock;
        mIsReverse = isReverse;
        mRootIndex = index;

        for (int i = 0; i < mSubBlock.Length; i++)
        {
            BlockPoint point = BlocksFooter.footer.footer.IndexToPuzzle(mSubBlock[i]);

            if (i == 0)
            {
                if (isReverse)
                {
                    mIsUp = (point.x + point.y) % 2 != 0;
                }
                else
                {
                    mIsUp = (point.x + point.y) % 2 == 0;
                }
            }


            mInitPoints.Add(point);
        }
    }

    /// <summary>
    /// Same rules as the widget version: every cell must land on an existing free board cell (index
    /// below zero), and on triangle boards cell 0 must match the board cell's orientation, here
    /// taken from mIsUp.
    /// </summary>
    public bool IsValidPosition(List<BoardInfo> boardInfos, BlockPoint currentRootPoint)
    {
        for (int i = 0; i < mInitPoints.Count; i++)
        {
            BlockPoint gapPoint;
            int index = GetItemIndex(out gapPoint, boardInfos, currentRootPoint, i);
            if (index < 0)
                return false;
            if (boardInfos[index].index >= 0)
                return false;
            if (i == 0)
            {
                if (boardInfos[index].isUp != mIsUp && BlockGameMode.gameInt == BlockGameType.TRIANGLE)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Cells are shifted as the piece widget shifts them when it is placed, hex column parity
    /// included.
    /// </summary>
    int GetItemIndex(out BlockPoint gapPoint, List<BoardInfo> boardInfos, BlockPoint currentRootPoint, int index)
    {
        return BoxWidgetRoot.GetItemIndex(mInitPoints, out gapPoint, boardInfos, currentRootPoint, index);
    }

    /// <summary>
    /// Writes mRootIndex, or -1 when isSet is false, onto each mapped cell and its board
    /// neighbours; cells off the board are skipped.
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
    /// Tries root points row by row (y from 0 to initFooter.height - 1, x across each row) and
    /// returns the first that fits, so the topmost, then leftmost, fit wins; if (0,0) is taken and
    /// (1,0) fits, the result is (1,0). (-100,-100) means no root fits.
    /// </summary>
    public BlockPoint PixBlockPosition(List<BoardInfo> boardInfos)
    {
        for (int i = 0; i < BlocksFooter.footer.initFooter.height; i++)
        {
            for (int j = 0; j < BlocksFooter.footer.initFooter.width; j++)
            {
                if (IsValidPosition(boardInfos, new BlockPoint(j, i)))
                {
                    return new BlockPoint(j, i);
                }
            }
        }
        return new BlockPoint(-100, -100);
    }

    /// <summary>
    /// The same 12-cell triangle neighbourhood as BoxWidgetRoot uses.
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

        // The tray's own orientation, as for the piece widget: the tray is never reversed.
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
    /// The 8 surrounding cells, diagonals included.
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
    /// Hex neighbours in column-parity layout: odd columns take side neighbours in the same or next
    /// row, even columns in the same or previous row.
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
}
