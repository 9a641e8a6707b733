/*
 * Generates puzzle levels by cutting a board into random connected pieces, and edits the package
 * JSON file that stores them. Boards are int grids indexed [x][y]: 0 is empty, i + 1 marks piece
 * i, and -2 marks a hinder cell. The triangle and hexa grids differ only in which cells touch. The
 * Create and Random methods load settings from BlockGlobal, grow each piece on mCopyBoard and
 * commit it to mBoard while the empty cells stay within an allowed region count. ConvertData then
 * encodes the board, and Save merges the batch into the file. All of this shares instance fields,
 * so calls on one instance must not overlap.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class BlockCreator
{
    /// <summary>
    /// Name of the level package. The generators copy it from BlockGlobal and the file-editing
    /// methods take it as an argument. It selects the JSON file that GetLevels reads and the
    /// writers overwrite.
    /// </summary>
    internal string packageName;
    internal bool mIsDouble;
    internal bool mIsRotate;
    internal bool mIsFake;
    internal bool mIsCustomBoard;
    internal int mFakeCount;
    internal int mShapeCount;
    /// <summary>
    /// Number of 0 cells on the custom board. The piece sizes must add up to exactly this total.
    /// </summary>
    internal int mSumBoardCount;
    /// <summary>
    /// Board supplied by the caller, indexed [x][y]. Cells equal to 0 are free for pieces; any
    /// other value, such as -2, stays in place and blocks them. Every column is taken to be as long
    /// as column 0.
    /// </summary>
    internal int[][] mCustomBoard;
    /// <summary>
    /// Committed board of the current attempt, indexed [x][y]. A piece is written here only after
    /// it passes the vacancy check, and the Convert methods read this board to encode the level.
    /// </summary>
    internal int[][] mBoard;
    /// <summary>
    /// Scratch board where a piece is grown before it is accepted. Each new try starts from a fresh
    /// copy of mBoard, so a rejected piece leaves mBoard untouched. The neighbour searches read
    /// this board.
    /// </summary>
    internal int[][] mCopyBoard;
    /// <summary>
    /// Current board size. Copy, VacancyGroup, VacancyGroupHexa and the Convert methods size their
    /// arrays from these two fields, so they must describe mBoard whenever those methods run.
    /// </summary>
    internal int mWidth = 5;
    internal int mHeight = 5;
    internal int mMinBlockTile = 4;
    internal int mMaxBlockTile = 6;
    internal int mBlockCount = 4;
    /// <summary>
    /// IsTwoEqualsBlock rejects a level when some piece has more than this many later pieces of
    /// identical shape. The default of 999 lets nearly every level through.
    /// </summary>
    internal int mOverlapBlockCount = 999;
    /// <summary>
    /// Most separate empty regions a new piece may leave behind. It starts as the region count of
    /// the board. In the SetRandom methods it is then lowered to the count left after each accepted
    /// piece.
    /// </summary>
    internal int mVacancyPermitCount = 1;

    /// <summary>
    /// Swaps the parity rule that decides whether a triangle cell's vertical neighbour is at y + 1
    /// or at y - 1. It is also saved with the level.
    /// </summary>
    internal bool mIsReverse;
    internal bool mIsUpdate;

    /// <summary>
    /// Cell count of each piece to place. The placement loops give piece i the value i + 1 and
    /// exactly mBlockCountGroup[i] cells.
    /// </summary>
    internal List<int> mBlockCountGroup = new List<int>();
    /// <summary>
    /// Levels produced by the current Create or Random call; Save writes them out at the end.
    /// </summary>
    internal List<BlockData.Level> mGeneratorLevels = new List<BlockData.Level>();
    /// <summary>
    /// Empty regions found by the latest VacancyGroup or VacancyGroupHexa call. GetFirstHexaPoint
    /// picks its seed from them.
    /// </summary>
    internal List<List<BlockPoint>> mVacancyGroup = new List<List<BlockPoint>>();

    /// <summary>
    /// Static clipboard that holds one level as a JSON array, shared by every instance.
    /// </summary>
    private static string JsonLevelInfo = string.Empty;

    /// <summary>
    /// Growth directions on the triangle grid. U and D are tried only when the cell's parity allows
    /// them.
    /// </summary>
    public enum Direction : byte { U, D, L, R };
    /// <summary>
    /// Growth directions on the hexa grid: up and down in the same column, plus the upper and lower
    /// cells of the column on each side.
    /// </summary>
    private enum HexaDirection : byte { U, D, LU, LD, RU, RD};

    /// <summary>
    /// Shared buffer for the three parts of the package path. Each writer fills all three slots
    /// just before joining them.
    /// </summary>
    private static string[] ConcatArray = new string[3];
    /// <summary>
    /// Folder prefix of the package files, read from BlockGlobal on each use.
    /// </summary>
    private static string BlockGameUri => BlockGlobal.m_dir_package;

    public BlockCreator()
    {
    }

    /***********************************************************************************************
     * Create Level
     * Triangle
     ***********************************************************************************************/
    public void CreateTriLevel(int levelCount, bool isCustomBoard, int[][] customBoard, bool isReverse, bool isUpdate, int index = -1)
    {
        // Settings are copied from BlockGlobal on every call, so changes made there between calls
        // take effect on the next call. Only the board and the reverse and update flags come from
        // the arguments.
        mGeneratorLevels.Clear();
        packageName = BlockGlobal.packageName;
        mMinBlockTile = BlockGlobal.minBlockTile;
        mMaxBlockTile = BlockGlobal.maxBlockTile;
        mBlockCount = BlockGlobal.blockCount;
        mIsReverse = isReverse;
        mIsUpdate = isUpdate;
        mOverlapBlockCount = BlockGlobal.overlapBlockCount;
        mIsDouble = BlockGlobal.mIsDouble;
        mIsRotate = BlockGlobal.mIsRotate;
        mIsFake = BlockGlobal.mIsFake;
        mFakeCount = BlockGlobal.fakeCount;
        mCustomBoard = customBoard;
        mIsCustomBoard = isCustomBoard;

        // A negative fake count stops generation before anything is written.
        if (mIsFake)
        {
            if (mFakeCount < 0)
            {
                FWDebugUtil.LogError("[BlockCreator] fakeCount 0");
                return;
            }
        }

        if (string.IsNullOrEmpty(packageName))
        {
            FWDebugUtil.LogError("Fill PackageName");
            return;
        }

        // Only a custom board is accepted here. Without one the method logs a warning and returns
        // without raising any UI event.
        if (!mIsCustomBoard)
        {
            FWDebugUtil.LogWarning("Not Invalide");
            return;
        }

        if (mIsCustomBoard)
        {
            mBlockCountGroup.Clear();
            // The width is the number of columns (the first index) and the height is the length of
            // column 0.
            mWidth = mCustomBoard.GetLength(0);
            mHeight = mCustomBoard[0].Length;

            mSumBoardCount = 0;
            for (int x = 0; x < mWidth; x++)
            {
                for (int y = 0; y < mHeight; y++)
                {
                    if (mCustomBoard[x][y]==0)
                    {
                        mSumBoardCount++;
                    }
                }
            }

            // The free cells must be coverable by mBlockCount pieces of mMinBlockTile to
            // mMaxBlockTile cells each. For example, 4 pieces of 4 to 6 cells fit 16 to 24 free
            // cells. With 25 free cells the check fails and the event reports 16 and 24.
            if (mMaxBlockTile * mBlockCount < mSumBoardCount || mMinBlockTile * mBlockCount > mSumBoardCount)
            {
                FWDebugUtil.LogWarning("Not Invalide");
                int min = mMinBlockTile * mBlockCount;
                int max = mMaxBlockTile * mBlockCount;
                M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_INVALIDATE",min,max);
                return;
            }
        }

        // Each failed attempt is retried by stepping i back, so up to levelCount levels are
        // collected. After more than 100 failures in total, the loop ends with what it has.
        int failCount = 0;
        int success = 0;
        for (int i = 0; i < levelCount; i++)
        {
            if (mIsCustomBoard)
            {
                // Each attempt starts from a fresh copy of the custom board, because a failed
                // attempt leaves its committed pieces in mBoard.
                if (!CustomInit())
                {
                    continue;
                }
            }
            else
            {
                if (!MaxBoardInit())
                {
                    continue;
                }
            }

            // The blocked cells may already split the starting board into several empty regions.
            // That region count is the limit the first piece must respect.
            mVacancyPermitCount = VacancyGroup(mBoard).Count;

            // The sizes add up to exactly mSumBoardCount, and each piece gets exactly its size, so
            // a successful attempt covers every free cell.
            BlockCountGroupInit();

            // With false, every piece after the first is seeded at any empty cell rather than next
            // to earlier pieces.
            bool isSuccess = SetRandomTriLevel(false);

            if (isSuccess)
            {
                success++;
                // ConvertData encodes mBoard with the current mWidth and mHeight, so it must run
                // before the next attempt resets the board.
                mGeneratorLevels.Add(ConvertData());
            }
            else
            {
                failCount++;
                i--;
                if (failCount > 100)
                {
                    break;
                }
                continue;
            }
        }

        FWDebugUtil.Log("try : " + levelCount + "  success : " + success);
        // The package file is written only when at least one level was made. The UI event reports
        // which outcome happened.
        if (success > 0)
        {
            Save(index);
            M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_OKAY");
        }
        else
        {
            M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_FAILED");
        }
    }
    /// <summary>
    /// Loads the custom board into mBoard for a new attempt. It returns false when the free-cell
    /// total cannot be split into pieces of the allowed sizes. It relies on the mWidth, mHeight and
    /// mSumBoardCount values set by the caller.
    /// </summary>
    private bool CustomInit()
    {
        mBlockCountGroup.Clear();

        if (mMaxBlockTile * mBlockCount < mSumBoardCount || mMinBlockTile * mBlockCount > mSumBoardCount)
        {
            return false;
        }

        // A new array is built for mBoard, so the caller's customBoard is never written to.
        mBoard = new int[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            mBoard[x] = new int[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                mBoard[x][y] = mCustomBoard[x][y];
            }
        }
        return true;
    }
    /// <summary>
    /// Resets mWidth and mHeight to the default footer size and fills mBoard with empty cells. It
    /// always returns true.
    /// </summary>
    private bool MaxBoardInit()
    {
        mBlockCountGroup.Clear();

        mWidth = BlocksFooter.footer.defaultFooter.width;
        mHeight = BlocksFooter.footer.defaultFooter.height;

        mBoard = new int[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            mBoard[x] = new int[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                mBoard[x][y] = 0;
            }
        }
        return true;
    }
    /// <summary>
    /// Builds levels without a fixed board. Pieces grow as one connected mass on the default-sized
    /// board, which is then cropped to the pieces' bounding box. Piece sizes are drawn freely, so
    /// no total is enforced. No UI event is raised, and Save runs even when no level was made.
    /// </summary>
    public void RandomTriLevel(int levelCount, bool isUpdate, int index = -1)
    {
        mGeneratorLevels.Clear();
        packageName = BlockGlobal.packageName;
        mMinBlockTile = BlockGlobal.minBlockTile;
        mMaxBlockTile = BlockGlobal.maxBlockTile;
        // Double and rotate are forced off here, whatever BlockGlobal holds.
        mIsDouble = false;
        mIsRotate = false;
        mIsFake = BlockGlobal.mIsFake;
        mFakeCount = BlockGlobal.fakeCount;
        mBlockCount = BlockGlobal.blockCount;
        mIsReverse = false;
        mIsUpdate = isUpdate;
        mOverlapBlockCount = BlockGlobal.overlapBlockCount;

        if (string.IsNullOrEmpty(packageName))
        {
            FWDebugUtil.LogError("Fill PackageName");
            return;
        }

        if (mIsFake)
        {
            if (mFakeCount < 0)
            {
                FWDebugUtil.LogError("fakeCount 0");
                return;
            }
        }

        int failCount = 0;
        for (int i = 0; i < levelCount; i++)
        {
            // This also restores mWidth and mHeight to the full board, which the crop of the
            // previous level shrank.
            MaxBoardInit();
            // Each level grows on the uncropped board, whose triangles are not reversed.
            mIsReverse = false;
            // MaxBoardInit has cleared mBlockCountGroup, so exactly mBlockCount sizes are drawn
            // here. Each size runs from mMinBlockTile to mMaxBlockTile inclusive.
            for (int j = 0; j < mBlockCount; j++)
            {
                int count = UnityEngine.Random.Range(mMinBlockTile, mMaxBlockTile + 1);
                mBlockCountGroup.Add(count);
            }

            // The empty board forms one region, so each piece must leave the remaining empty cells
            // in at most one region.
            mVacancyPermitCount = 1;
            // A failed attempt is tried again, as in CreateTriLevel; after more than 100 failures
            // the remaining levels are skipped.
            if (!SetRandomTriLevel(true))
            {
                if (++failCount > 100)
                {
                    break;
                }
                i--;
                continue;
            }
            // The full board is copied before mWidth and mHeight change, because Copy sizes its
            // result from those fields.
            mCopyBoard = Copy(mBoard);

            // Bounding box of all piece cells on the full board, used for the crop.
            int minX = 9999;
            int maxX = -9999;
            int minY = 9999;
            int maxY = -9999;
            for (int x = 0; x < BlocksFooter.footer.defaultFooter.width; x++)
            {
                for (int y = 0; y < BlocksFooter.footer.defaultFooter.height; y++)
                {
                    if (mBoard[x][y] != 0)
                    {
                        if (minX > x)
                        {
                            minX = x;
                        }
                        if (maxX < x)
                        {
                            maxX = x;
                        }
                        if (minY > y)
                        {
                            minY = y;
                        }
                        if (maxY < y)
                        {
                            maxY = y;
                        }
                    }
                }
            }
            // For example, pieces that span columns 2 to 6 and rows 1 to 3 give a 5 by 3 board.
            mWidth = maxX - minX + 1;
            mHeight = maxY - minY + 1;
            // Shifting by (minX, minY) flips the parity of x + y when minX + minY is odd, so
            // mIsReverse is set in that case to keep each triangle pointing as before. For
            // example, with minX 1 and minY 2, the cell (3, 4) has an odd sum and reaches y + 1.
            // It moves to (2, 2), which has an even sum, and with mIsReverse true
            // GetNeighborPoints still gives it y + 1.
            mIsReverse = ((minX + minY) % 2 == 0) ? false : true;
            mBoard = new int[mWidth][];
            for (int x = 0; x < mWidth; x++)
            {
                mBoard[x] = new int[mHeight];
                for (int y = 0; y < mHeight; y++)
                {
                    mBoard[x][y] = 0;
                }
            }

            // Every piece cell lands inside the cropped board, because the box covers all of them.
            for (int x = 0; x < BlocksFooter.footer.defaultFooter.width; x++)
            {
                for (int y = 0; y < BlocksFooter.footer.defaultFooter.height; y++)
                {
                    if (mCopyBoard[x][y] != 0)
                    {
                        mBoard[x - minX][y - minY] = mCopyBoard[x][y];
                    }
                }
            }
            // ConvertData records the cropped mBoard, mWidth, mHeight and mIsReverse.
            mGeneratorLevels.Add(ConvertData());
        }
        Save(index);
    }
    /// <summary>
    /// Places the pieces of mBlockCountGroup in order on the triangle grid, giving piece i the
    /// value i + 1. Each piece grows on mCopyBoard from a seed, one empty neighbour at a time. It
    /// is committed to mBoard only if the empty cells then form no more regions than
    /// mVacancyPermitCount. Returns false when a piece cannot grow or after more than 100 rejected
    /// pieces; earlier pieces then stay in mBoard.
    /// </summary>
    private bool SetRandomTriLevel(bool isRandomGeneration)
    {
        // In both modes the first piece is seeded at a random empty cell. The flag clears only
        // once a piece has been committed.
        bool isFirstLoop = true;
        int iteration = 0;
        for (int i = 0; i < mBlockCountGroup.Count; i++)
        {
            // A fresh copy for every try, so a rejected piece is simply dropped.
            mCopyBoard = Copy(mBoard);
            BlockPoint point = BlockPoint.Empty;
            if (isFirstLoop)
            {
                List<BlockPoint> mPoints = new List<BlockPoint>();
                for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                {
                    for (int y = 0; y < mCopyBoard[x].Length; y++)
                    {
                        if (mCopyBoard[x][y] == 0)
                        {
                            mPoints.Add(new BlockPoint(x, y));
                        }
                    }
                }
                // Random.Range with int bounds excludes the upper bound, so any index of mPoints
                // can come out.
                point = mPoints[UnityEngine.Random.Range(0, mPoints.Count)];
            }
            else
            {
                // In free generation, the next seed is an empty cell that touches the pieces
                // already placed, which keeps the generated shape in one connected mass.
                // filledBoard holds the cells already in pieces, the values above 0.
                if (isRandomGeneration)
                {
                    List<BlockPoint> filledBoard = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] > 0)
                            {
                                filledBoard.Add(new BlockPoint(x, y));
                            }
                        }
                    }

                    filledBoard = ShuppleList(filledBoard);

                    for (int j = 0; j < filledBoard.Count; j++)
                    {
                        List<BlockPoint> neighbors = GetNeighborPoints(filledBoard[j]);
                        if (neighbors.Count > 0)
                        {
                            point = neighbors[UnityEngine.Random.Range(0, neighbors.Count)];
                            break;
                        }
                    }
                }
                else
                {
                    List<BlockPoint> mPoints = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] == 0)
                            {
                                mPoints.Add(new BlockPoint(x, y));
                            }
                        }
                    }
                    point = mPoints[UnityEngine.Random.Range(0, mPoints.Count)];
                }
            }

            // The seed cell is step 0 and each later step adds exactly one adjacent cell. A
            // finished piece therefore has exactly mBlockCountGroup[i] cells and stays connected.
            for (int j = 0; j < mBlockCountGroup[i]; j++)
            {
                if (j == 0)
                {
                    mCopyBoard[point.x][point.y] = i + 1;
                }
                else
                {
                    // All cells of the piece so far are gathered and shuffled, and the first one
                    // with a free neighbour grows. Growth can therefore start from any cell of the
                    // piece, not only the newest.
                    List<BlockPoint> samePoints = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] == i + 1)
                            {
                                samePoints.Add(new BlockPoint(x, y));
                            }
                        }
                    }
                    bool isSuccess = false;
                    samePoints = ShuppleList(samePoints);
                    for (int k = 0; k < samePoints.Count; k++)
                    {
                        List<BlockPoint> neighbors = GetNeighborPoints(samePoints[k]);
                        if (neighbors.Count > 0)
                        {
                            BlockPoint sPoint = neighbors[UnityEngine.Random.Range(0, neighbors.Count)];
                            mCopyBoard[sPoint.x][sPoint.y] = i + 1;
                            isSuccess = true;
                            break;
                        }
                    }
                    // No cell of the piece has an empty neighbour, so the piece is boxed in. The
                    // whole attempt fails rather than retrying this piece.
                    if (!isSuccess)
                    {
                        return false;
                    }
                }
            }

            // A piece that splits the empty space too far is retried with a new seed. For example,
            // with a permit of 1, a piece that cuts the empty cells into 2 regions is dropped,
            // while one that leaves 1 region is kept.
            if (VacancyGroup(mCopyBoard).Count > mVacancyPermitCount)
            {
                i--;
                iteration++;
            }
            else
            {
                mBoard = Copy(mCopyBoard);
                // The permit can only stay the same or fall. A piece that fills a whole region
                // lowers it, and later pieces may not raise it again.
                mVacancyPermitCount = VacancyGroup(mCopyBoard).Count;
                isFirstLoop = false;
            }
            // The iteration counter adds up rejections across all pieces of this attempt, not per
            // piece.
            if (iteration > 100)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Deep-copies a board using mWidth and mHeight as its size rather than the source's own size,
    /// so those fields must describe the source.
    /// </summary>
    private int[][] Copy(int[][] source)
    {
        int[][] target = new int[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            target[x] = new int[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                target[x][y] = source[x][y];
            }
        }
        return target;
    }
    /// <summary>
    /// Deep-copies a jagged byte array using each row's own length, so the caller can change the
    /// copy without touching the source.
    /// </summary>
    private byte[][] Copy2(byte[][] source)
    {
        byte[][] target = new byte[source.GetLength(0)][];
        for (int i = 0; i < target.GetLength(0); i++)
        {
            target[i] = new byte[source[i].Length];
            for (int j = 0; j < target[i].Length; j++)
            {
                target[i][j] = source[i][j];
            }
        }
        return target;
    }
    /// <summary>
    /// Returns the items in random order by repeatedly moving a random element into a new list. The
    /// input list is emptied along the way, so callers keep the returned list.
    /// </summary>
    private List<T> ShuppleList<T>(List<T> suppleTarget)
    {
        List<T> suppleResult = new List<T>();

        while (suppleTarget.Count > 0)
        {
            int index = UnityEngine.Random.Range(0, suppleTarget.Count);
            suppleResult.Add(suppleTarget[index]);
            suppleTarget.RemoveAt(index);
        }
        return suppleResult;
    }
    /// <summary>
    /// Reports whether the level repeats one piece shape too often. Without an argument it encodes
    /// the current mBoard, fake pieces included. Each piece's cell indexes are shifted so that its
    /// first index is 0, and two pieces count as equal when their shifted lists match. It returns
    /// true once some piece matches more than mOverlapBlockCount later pieces.
    /// </summary>
    private bool IsTwoEqualsBlock(byte[][] blockTarget = null)
    {
        byte[][] level;
        if (blockTarget == null)
        {
            if (BlockGameMode.gameInt == BlockGameType.HEXA) //hexa
            {
                level = Copy2(ConvertHexaLevel());
            }
            else //tri,square
            {
                level = Copy2(ConvertTriLevel());
            }
        }
        else
        {
            level = Copy2(blockTarget);
        }

        // The Convert methods list cells in ascending index order, so the first cell is the
        // smallest and every shifted value stays at 0 or above. For example, cells 7, 8, 12 and
        // cells 10, 11, 15 both become 0, 1, 5.
        for (int i = 0; i < level.GetLength(0); i++)
        {
            byte start = level[i][0];
            for (int j = 0; j < level[i].Length; j++)
            {
                level[i][j] -= start;
            }
        }

        // Each piece is compared only with later pieces, so each pair is checked once. The match
        // count restarts for every piece.
        for (int i = 0; i < level.Length; i++)
        {
            int same = 0;
            for (int j = i + 1; j < level.Length; j++)
            {
                if (isSameArray(level[i], level[j]))
                {
                    same++;
                }
                if (same > mOverlapBlockCount)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Lists the empty hexa neighbours of a point within mCopyBoard. As in the other hexa routines,
    /// odd columns reach the column beside them at y and y + 1, and even columns at y - 1 and y.
    /// Every index into a neighbouring column is bounds-checked.
    /// </summary>
    private List<BlockPoint> GetHexaNeighborPoints(BlockPoint point)
    {
        List<BlockPoint> rets = new List<BlockPoint>();
        bool innerPoint = (point.x % 2 != 0);
        //"U"
        if (point.y + 1 < mCopyBoard[point.x].Length && mCopyBoard[point.x][point.y + 1] == 0)
        { rets.Add(new BlockPoint(point.x, point.y + 1)); }
        //"D"
        if (point.y - 1 >= 0 && mCopyBoard[point.x][point.y - 1] == 0)
        { rets.Add(new BlockPoint(point.x, point.y - 1)); }
        //"LU"
        if (!innerPoint && point.x - 1 >= 0 && mCopyBoard[point.x - 1][point.y] == 0)
        { rets.Add(new BlockPoint(point.x - 1, point.y)); }
        // Each diagonal direction has one check per column parity, and only one of the pair can
        // apply to a given point.
        if (innerPoint && point.x - 1 >= 0 && point.y + 1 < mCopyBoard[point.x - 1].Length && mCopyBoard[point.x - 1][point.y + 1] == 0)
        { rets.Add(new BlockPoint(point.x - 1, point.y + 1)); }
        //"LD"
        if (!innerPoint && point.x - 1 >= 0 && point.y - 1 >= 0 && mCopyBoard[point.x - 1][point.y - 1] == 0)
        { rets.Add(new BlockPoint(point.x - 1, point.y - 1)); }
        if (innerPoint && point.x - 1 >= 0 && mCopyBoard[point.x - 1][point.y] == 0)
        { rets.Add(new BlockPoint(point.x - 1, point.y)); }
        //"RU"
        if (!innerPoint && point.x + 1 < mCopyBoard.GetLength(0) && mCopyBoard[point.x + 1][point.y] == 0)
        { rets.Add(new BlockPoint(point.x + 1, point.y)); }
        if (innerPoint && point.x + 1 < mCopyBoard.GetLength(0) && point.y + 1 < mCopyBoard[point.x + 1].Length && mCopyBoard[point.x + 1][point.y + 1] == 0)
        { rets.Add(new BlockPoint(point.x + 1, point.y + 1)); }
        //"RD"
        if (!innerPoint && point.x + 1 < mCopyBoard.GetLength(0) && point.y - 1 >= 0 && mCopyBoard[point.x + 1][point.y - 1] == 0)
        { rets.Add(new BlockPoint(point.x + 1, point.y - 1)); }
        if (innerPoint && point.x + 1 < mCopyBoard.GetLength(0) && mCopyBoard[point.x + 1][point.y] == 0)
        { rets.Add(new BlockPoint(point.x + 1, point.y)); }

        return rets;
    }
    /// <summary>
    /// Lists the empty cells of mCopyBoard next to a triangle cell: the left and right cells when
    /// they are in range, plus one vertical cell chosen by parity. With mIsReverse false, a cell
    /// with even x + y reaches y - 1 and one with odd x + y reaches y + 1; mIsReverse true swaps
    /// these. For example, (2, 2) reaches (2, 1) and (2, 3) reaches (2, 4).
    /// </summary>
    private List<BlockPoint> GetNeighborPoints(BlockPoint point)
    {
        List<BlockPoint> rets = new List<BlockPoint>();
        bool isReverseBlock = false;
        if (!mIsReverse)
        {
            isReverseBlock = ((point.x + point.y) % 2 == 0) ? true : false;
        }
        else
        {
            isReverseBlock = ((point.x + point.y) % 2 == 0) ? false : true;
        }
        if (!isReverseBlock && point.y + 1 < mCopyBoard[point.x].Length && mCopyBoard[point.x][point.y + 1] == 0)
        {
            rets.Add(new BlockPoint(point.x, point.y + 1));
        }
        if (isReverseBlock && point.y - 1 >= 0 && mCopyBoard[point.x][point.y - 1] == 0)
        {
            rets.Add(new BlockPoint(point.x, point.y - 1));
        }
        if (point.x + 1 < mCopyBoard.GetLength(0) && mCopyBoard[point.x + 1][point.y] == 0)
        {
            rets.Add(new BlockPoint(point.x + 1, point.y));
        }
        if (point.x - 1 >= 0 && mCopyBoard[point.x - 1][point.y] == 0)
        {
            rets.Add(new BlockPoint(point.x - 1, point.y));
        }
        return rets;
    }
    /// <summary>
    /// Compares element by element. Arrays of different lengths are never equal.
    /// </summary>
    private bool isSameArray(byte[] array1, byte[] array2)
    {
        if (array1.Length != array2.Length)
        {
            return false;
        }
        for (int i = 0; i < array1.Length; i++)
        {
            if (array1[i] != array2[i])
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Draws mBlockCount piece sizes between mMinBlockTile and mMaxBlockTile that add up to exactly
    /// mSumBoardCount, then shuffles them. It needs mSumBoardCount to lie within those bounds times
    /// mBlockCount, which the Create methods check first.
    /// </summary>
    private void BlockCountGroupInit()
    {
        mBlockCountGroup.Clear();

        int sum = 0;
        for (int i = 0; i < mBlockCount; i++)
        {
            int count = UnityEngine.Random.Range(mMinBlockTile, mMaxBlockTile + 1);
            mBlockCountGroup.Add(count);
            sum += count;
        }

        // Walks the sizes round-robin and redraws one per step. While the sum is too high the size
        // may only shrink, and while it is too low the size may only grow, until the sum hits the
        // target. For example, with a target of 20 and sizes 6, 6, 5, 6 (sum 23), size 0 is
        // redrawn from 4 to 6, say 4, giving 21. Size 1 is then redrawn, say 5, giving 20, and the
        // loop stops.
        int j = 0;

        while (true)
        {
            int index = j % mBlockCount;

            if (sum > mSumBoardCount)
            {
                sum -= mBlockCountGroup[index];
                int count = UnityEngine.Random.Range(mMinBlockTile, mBlockCountGroup[index] + 1);

                mBlockCountGroup[index] = count;
                sum += count;
            }
            else if (sum < mSumBoardCount)
            {
                sum -= mBlockCountGroup[index];
                int count = UnityEngine.Random.Range(mBlockCountGroup[index], mMaxBlockTile + 1);

                mBlockCountGroup[index] = count;
                sum += count;
            }
            else
            {
                break;
            }
            j++;
        }

        // Shuffles the order in which the sizes are placed. The old list is emptied and replaced.
        mBlockCountGroup = ShuppleList(mBlockCountGroup);
    }
    /***********************************************************************************************
    * Create Level
    * Hexa
    ***********************************************************************************************/
    public void CreateHexaLevel(int levelCount, bool isCustomBoard, int[][] customBoard, bool isReverse, bool isUpdate, int index = -1)
    {
        // Uses the same checks and retry loop as CreateTriLevel, but GeneratorHexa places the
        // pieces on the hexa grid. A level is also refused when IsTwoEqualsBlock finds too many
        // equal pieces.
        mGeneratorLevels.Clear();
        packageName = BlockGlobal.packageName;
        mMinBlockTile = BlockGlobal.minBlockTile;
        mMaxBlockTile = BlockGlobal.maxBlockTile;
        mBlockCount = BlockGlobal.blockCount;
        // None of the hexa routines read mIsReverse; ConvertData only stores it with the level.
        mIsReverse = isReverse;
        mIsUpdate = isUpdate;
        mOverlapBlockCount = BlockGlobal.overlapBlockCount;
        mIsDouble = BlockGlobal.mIsDouble;
        mIsRotate = BlockGlobal.mIsRotate;
        mIsFake = BlockGlobal.mIsFake;
        mFakeCount = BlockGlobal.fakeCount;
        mCustomBoard = customBoard;
        mIsCustomBoard = isCustomBoard;

        if (mIsFake)
        {
            if (mFakeCount < 0)
            {
                FWDebugUtil.LogError("[BlockCreator] fakeCount 0");
                return;
            }
        }

        if (string.IsNullOrEmpty(packageName))
        {
            FWDebugUtil.LogError("Fill PackageName");
            return;
        }

        if (!mIsCustomBoard)
        {
            FWDebugUtil.LogWarning("Not Invalide");
            return;
        }

        if (mIsCustomBoard)
        {
            mBlockCountGroup.Clear();
            mWidth = mCustomBoard.GetLength(0);
            mHeight = mCustomBoard[0].Length;

            mSumBoardCount = 0;
            for (int x = 0; x < mWidth; x++)
            {
                for (int y = 0; y < mHeight; y++)
                {
                    if (mCustomBoard[x][y] == 0)
                    {
                        mSumBoardCount++;
                    }
                }
            }

            if (mMaxBlockTile * mBlockCount < mSumBoardCount || mMinBlockTile * mBlockCount > mSumBoardCount)
            {
                FWDebugUtil.LogWarning("Not Invalide");
                int min = mMinBlockTile * mBlockCount;
                int max = mMaxBlockTile * mBlockCount;
                M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_INVALIDATE", min, max);
                return;
            }
        }

        int failCount = 0;
        int success = 0;

        for (int i = 0; i < levelCount; i++)
        {
            if (mIsCustomBoard)
            {
                if (!CustomInit())
                {
                    continue;
                }
            }
            else
            {
                if (!MaxBoardInit())
                {
                    continue;
                }
            }

            // No vacancy limit is set here, because GeneratorHexa takes it from the fresh board
            // itself.
            BlockCountGroupInit();

            bool isSuccess = GeneratorHexa();

            // A level with too many pieces of one shape counts as a failed attempt and is retried,
            // like one whose pieces could not be placed.
            if (isSuccess && IsTwoEqualsBlock() == false)
            {
                success++;
                mGeneratorLevels.Add(ConvertData());
            }
            else
            {
                failCount++;
                i--;
                if (failCount > 100)
                {
                    break;
                }
                continue;
            }
        }
        if (success > 0)
        {
            Save(index);
            M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_OKAY");
        }
        else
        {
            M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_FAILED");
        }
    }
    /// <summary>
    /// Hexa version of SetRandomTriLevel. It uses the same seeding, growth, vacancy check and
    /// 100-rejection limit, with GetHexaNeighborPoints and VacancyGroupHexa. RandomHexaLevel calls
    /// it, while CreateHexaLevel uses GeneratorHexa instead.
    /// </summary>
    private bool SetRandomHexaLevel(bool isRandomGeneration)
    {
        bool isFirstLoop = true;
        int iteration = 0;
        for (int i = 0; i < mBlockCountGroup.Count; i++)
        {
            mCopyBoard = Copy(mBoard);
            BlockPoint point = BlockPoint.Empty;
            if (isFirstLoop)
            {
                List<BlockPoint> mPoints = new List<BlockPoint>();
                for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                {
                    for (int y = 0; y < mCopyBoard[x].Length; y++)
                    {
                        if (mCopyBoard[x][y] == 0)
                        {
                            mPoints.Add(new BlockPoint(x, y));
                        }
                    }
                }
                point = mPoints[UnityEngine.Random.Range(0, mPoints.Count)];
            }
            else
            {
                // In random generation the seed is an empty cell beside a piece already placed.
                // The filled cells are shuffled, and a random free neighbour of the first one that
                // has any is taken.
                if (isRandomGeneration)
                {
                    List<BlockPoint> filledBoard = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] > 0)
                            {
                                filledBoard.Add(new BlockPoint(x, y));
                            }
                        }
                    }

                    filledBoard = ShuppleList(filledBoard);

                    for (int j = 0; j < filledBoard.Count; j++)
                    {
                        List<BlockPoint> neighbors = GetHexaNeighborPoints(filledBoard[j]);
                        if (neighbors.Count > 0)
                        {
                            point = neighbors[UnityEngine.Random.Range(0, neighbors.Count)];
                            break;
                        }
                    }
                }
                else
                {
                    List<BlockPoint> mPoints = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] == 0)
                            {
                                mPoints.Add(new BlockPoint(x, y));
                            }
                        }
                    }
                    point = mPoints[UnityEngine.Random.Range(0, mPoints.Count)];
                }
            }

            for (int j = 0; j < mBlockCountGroup[i]; j++)
            {
                if (j == 0)
                {
                    mCopyBoard[point.x][point.y] = i + 1;
                }
                else
                {
                    List<BlockPoint> samePoints = new List<BlockPoint>();
                    for (int x = 0; x < mCopyBoard.GetLength(0); x++)
                    {
                        for (int y = 0; y < mCopyBoard[x].Length; y++)
                        {
                            if (mCopyBoard[x][y] == i + 1)
                            {
                                samePoints.Add(new BlockPoint(x, y));
                            }
                        }
                    }
                    bool isSuccess = false;
                    samePoints = ShuppleList(samePoints);
                    for (int k = 0; k < samePoints.Count; k++)
                    {
                        List<BlockPoint> neighbors = GetHexaNeighborPoints(samePoints[k]);
                        if (neighbors.Count > 0)
                        {
                            BlockPoint sPoint = neighbors[UnityEngine.Random.Range(0, neighbors.Count)];
                            mCopyBoard[sPoint.x][sPoint.y] = i + 1;
                            isSuccess = true;
                            break;
                        }
                    }
                    if (!isSuccess)
                    {
                        return false;
                    }
                }
            }

            // A rejected piece is tried again from a new seed on a fresh copy. An accepted piece
            // sets the new permit.
            if (VacancyGroupHexa(mCopyBoard).Count > mVacancyPermitCount)
            {
                i--;
                iteration++;
            }
            else
            {
                mBoard = Copy(mCopyBoard);
                mVacancyPermitCount = VacancyGroupHexa(mCopyBoard).Count;
                isFirstLoop = false;
            }
            if (iteration > 100)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Free hexa generation. As in RandomTriLevel, pieces grow as one connected mass on the default
    /// board, which is then cropped to their bounding box.
    /// </summary>
    public void RandomHexaLevel(int levelCount, bool isUpdate, int index = -1)
    {
        mGeneratorLevels.Clear();
        packageName = BlockGlobal.packageName;
        mMinBlockTile = BlockGlobal.minBlockTile;
        mMaxBlockTile = BlockGlobal.maxBlockTile;
        mIsDouble = false;
        mIsRotate = false;
        mIsFake = BlockGlobal.mIsFake;
        mFakeCount = BlockGlobal.fakeCount;
        mBlockCount = BlockGlobal.blockCount;
        mIsReverse = false;
        mIsUpdate = isUpdate;
        mOverlapBlockCount = BlockGlobal.overlapBlockCount;

        if (string.IsNullOrEmpty(packageName))
        {
            FWDebugUtil.LogError("Fill PackageName");
            return;
        }

        if (mIsFake)
        {
            if (mFakeCount < 0)
            {
                FWDebugUtil.LogError("fakeCount 0");
                return;
            }
        }

        int failCount = 0;
        for (int i = 0; i < levelCount; i++)
        {
            // Resets the board and its size, and clears the piece sizes left over from the
            // previous level.
            MaxBoardInit();
            for (int j = 0; j < mBlockCount; j++)
            {
                int count = UnityEngine.Random.Range(mMinBlockTile, mMaxBlockTile + 1);
                mBlockCountGroup.Add(count);
            }

            // The empty board forms one region, so each piece must leave the empty cells in at
            // most one region.
            mVacancyPermitCount = 1;
            if (!SetRandomHexaLevel(true))
            {
                if (++failCount > 100)
                {
                    break;
                }
                i--;
                continue;
            }
            // The board is copied while mWidth and mHeight still give the full size.
            mCopyBoard = Copy(mBoard);

            int minX = 9999;
            int maxX = -9999;
            int minY = 9999;
            int maxY = -9999;
            for (int x = 0; x < BlocksFooter.footer.defaultFooter.width; x++)
            {
                for (int y = 0; y < BlocksFooter.footer.defaultFooter.height; y++)
                {
                    if (mBoard[x][y] != 0)
                    {
                        if (minX > x)
                        {
                            minX = x;
                        }
                        if (maxX < x)
                        {
                            maxX = x;
                        }
                        if (minY > y)
                        {
                            minY = y;
                        }
                        if (maxY < y)
                        {
                            maxY = y;
                        }
                    }
                }
            }
            // The crop starts at an even column, so the odd columns keep their half-row shift.
            minX -= minX % 2;
            // With an odd minX the box gains one empty column on the left. For example, pieces in
            // columns 3 to 5 are cropped from column 2, giving a width of 4.
            mWidth = maxX - minX + 1;
            mHeight = maxY - minY + 1;
            // The hexa routines never read this flag, so it is reset and the saved level carries
            // false.
            mIsReverse = false;
            mBoard = new int[mWidth][];
            for (int x = 0; x < mWidth; x++)
            {
                mBoard[x] = new int[mHeight];
                for (int y = 0; y < mHeight; y++)
                {
                    mBoard[x][y] = 0;
                }
            }

            for (int x = 0; x < BlocksFooter.footer.defaultFooter.width; x++)
            {
                for (int y = 0; y < BlocksFooter.footer.defaultFooter.height; y++)
                {
                    if (mCopyBoard[x][y] != 0)
                    {
                        mBoard[x - minX][y - minY] = mCopyBoard[x][y];
                    }
                }
            }
            mGeneratorLevels.Add(ConvertData());
        }
        Save(index);
    }
    /// <summary>
    /// Places every piece of mBlockCountGroup on the hexa grid through GeneratorHexaPartial and
    /// commits each success from mCopyBoard to mBoard. The vacancy limit is the region count of the
    /// starting board and stays fixed for the whole attempt. Every try counts, successful or not,
    /// and at most 100 run. For example, 4 pieces succeed only if no more than 96 tries fail.
    /// </summary>
    private bool GeneratorHexa()
    {
        int iteration = 0;
        // This call also fills mVacancyGroup, which the first GetFirstHexaPoint call reads.
        mVacancyPermitCount = VacancyGroupHexa(mBoard).Count;
        for (int i = 0; i < mBlockCountGroup.Count; i++)
        {
            iteration++;
            if (iteration > 100)
            {
                return false;
            }

            // Piece i gets the value i + 1 and its drawn size. A failed try is repeated for the
            // same piece, starting from a fresh copy of mBoard.
            if (GeneratorHexaPartial(i + 1, mBlockCountGroup[i]))
            {
                mBoard = Copy(mCopyBoard);
            }
            else
            {
                i--;
                continue;
            }
        }
        return true;
    }
    /// <summary>
    /// Picks a random cell from the smallest empty region in mVacancyGroup, taking the first region
    /// on ties. For example, regions of 7, 3 and 3 cells give a seed from the second region.
    /// mVacancyGroup comes from the latest VacancyGroupHexa call. That call ran on mBoard or on an
    /// uncommitted mCopyBoard with more cells filled, so every cell it lists is empty in mBoard.
    /// </summary>
    private BlockPoint GetFirstHexaPoint(int[][] _board)
    {
        List<BlockPoint> mPoints = new List<BlockPoint>();
        int minVacancyCount = 0;
        for (int i = 0; i < mVacancyGroup.Count; i++)
        {
            if (mVacancyGroup[minVacancyCount].Count > mVacancyGroup[i].Count)
            {
                minVacancyCount = i;
            }
        }
        for (int i = 0; i < mVacancyGroup[minVacancyCount].Count; i++)
        {
            mPoints.Add(mVacancyGroup[minVacancyCount][i]);
        }
        return mPoints[UnityEngine.Random.Range(0, mPoints.Count)];
    }
    /// <summary>
    /// Grows one piece of count cells with value blockIndex on mCopyBoard, starting from
    /// GetFirstHexaPoint's seed. filledBoard lists the piece cells that may still grow. Each round
    /// picks one at random, tries the six directions in shuffled order and adds the first empty
    /// neighbour found; a cell with no free neighbour is dropped from the list. The piece fails at
    /// once when an added cell leaves more empty regions than mVacancyPermitCount. It also fails
    /// when the list empties or after 1000 rounds.
    /// </summary>
    private bool GeneratorHexaPartial(int blockIndex, int count)
    {
        mCopyBoard = Copy(mBoard);
        List<BlockPoint> filledBoard = new List<BlockPoint>();
        BlockPoint point = GetFirstHexaPoint(mBoard);
        filledBoard.Add(point);
        mCopyBoard[point.x][point.y] = blockIndex;
        // A one-cell piece needs only the vacancy check on its seed.
        if (count == 1)
        {
            return VacancyGroupHexa(mCopyBoard).Count <= mVacancyPermitCount;
        }

        int currentCount = 1;
        int whileLimit = 0;
        while (true)
        {
            whileLimit++;
            if (whileLimit > 1000)
            {
                return false;
            }

            // Any growable cell of the piece can be picked, so the piece can grow from any side.
            int boardIndex = UnityEngine.Random.Range(0, filledBoard.Count);
            List<HexaDirection> directions = ShuppleList(new List<HexaDirection>() { HexaDirection.U, HexaDirection.D, HexaDirection.LU, HexaDirection.LD, HexaDirection.RU, HexaDirection.RD });
            bool isSuccess = false;

            for (int i = 0; i < directions.Count; i++)
            {
                if (directions[i] == HexaDirection.U)
                {
                    //Up
                    if (filledBoard[boardIndex].y + 1 < mHeight)
                    {
                        if (mCopyBoard[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] == 0)
                        {
                            mCopyBoard[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] = blockIndex;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y + 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == HexaDirection.D)
                {
                    //Down
                    if (filledBoard[boardIndex].y - 1 >= 0)
                    {
                        if (mCopyBoard[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] == 0)
                        {
                            mCopyBoard[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] = blockIndex;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y - 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == HexaDirection.LU)
                {
                    //LeftUp
                    if (filledBoard[boardIndex].x - 1 >= 0)
                    {
                        // For odd columns, LU targets row y + 1 of column x - 1, which does not
                        // exist on the top row. Even columns target row y, which is always in
                        // range.
                        if (filledBoard[boardIndex].x % 2 == 0 || filledBoard[boardIndex].y != mHeight - 1)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y + 1] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y + 1] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y + 1));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.LD)
                {
                    //LeftDown
                    if (filledBoard[boardIndex].x - 1 >= 0)
                    {
                        // LD mirrors LU. Even columns target row y - 1, which is missing on row 0,
                        // and odd columns target row y.
                        if (filledBoard[boardIndex].x % 2 != 0 || filledBoard[boardIndex].y != 0)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y - 1] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y - 1] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y - 1));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.RU)
                {
                    //RightUp
                    if (filledBoard[boardIndex].x + 1 < mWidth)
                    {
                        // RU and RD use the same rows as LU and LD, only in column x + 1.
                        if (filledBoard[boardIndex].x % 2 == 0 || filledBoard[boardIndex].y != mHeight - 1)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y + 1] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y + 1] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y + 1));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.RD)
                {
                    //RightDown
                    if (filledBoard[boardIndex].x + 1 < mWidth)
                    {
                        if (filledBoard[boardIndex].x % 2 != 0 || filledBoard[boardIndex].y != 0)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y - 1] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y - 1] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y - 1));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] == 0)
                                {
                                    mCopyBoard[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] = blockIndex;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                // Only one cell is added per round and it is checked at once, so a piece fails as
                // soon as it splits the empty space, not after it is complete.
                if (isSuccess)
                {
                    currentCount++;
                    if (VacancyGroupHexa(mCopyBoard).Count > mVacancyPermitCount)
                    {
                        return false;
                    }
                    break;
                }
            }

            // A stuck cell is removed from the list, so later picks come only from cells that can
            // still grow.
            if (!isSuccess)
            {
                filledBoard.RemoveAt(boardIndex);
            }

            if (filledBoard.Count == 0)
            {
                return false;
            }

            if (currentCount == count)
            {
                break;
            }
        }

        // With rotation on, a piece may span at most 4 columns and 4 rows. For example, cells in
        // columns 2 to 6 give 6 - 2 = 4 and the piece is refused, while columns 2 to 5 give 3 and
        // pass.
        if (mIsRotate)
        {
            int targetMinX = 9999;
            int targetMaxX = -9999;
            int targetMinY = 9999;
            int targetMaxY = -9999;

            for (int indexX = 0; indexX < mCopyBoard.GetLength(0); ++indexX)
            {
                for (int indexY = 0; indexY < mCopyBoard[indexX].Length; ++indexY)
                {
                    if (mCopyBoard[indexX][indexY] == blockIndex)
                    {
                        targetMinX = Mathf.Min(targetMinX, indexX);
                        targetMaxX = Mathf.Max(targetMaxX, indexX);

                        targetMinY = Mathf.Min(targetMinY, indexY);
                        targetMaxY = Mathf.Max(targetMaxY, indexY);
                    }
                }
            }

            if (targetMaxX - targetMinX >= 4 || targetMaxY - targetMinY >= 4)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Splits the empty cells (value 0) of a board into regions connected by the hexa adjacency,
    /// using a flood fill over a growing list of points. The result replaces mVacancyGroup and is
    /// returned. Clear first empties the list that a previous call returned, so callers must read a
    /// result before calling again.
    /// </summary>
    private List<List<BlockPoint>> VacancyGroupHexa(int[][] source)
    {
        bool[][] isOpen = new bool[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            isOpen[x] = new bool[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                isOpen[x][y] = (source[x][y] != 0) ? false : true;
            }
        }

        mVacancyGroup.Clear();
        mVacancyGroup = new List<List<BlockPoint>>();

        // The board is scanned row by row, and each cell that is still open starts a new region.
        // The points list doubles as the queue: the loop runs until every point added to it has
        // been visited.
        for (int y = 0; y < mHeight; y++)
        {
            for (int x = 0; x < mWidth; x++)
            {
                if (isOpen[x][y])
                {
                    List<BlockPoint> points = new List<BlockPoint>();
                    points.Add(new BlockPoint(x, y));
                    // Cells are closed as soon as they are added, so each empty cell lands in
                    // exactly one region.
                    isOpen[x][y] = false;
                    for (int i = 0; i < points.Count; i++)
                    {
                        //"U"
                        if (points[i].y + 1 < mHeight && isOpen[points[i].x][points[i].y + 1])
                        {
                            isOpen[points[i].x][points[i].y + 1] = false;
                            points.Add(new BlockPoint(points[i].x, points[i].y + 1));
                        }
                        //"D"
                        if (points[i].y - 1 >= 0 && isOpen[points[i].x][points[i].y - 1])
                        {
                            isOpen[points[i].x][points[i].y - 1] = false;
                            points.Add(new BlockPoint(points[i].x, points[i].y - 1));
                        }
                        //"LU"
                        if (points[i].x - 1 >= 0)
                        {
                            // These use the same row rules as GeneratorHexaPartial: odd columns
                            // reach y + 1 in the side columns, and even columns reach y - 1.
                            if (points[i].x % 2 == 0 || points[i].y != mHeight - 1)
                            {
                                if (points[i].x % 2 == 0)
                                {
                                    if (isOpen[points[i].x - 1][points[i].y])
                                    {
                                        isOpen[points[i].x - 1][points[i].y] = false;
                                        points.Add(new BlockPoint(points[i].x - 1, points[i].y));
                                    }
                                }
                                if (points[i].x % 2 != 0)
                                {
                                    if (isOpen[points[i].x - 1][points[i].y + 1])
                                    {
                                        isOpen[points[i].x - 1][points[i].y + 1] = false;
                                        points.Add(new BlockPoint(points[i].x - 1, points[i].y + 1));
                                    }
                                }
                            }
                        }
                        //"LD"
                        if (points[i].x - 1 >= 0)
                        {
                            if (points[i].x % 2 != 0 || points[i].y != 0)
                            {
                                if (points[i].x % 2 == 0)
                                {
                                    if (isOpen[points[i].x - 1][points[i].y - 1])
                                    {
                                        isOpen[points[i].x - 1][points[i].y - 1] = false;
                                        points.Add(new BlockPoint(points[i].x - 1, points[i].y - 1));
                                    }
                                }
                                if (points[i].x % 2 != 0)
                                {
                                    if (isOpen[points[i].x - 1][points[i].y])
                                    {
                                        isOpen[points[i].x - 1][points[i].y] = false;
                                        points.Add(new BlockPoint(points[i].x - 1, points[i].y));
                                    }
                                }
                            }
                        }
                        //"RU"
                        if (points[i].x + 1 < mWidth)
                        {
                            if (points[i].x % 2 == 0 || points[i].y != mHeight - 1)
                            {
                                if (points[i].x % 2 == 0)
                                {
                                    if (isOpen[points[i].x + 1][points[i].y])
                                    {
                                        isOpen[points[i].x + 1][points[i].y] = false;
                                        points.Add(new BlockPoint(points[i].x + 1, points[i].y));
                                    }
                                }
                                if (points[i].x % 2 != 0)
                                {
                                    if (isOpen[points[i].x + 1][points[i].y + 1])
                                    {
                                        isOpen[points[i].x + 1][points[i].y + 1] = false;
                                        points.Add(new BlockPoint(points[i].x + 1, points[i].y + 1));
                                    }
                                }
                            }
                        }
                        //"RD"
                        if (points[i].x + 1 < mWidth)
                        {
                            // RD is the last neighbour checked, so these continue statements only
                            // skip the rest of the RD check. Any check added after RD would be
                            // skipped as well.
                            if (points[i].x % 2 == 0 && points[i].y == 0)
                            {
                                continue;
                            }
                            if (points[i].x % 2 == 0)
                            {
                                if (isOpen[points[i].x + 1][points[i].y - 1])
                                {
                                    isOpen[points[i].x + 1][points[i].y - 1] = false;
                                    points.Add(new BlockPoint(points[i].x + 1, points[i].y - 1));
                                    continue;
                                }
                            }
                            if (points[i].x % 2 != 0)
                            {
                                if (isOpen[points[i].x + 1][points[i].y])
                                {
                                    isOpen[points[i].x + 1][points[i].y] = false;
                                    points.Add(new BlockPoint(points[i].x + 1, points[i].y));
                                }
                            }
                        }
                    }
                    mVacancyGroup.Add(points);
                }
            }
        }
        return mVacancyGroup;
    }
    /// <summary>
    /// Encodes the pieces of mBoard as one byte array per piece, listing each cell as x + y *
    /// mWidth in row order. For example, with mWidth 5 the cell (3, 2) becomes 13. With fakes on,
    /// mFakeCount extra pieces from GeneratorFakeHexa follow the real ones, and each call draws
    /// them anew.
    /// </summary>
    private byte[][] ConvertHexaLevel()
    {
        byte[][] result = new byte[mBlockCount][];
        if (mIsFake)
        {
            result = new byte[mBlockCount + mFakeCount][];
        }
        for (int i = 0; i < mBlockCount; i++)
        {
            List<BlockPoint> rets = new List<BlockPoint>();
            for (int y = 0; y < mHeight; y++)
            {
                for (int x = 0; x < mWidth; x++)
                {
                    if (mBoard[x][y] == i + 1)
                    {
                        rets.Add(new BlockPoint(x, y));
                    }
                }
            }
            result[i] = new byte[rets.Count];
            for (int j = 0; j < rets.Count; j++)
            {
                // The byte cast holds indexes from 0 to 255, which covers boards of up to 256
                // cells.
                result[i][j] = (byte)(rets[j].x + rets[j].y * mWidth);
            }
        }

        if (mIsFake)
        {
            for (int i = mBlockCount; i < mBlockCount + mFakeCount; i++)
            {
                // Each fake piece grows on its own empty board of the level's size, so its cells
                // do not depend on the real pieces.
                int[][] fakeBlock = GeneratorFakeHexa();
                List<BlockPoint> rets = new List<BlockPoint>();
                for (int y = 0; y < mHeight; y++)
                {
                    for (int x = 0; x < mWidth; x++)
                    {
                        if (fakeBlock[x][y] == 1)
                        {
                            rets.Add(new BlockPoint(x, y));
                        }
                    }
                }
                result[i] = new byte[rets.Count];
                for (int j = 0; j < rets.Count; j++)
                {
                    result[i][j] = (byte)(rets[j].x + rets[j].y * mWidth);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Grows a random connected hexa shape with value 1 on a fresh empty board. It uses the same
    /// direction rules as GeneratorHexaPartial but has no vacancy check. Growth stops once the
    /// drawn size is reached, or earlier when no listed cell can grow, in which case the shape
    /// comes out smaller.
    /// </summary>
    private int[][] GeneratorFakeHexa()
    {
        int count = UnityEngine.Random.Range(mMinBlockTile, mMaxBlockTile + 1);

        int[][] board = new int[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            board[x] = new int[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                board[x][y] = 0;
            }
        }
        List<BlockPoint> filledBoard = new List<BlockPoint>();
        // The seed can be any cell of the level's area, because this board is separate from
        // mBoard.
        BlockPoint point = new BlockPoint(UnityEngine.Random.Range(0, mWidth), UnityEngine.Random.Range(0, mHeight));
        filledBoard.Add(point);
        board[point.x][point.y] = 1;

        int currentCount = 1;
        do
        {
            int boardIndex = UnityEngine.Random.Range(0, filledBoard.Count);
            List<HexaDirection> directions = ShuppleList(new List<HexaDirection>() { HexaDirection.U, HexaDirection.D, HexaDirection.LU, HexaDirection.LD, HexaDirection.RU, HexaDirection.RD });
            bool isSuccess = false;

            for (int i = 0; i < directions.Count; i++)
            {
                if (directions[i] == HexaDirection.U)
                {
                    //Up
                    if (filledBoard[boardIndex].y + 1 < mHeight)
                    {
                        if (board[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] == 0)
                        {
                            board[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y + 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == HexaDirection.D)
                {
                    //Down
                    if (filledBoard[boardIndex].y - 1 >= 0)
                    {
                        if (board[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] == 0)
                        {
                            board[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y - 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == HexaDirection.LU)
                {
                    //LeftUp
                    if (filledBoard[boardIndex].x - 1 >= 0)
                    {
                        if (filledBoard[boardIndex].x % 2 == 0 || filledBoard[boardIndex].y != mHeight - 1)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] == 0)
                                {
                                    board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y + 1] == 0)
                                {
                                    board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y + 1] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y + 1));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.LD)
                {
                    //LeftDown
                    if (filledBoard[boardIndex].x - 1 >= 0)
                    {
                        if (filledBoard[boardIndex].x % 2 != 0 || filledBoard[boardIndex].y != 0)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y - 1] == 0)
                                {
                                    board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y - 1] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y - 1));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] == 0)
                                {
                                    board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.RU)
                {
                    //RightUp
                    if (filledBoard[boardIndex].x + 1 < mWidth)
                    {
                        if (filledBoard[boardIndex].x % 2 == 0 || filledBoard[boardIndex].y != mHeight - 1)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] == 0)
                                {
                                    board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y + 1] == 0)
                                {
                                    board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y + 1] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y + 1));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                else if (directions[i] == HexaDirection.RD)
                {
                    //RightDown
                    if (filledBoard[boardIndex].x + 1 < mWidth)
                    {
                        if (filledBoard[boardIndex].x % 2 != 0 || filledBoard[boardIndex].y != 0)
                        {
                            if (filledBoard[boardIndex].x % 2 == 0)
                            {
                                //inline point L
                                if (board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y - 1] == 0)
                                {
                                    board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y - 1] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y - 1));
                                    isSuccess = true;
                                }
                            }
                            if (filledBoard[boardIndex].x % 2 != 0)
                            {
                                //inline point R
                                if (board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] == 0)
                                {
                                    board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] = 1;
                                    filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y));
                                    isSuccess = true;
                                }
                            }
                        }
                    }
                }
                if (isSuccess)
                {
                    currentCount++;
                    break;
                }
            }

            if (!isSuccess)
            {
                filledBoard.RemoveAt(boardIndex);
            }

            if (filledBoard.Count == 0)
            {
                break;
            }

        } while (currentCount != count);
        return board;
    }
    /// <summary>
    /// Packs the current board into a BlockData.Level. It holds the piece arrays from the Convert
    /// method of the current game type, the hinder cells, the size, the flags and the JSON text of
    /// the piece arrays. With rotation on, each piece also gets a random rotateIndex from 0 to 5.
    /// </summary>
    private BlockData.Level ConvertData()
    {
        BlockData.Level level = new BlockData.Level();
        int importBlockCountValue = mBlockCount;
        if (BlockGameMode.gameInt == BlockGameType.HEXA) //hexa
        {
            level.level = ConvertHexaLevel();
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE) //tri
        {
            level.level = ConvertTriLevel();
        }

        // Hinder cells are the cells of mBoard with the value -2.
        level.hinder = ConvertHinder();
        level.width = mWidth;
        level.height = mHeight;
        level.isDouble = mIsDouble;
        level.isRotate = mIsRotate;
        level.isFake = mIsFake;
        level.blockcount = mBlockCount;
        level.isReverse = mIsReverse;
        // data holds the same arrays as level.level, in JSON form.
        level.data = JsonMapper.ToJson(level.level);
        List<byte> index = new List<byte>();
        for(int i = 0;i < level.level.Length; i++)
        {
            index.Add((byte)i);
        }
        // index is a random order of all piece indexes, fakes included. For 4 pieces and 1 fake it
        // could be 3, 0, 4, 1, 2.
        level.index = ShuppleList(index).ToArray();
        if (mIsRotate)
        {
            List<byte> rotateIndex = new List<byte>();
            for (int i = 0; i < level.level.Length; i++)
            {
                rotateIndex.Add((byte)UnityEngine.Random.Range(0, 6));
            }
            level.rotateIndex = rotateIndex.ToArray();
        }
        mBlockCount = importBlockCountValue;
        return level;
    }
    /// <summary>
    /// Lists the -2 cells of mBoard, encoded as x + y * mWidth in row order, like the pieces.
    /// </summary>
    private byte[] ConvertHinder()
    {
        List<BlockPoint> rets = new List<BlockPoint>();
        for (int y = 0; y < mHeight; y++)
        {
            for (int x = 0; x < mWidth; x++)
            {
                if (mBoard[x][y] == -2)
                {
                    rets.Add(new BlockPoint(x, y));
                }
            }
        }
        byte[] result = new byte[rets.Count];
        for (int i = 0; i < rets.Count; i++)
        {
            result[i] = (byte)(rets[i].x + rets[i].y * mWidth);
        }
        return result;
    }
    /// <summary>
    /// Triangle counterpart of ConvertHexaLevel, with fake pieces drawn from GeneratorFakeTri. The
    /// same encoding and byte range apply. ConvertData uses it for triangle levels, and
    /// IsTwoEqualsBlock uses it for every non-hexa mode.
    /// </summary>
    private byte[][] ConvertTriLevel()
    {
        byte[][] result = new byte[mBlockCount][];
        if (mIsFake)
        {
            result = new byte[mBlockCount + mFakeCount][];
        }
        for (int i = 0; i < mBlockCount; i++)
        {
            List<BlockPoint> rets = new List<BlockPoint>();
            for (int y = 0; y < mHeight; y++)
            {
                for (int x = 0; x < mWidth; x++)
                {
                    if (mBoard[x][y] == i + 1)
                    {
                        rets.Add(new BlockPoint(x, y));
                    }
                }
            }
            result[i] = new byte[rets.Count];
            for (int j = 0; j < rets.Count; j++)
            {
                result[i][j] = (byte)(rets[j].x + rets[j].y * mWidth);
            }
        }

        if (mIsFake)
        {
            for (int i = mBlockCount; i < mBlockCount + mFakeCount; i++)
            {
                int[][] fakeBlock = GeneratorFakeTri();
                List<BlockPoint> rets = new List<BlockPoint>();
                for (int y = 0; y < mHeight; y++)
                {
                    for (int x = 0; x < mWidth; x++)
                    {
                        if (fakeBlock[x][y] == 1)
                        {
                            rets.Add(new BlockPoint(x, y));
                        }
                    }
                }
                result[i] = new byte[rets.Count];
                for (int j = 0; j < rets.Count; j++)
                {
                    result[i][j] = (byte)(rets[j].x + rets[j].y * mWidth);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Triangle version of VacancyGroupHexa. It flood-fills the empty cells through the left, right
    /// and one vertical neighbour, then replaces and returns mVacancyGroup.
    /// </summary>
    private List<List<BlockPoint>> VacancyGroup(int[][] source)
    {
        bool[][] isOpen = new bool[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            isOpen[x] = new bool[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                isOpen[x][y] = (source[x][y] != 0) ? false : true;
            }
        }

        mVacancyGroup.Clear();
        mVacancyGroup = new List<List<BlockPoint>>();

        for (int y = 0; y < mHeight; y++)
        {
            for (int x = 0; x < mWidth; x++)
            {
                if (isOpen[x][y])
                {
                    List<BlockPoint> points = new List<BlockPoint>();
                    points.Add(new BlockPoint(x, y));
                    isOpen[x][y] = false;
                    for (int i = 0; i < points.Count; i++)
                    {
                        // The flag is defined the other way round from GetNeighborPoints, and the
                        // branches below are swapped too, so the adjacency matches. With
                        // mIsReverse false, a cell with even x + y reaches y - 1 and one with odd
                        // x + y reaches y + 1.
                        bool isReverseBlock = false;
                        if (!mIsReverse)
                        {
                            isReverseBlock = (points[i].x % 2 == points[i].y % 2) ? false : true;
                        }
                        else
                        {
                            isReverseBlock = (points[i].x % 2 == points[i].y % 2) ? true : false;
                        }

                        if (points[i].y + 1 < mHeight && isReverseBlock)
                        {
                            if (isOpen[points[i].x][points[i].y + 1])
                            {
                                isOpen[points[i].x][points[i].y + 1] = false;
                                points.Add(new BlockPoint(points[i].x, points[i].y + 1));
                            }
                        }
                        if (points[i].y - 1 >= 0 && !isReverseBlock)
                        {
                            if (isOpen[points[i].x][points[i].y - 1])
                            {
                                isOpen[points[i].x][points[i].y - 1] = false;
                                points.Add(new BlockPoint(points[i].x, points[i].y - 1));
                            }
                        }
                        if (points[i].x - 1 >= 0)
                        {
                            if (isOpen[points[i].x - 1][points[i].y])
                            {
                                isOpen[points[i].x - 1][points[i].y] = false;
                                points.Add(new BlockPoint(points[i].x - 1, points[i].y));
                            }
                        }
                        if (points[i].x + 1 < mWidth)
                        {
                            if (isOpen[points[i].x + 1][points[i].y])
                            {
                                isOpen[points[i].x + 1][points[i].y] = false;
                                points.Add(new BlockPoint(points[i].x + 1, points[i].y));
                            }
                        }
                    }
                    mVacancyGroup.Add(points);
                }
            }
        }
        return mVacancyGroup;
    }
    /// <summary>
    /// Triangle counterpart of GeneratorFakeHexa. It grows a random connected shape with value 1 on
    /// a fresh board, trying left, right and the one vertical direction that the cell's parity
    /// allows.
    /// </summary>
    private int[][] GeneratorFakeTri()
    {
        int count = UnityEngine.Random.Range(mMinBlockTile, mMaxBlockTile + 1);

        int[][] board = new int[mWidth][];
        for (int x = 0; x < mWidth; x++)
        {
            board[x] = new int[mHeight];
            for (int y = 0; y < mHeight; y++)
            {
                board[x][y] = 0;
            }
        }
        List<BlockPoint> filledBoard = new List<BlockPoint>();
        BlockPoint point = new BlockPoint(UnityEngine.Random.Range(0, mWidth), UnityEngine.Random.Range(0, mHeight));
        filledBoard.Add(point);
        board[point.x][point.y] = 1;


        int currentCount = 1;
        do
        {
            int boardIndex = UnityEngine.Random.Range(0, filledBoard.Count);
            List<Direction> directions = ShuppleList(new List<Direction>() { Direction.U, Direction.D, Direction.L, Direction.R });
            bool isSuccess = false;

            for (int i = 0; i < directions.Count; i++)
            {
                // Uses the same parity rule as VacancyGroup. A U or D that the cell does not allow
                // falls through every branch, and the next direction is tried.
                bool isReverseBlock = false;
                if (!mIsReverse)
                {
                    isReverseBlock = (filledBoard[boardIndex].x % 2 == filledBoard[boardIndex].y % 2) ? false : true;
                }
                else
                {
                    isReverseBlock = (filledBoard[boardIndex].x % 2 == filledBoard[boardIndex].y % 2) ? true : false;
                }
                if (directions[i] == Direction.U && isReverseBlock)
                {
                    //Up
                    if (filledBoard[boardIndex].y + 1 < mHeight)
                    {
                        if (board[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] == 0)
                        {
                            board[filledBoard[boardIndex].x][filledBoard[boardIndex].y + 1] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y + 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == Direction.D && !isReverseBlock)
                {
                    //Down
                    if (filledBoard[boardIndex].y - 1 >= 0)
                    {
                        if (board[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] == 0)
                        {
                            board[filledBoard[boardIndex].x][filledBoard[boardIndex].y - 1] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x, filledBoard[boardIndex].y - 1));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == Direction.L)
                {
                    //Left
                    if (filledBoard[boardIndex].x - 1 >= 0)
                    {
                        if (board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] == 0)
                        {
                            board[filledBoard[boardIndex].x - 1][filledBoard[boardIndex].y] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x - 1, filledBoard[boardIndex].y));
                            isSuccess = true;
                        }
                    }
                }
                else if (directions[i] == Direction.R)
                {
                    //Right
                    if (filledBoard[boardIndex].x + 1 < mWidth)
                    {
                        if (board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] == 0)
                        {
                            board[filledBoard[boardIndex].x + 1][filledBoard[boardIndex].y] = 1;
                            filledBoard.Add(new BlockPoint(filledBoard[boardIndex].x + 1, filledBoard[boardIndex].y));
                            isSuccess = true;
                        }
                    }
                }
                if (isSuccess)
                {
                    currentCount++;
                    break;
                }
            }

            if (!isSuccess)
            {
                filledBoard.RemoveAt(boardIndex);
            }

            if (filledBoard.Count == 0)
            {
                break;
            }

        } while (currentCount != count);
        return board;
    }
    /// <summary>
    /// Reads the whole package, from the file BlockGlobal.LoadPackage reads. A missing file or empty
    /// content gives an empty list.
    /// </summary>
    private List<BlockData.Level> GetLevels()
    {
        // Only FileNotFoundException is caught. Other failures while reading or deserializing
        // reach the caller.
        try
        {
            string uri = BlockGlobal.PackageUri(packageName);
            JsonData myLevelsData = null;
            if (File.Exists(uri))
            {
                myLevelsData = JsonHelper.Reader(uri);
            }
            if (myLevelsData == null)
            {
                return new List<BlockData.Level>();
            }
            BlockData.Level[] data = BlockData.Json.Deserialize(myLevelsData.ToJson());
            return data.ToList();
        }
        catch (FileNotFoundException e)
        {
            FWDebugUtil.Exception(e, null);
            return new List<BlockData.Level>();
        }
    }
    /// <summary>
    /// Swaps the levels at index1 and index2, renumbers every level by its position and rewrites
    /// the file. For example, levels A, B, C with indexes 0 and 2 become C, B, A, numbered 0 to 2.
    /// </summary>
    public void SwitchLevel(string pkgName, int index1, int index2)
    {
        packageName = pkgName;
        List<BlockData.Level> _levels = new List<BlockData.Level>();
        List<BlockData.Level> oldLevels = GetLevels();
        for (int i = 0; i < oldLevels.Count; i++)
        {
            if(i == index1)
            {
                _levels.Add(oldLevels[index2]);
            }
            else if(i == index2)
            {
                _levels.Add(oldLevels[index1]);
            }
            else
            {
                _levels.Add(oldLevels[i]);
            }
        }
        for (int i = 0; i < _levels.Count; i++)
        {
            // After any edit, num matches the level's position; every writer here repeats this
            // renumbering.
            _levels[i].num = i;
        }
        // The output path joins the package folder, the package name and the _package.json suffix.
        ConcatArray[0] = BlockGameUri;
        ConcatArray[1] = packageName;
        ConcatArray[2] = "_package.json";
        string uri = string.Concat(ConcatArray);
        string json = JsonHelper.Serialize(_levels, true);
        // The whole file is replaced and written as UTF-8.
        File.WriteAllText(uri,json, Encoding.UTF8);
    }
    /// <summary>
    /// Removes the level at index and renumbers the rest. An index outside the list removes
    /// nothing, but the file is still rewritten.
    /// </summary>
    public void Delete(string pkgName, int index)
    {
        packageName = pkgName;
        List<BlockData.Level> _levels = new List<BlockData.Level>();
        List<BlockData.Level> oldLevels = GetLevels();
        for (int i = 0; i < oldLevels.Count; i++)
        {
            if (i != index)
            {
                _levels.Add(oldLevels[i]);
            }
        }
        for(int i = 0; i < _levels.Count; i++)
        {
            _levels[i].num = i;
        }
        ConcatArray[0] = BlockGameUri;
        ConcatArray[1] = packageName;
        ConcatArray[2] = "_package.json";
        string uri = string.Concat(ConcatArray);
        string json = JsonHelper.Serialize(_levels, true);
        File.WriteAllText(uri, json, Encoding.UTF8);
    }
    /// <summary>
    /// Reshuffles the stored piece order of one level and rewrites the package. rotateIndex is
    /// redrawn only when this instance's mIsRotate is set. That flag comes from the last generation
    /// call on this instance (false on a new one), not from the stored level.
    /// </summary>
    public void ShuppleIndex(string pkgName,int index)
    {
        packageName = pkgName;
        List<BlockData.Level> _levels = GetLevels();
        List<byte> indexs = new List<byte>();
        for (int i = 0; i < _levels[index].index.Length; i++)
        {
            indexs.Add(_levels[index].index[i]);
        }
        // ShuppleList empties indexs and returns the new order, which holds the same values.
        _levels[index].index = ShuppleList(indexs).ToArray();
        if (mIsRotate)
        {
            List<byte> rotateIndex = new List<byte>();
            for (int i = 0; i < _levels[index].level.Length; i++)
            {
                rotateIndex.Add((byte)UnityEngine.Random.Range(0, 6));
            }
            _levels[index].rotateIndex = rotateIndex.ToArray();
        }
        ConcatArray[0] = BlockGameUri;
        ConcatArray[1] = packageName;
        ConcatArray[2] = "_package.json";
        string uri = string.Concat(ConcatArray);
        string json = JsonHelper.Serialize(_levels, true);
        File.WriteAllText(uri, json, Encoding.UTF8);
    }
    /// <summary>
    /// Merges mGeneratorLevels into the stored package and rewrites it. In update mode they
    /// overwrite the entries from index onward. Otherwise an index of -1 appends them, and any
    /// other index inserts each one at that same position, which reverses their order. For example,
    /// A, B, C inserted at 2 end up as C, B, A in positions 2, 3 and 4.
    /// </summary>
    private void Save(int index)
    {
        List<BlockData.Level> _levels = GetLevels();

        if (mIsUpdate)
        {
            for (int j = 0; j < mGeneratorLevels.Count; j++)
            {
                // Update mode needs entries index through index + count - 1 to exist already.
                _levels[index + j] = mGeneratorLevels[j];
            }
        }
        else
        {
            if (index == -1)
            {
                for (int j = 0; j < mGeneratorLevels.Count; j++)
                {
                    _levels.Add(mGeneratorLevels[j]);
                }
            }
            else
            {
                for (int j = 0; j < mGeneratorLevels.Count; j++)
                {
                    _levels.Insert(index, mGeneratorLevels[j]);
                }
            }
        }

        for (int i = 0; i < _levels.Count; i++)
        {
            _levels[i].num = i;
        }

        ConcatArray[0] = BlockGameUri;
        ConcatArray[1] = packageName;
        ConcatArray[2] = "_package.json";
        string uri = string.Concat(ConcatArray);
        string json = JsonHelper.Serialize(_levels, true);
        File.WriteAllText(uri, json, Encoding.UTF8);
    }
    /// <summary>
    /// Stores one level as a JSON array in the static clipboard, replacing whatever was there.
    /// </summary>
    public static void CopyToJsonInfo(BlockData.Level level)
    {
        List<BlockData.Level> Info = new List<BlockData.Level>();
        Info.Add(level);
        JsonLevelInfo = JsonHelper.Serialize(Info, true);
    }
    /// <summary>
    /// Returns a new level parsed from the clipboard, or null when nothing has been copied. Changes
    /// to the returned level do not alter the clipboard.
    /// </summary>
    public static BlockData.Level ReadFromJsonInfo()
    {
        if (string.IsNullOrEmpty(JsonLevelInfo))
        {
            return null;
        }
        BlockData.Level[] levels = BlockData.Json.Deserialize(JsonLevelInfo);
        return levels[0];
    }
    /// <summary>
    /// Builds the package pkgName from levels picked out of other packages and overwrites its file.
    /// porting is a comma-separated list of name_index entries. For example, a_2,b_0 takes level 2
    /// of package a, then level 0 of package b, numbered 0 and 1.
    /// </summary>
    public void Porting(string pkgName, string porting)
    {
        packageName = pkgName;
        string[] ports = porting.Split(',');
        List<BlockData.Level> _levels = new List<BlockData.Level>();
        for (int i = 0; i < ports.Length; i++)
        {
            try
            {
                string[] mPort = ports[i].Split('_');
                string portUri = BlockGlobal.PackageUri(mPort[0]);
                // Each entry re-reads its package file, even when several entries name the same
                // package.
                JsonData myLevelsData = JsonHelper.Reader(portUri);
                if (myLevelsData != null)
                {
                    BlockData.Level[] levels = BlockData.Json.Deserialize(myLevelsData.ToJson());
                    _levels.Add(levels[Convert.ToInt32(mPort[1])]);
                }

            }
            catch (FileNotFoundException e)
            {
                // A FileNotFoundException is logged and that entry is skipped. Other errors, such
                // as an index that is not a number, are not caught here.
                FWDebugUtil.Exception(e, null);
            }

        }

        for (int i = 0; i < _levels.Count; i++)
        {
            _levels[i].num = i;
        }
        ConcatArray[0] = BlockGameUri;
        ConcatArray[1] = packageName;
        ConcatArray[2] = "_package.json";
        string uri = string.Concat(ConcatArray);
        string json = JsonHelper.Serialize(_levels, true);
        File.WriteAllText(uri, json, Encoding.UTF8);
    }
}
