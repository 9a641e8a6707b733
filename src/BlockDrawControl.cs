/*
 * Runs the board of a level editor. It lays out a grid of background cells, lets taps place or
 * remove tiles and obstacles, grows random connected shapes, loads saved levels, and exports the
 * current shape as a jagged int array. Every edit goes through mEditInfo, the shared list of
 * placed cells with their grid points and spawned objects. Most edits end by sending the tile
 * count as a UI event. Grid geometry (PuzzleToWorld, WorldToPuzzle, Contains, width, height, zoom)
 * comes from BlocksFooter.footer.defaultFooter. When the sticker's stretch callback runs
 * DoSticker, it first sizes the touch widget and then builds the background grid.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class BlockDrawControl : MonoBehaviour
{
    /// <summary>
    /// Last result of GetBoard, indexed [x][y] relative to the placed cells' lower bounds: 0 is a
    /// tile, -2 an obstacle, -1 an empty cell.
    /// </summary>
    internal int[][] mBoardArray;

    public GameObject bottomPosition; // 下方錨點
    public GameObject topPosition; // 上方錨點

    public GameObject defaultBoard; // 自訂格子預製物件
    public GameObject editorBoard; // 自訂格子預製物件
    public GameObject Container;

    #region Boards= int[][] mBoardArray;

    /// <summary>
    /// Column and row counts of mBoardArray, set by GetBoard.
    /// </summary>
    internal int mWidth;
    internal int mHeight;

    #endregion

    // 放置的任意格子
    internal bool mIsHinder = false;

    /// <summary>
    /// Background cells built by DefaultBoardMake. ReSet and DeleteIndex leave them in place.
    /// </summary>
    internal System.Collections.Generic.List<BlockBoard> mDefaultBoards = new System.Collections.Generic.List<BlockBoard>();
    /// <summary>
    /// Placed tiles and obstacles. The tap handlers delete any entry at a point before adding one
    /// there, and random growth only picks points with no entry, so these paths keep at most one
    /// entry per point.
    /// </summary>
    internal System.Collections.Generic.List<EditInfo> mEditInfo = new System.Collections.Generic.List<EditInfo>();

    /// <summary>
    /// One placed cell: a tile held in mBoard, or an obstacle held in mHinder when mIsHinder is
    /// true.
    /// </summary>
    internal class EditInfo
    {
        internal bool mIsHinder;
        internal BlockBoard mBoard;
        internal BlockHinder mHinder;
        internal BlockPoint point = BlockPoint.Empty;
    }

    internal BlockPoint point = new BlockPoint();

    [System.NonSerialized]
    private BoxCollider mCollider;
    [System.NonSerialized]
    private StretchedSticker mSticker;
    [System.NonSerialized]
    private Transform mTrans;

    [System.NonSerialized]
    private UIWidget mDragControl;
    private bool mIsDragging;
    private bool mPressed;
    /// <summary>
    /// -100 means no drag touch is recorded. OnDragStart stores the first touch ID, and a release
    /// in OnPress sets it back.
    /// </summary>
    private int mDragID = -100;

    /// <summary>
    /// 初始化
    /// </summary>
    private void Awake()
    {
        mTrans = transform;
        mCollider = GCOptimize.X_GetComponent<BoxCollider>(gameObject);
        mDragControl = GCOptimize.X_GetComponent<UIWidget>(this);

        if (Container != null)
        {
            mSticker = GCOptimize.X_GetComponent<StretchedSticker>(Container);
            if (mSticker != null)
            {
                // DoSticker is registered only when Container has a StretchedSticker. Without one,
                // no widget sizing or background grid is done from here.
                mSticker.AddOnStretched(DoSticker, mSticker.runOnlyOnce);
            }
        }
    }

    /// <summary>
    /// 拉伸調整位置&移動器大小
    /// </summary>
    private void DoSticker()
    {
        // Looks up the sticker again in case Awake ran before it was available.
        if (mSticker == null)
        {
            mSticker = Container == null ? null : GCOptimize.X_GetComponent<StretchedSticker>(Container);
        }

        // Widget width is 8 plus the sticker's raw width times the container's x scale. For
        // example, raw width 600 at scale 1 gives 608. Without a container or sticker the method
        // returns here, so nothing is resized and no background grid is made.
        int RAW_SIZE = 2;

        if (Container != null && mSticker != null)
        {
            Vector3 scale = Container.transform.localScale;
            float rawWidth = mSticker.rawWidth;
            RAW_SIZE = 8 + Mathf.RoundToInt(rawWidth * scale.x);
        }
        else return;

        if (mDragControl != null)
        {
            Vector3 topPos = topPosition.transform.localPosition;
            Vector3 bottomPos = bottomPosition.transform.localPosition;

            // The widget is centred between the anchors. For example, top y 400 and bottom y -300
            // give a height of 700 and a y of 400 - 350 = 50. In HEXA mode the footer's Offset is
            // then subtracted from y.
            int tempHeigh = Mathf.CeilToInt(topPos.y - bottomPos.y);

            int tempY = Mathf.CeilToInt(topPos.y) - (tempHeigh / 2);

            if (BlockGameMode.gameInt == BlockGameType.HEXA)
            {
                tempY -= BlocksFooter.footer.defaultFooter.Offset;
            }

            // An odd y or height is rounded up to the next even value. For example, 701 becomes
            // 702, and -3 becomes -2.
            if ((tempY & 1) == 1)
            {
                tempY++;
            }

            if ((tempHeigh & 1) == 1)
            {
                tempHeigh++;
            }

            mTrans.localPosition = new Vector3(topPos.x, tempY, topPos.z);

            // With autoResizeBoxCollider set, the box collider follows the width and height set
            // next, so taps register over the whole sized area.
            mDragControl.autoResizeBoxCollider = true;
            mDragControl.width = RAW_SIZE;
            mDragControl.height = tempHeigh;
        }

        // The background grid is built only after the widget has been placed, each time DoSticker
        // gets past the early return.
        DefaultBoardMake();
    }

    /// <summary>
    /// 初始化
    /// </summary>
    private void Start()
    {
    }

    /// <summary>
    /// 產生預設格子
    /// </summary>
    private void DefaultBoardMake()
    {
        // Makes one background cell per grid point at its world position, scaled by zoom. Cells
        // alternate in a checker pattern: (0,0) is dark, (1,0) light and (1,1) dark.
        for (int x = 0; x < BlocksFooter.footer.defaultFooter.width; ++x)
        {
            for (int y = 0; y < BlocksFooter.footer.defaultFooter.height; ++y)
            {
                Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(x, y);
                pos.z = 0f;

                BlockBoard newBoard = BlockBoard.Create(defaultBoard);
                newBoard.name = "BlockBoard";
                newBoard.transform.localPosition = pos;
                newBoard.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;

                bool isDark = ((x + y) % 2 == 0);
                newBoard.SetData(isDark, false);
                mDefaultBoards.Add(newBoard);
            }
        }
    }

    /// <summary>
    /// 移除指定的點
    /// </summary>
    /// <param name="index"></param>
    private void DeleteIndex(int index)
    {
        // Recycles whichever of the tile or obstacle object exists, then removes the entry, which
        // shifts later indices down by one.
        if (mEditInfo[index].mBoard != null)
        {
            mEditInfo[index].mBoard.gameObject.GreenRecycle();
        }

        if (mEditInfo[index].mHinder != null)
        {
            mEditInfo[index].mHinder.gameObject.GreenRecycle();
        }

        mEditInfo.RemoveAt(index);
        UpdateCurrentTileCount();
    }

    /// <summary>
    /// 設置隨機格子
    /// </summary>
    public void SetRandomBoard(int min, int max, int blockcount)
    {
        //先清掉
        ReSet();

        //決定要生出多少塊
        int nCount = Random.Range(min * blockcount, max * blockcount + 1);
        // Besides the centre tile, the grid has room for width * height - 1 more.
        nCount = Mathf.Min(nCount, BlocksFooter.footer.defaultFooter.width * BlocksFooter.footer.defaultFooter.height - 1);

        // Random.Range with ints excludes its upper bound, so the +1 makes max inclusive. For
        // example, min 2, max 3 and blockcount 4 give 8 to 12 extra cells, capped at width *
        // height - 1. Growth starts from the middle point, which is (3,4) on a 7 by 9 grid.
        int startX = BlocksFooter.footer.defaultFooter.width / 2;
        int startY = BlocksFooter.footer.defaultFooter.height / 2;

        //中心創(0,0)
        SetRandomOneBoard(new BlockPoint(startX, startY));

        // Game types other than HEXA and TRIANGLE get only the centre tile.
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            for (int i = 0; i < nCount; ++i)
            {
                // Grows the shape from a random existing tile, so the result always stays
                // connected. When the picked tile has no free neighbour, the iteration is retried.
                int randomBoard = Random.Range(0, mEditInfo.Count);

                //找出鄰居空位有哪些
                var points = GetHexaNeighborPoints(mEditInfo[randomBoard].point);
                if (points.Count > 0)
                {
                    SetRandomOneBoard(points[Random.Range(0, points.Count)]);
                }
                else
                {
                    // Decrementing i repeats this step, so the loop ends only after nCount cells
                    // have been added.
                    --i;
                }
            }
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            // Triangle growth offers left, right and one vertical neighbour, depending on which
            // way the picked cell points.
            for (int i = 0; i < nCount; ++i)
            {
                int randomBoard = Random.Range(0, mEditInfo.Count);

                //找出鄰居空位有哪些
                var points = GetNeighborPoints(mEditInfo[randomBoard].point);
                if (points.Count > 0)
                {
                    SetRandomOneBoard(points[Random.Range(0, points.Count)]);
                }
                else
                {
                    --i;
                }
            }
        }
        // SetRandomOneBoard does not report, so the count is sent once here after all cells are
        // placed.
        UpdateCurrentTileCount();
    }

    /// <summary>
    /// 產生一個格子，回傳座標值
    /// </summary>
    private void SetRandomOneBoard(BlockPoint point)
    {
        // The orientation flag is computed only in TRIANGLE mode. Every other mode passes false.
        bool ReversTriangle = false;

        if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
            ReversTriangle = ((point.x + point.y) % 2 == 0); // 取得是否為顛倒色格子

        Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(point.x, point.y);
        pos.z = 0;

        // Random cells use the editor prefab, not defaultBoard, so ReSet can remove them through
        // mEditInfo.
        BlockBoard newBoard = BlockBoard.Create(editorBoard);
        newBoard.transform.localPosition = pos;
        newBoard.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;
        newBoard.SetData(ReversTriangle, true);
        newBoard.name = "EditBoard";

        //保存下來 之後要整理
        EditInfo info = new EditInfo();
        info.point = point;
        info.mIsHinder = false;
        info.mBoard = newBoard;
        mEditInfo.Add(info);
    }

    /// <summary>
    /// 找尋周圍座標
    /// </summary>
    /// <param name="point"></param>
    /// <returns></returns>
    private System.Collections.Generic.List<BlockPoint> GetHexaNeighborPoints(BlockPoint point)
    {
        // Collects free, in-grid hexagon neighbours. Each check sets the static
        // EditInfoFinder.point and then uses CompareTo as the FindIndex predicate, so the point
        // must be set before each search.
        var listPoints = new System.Collections.Generic.List<BlockPoint>();

        // Odd columns reach side neighbours in rows y and y+1, and even columns reach rows y-1 and
        // y. For example, (3,2) gives (3,3), (3,1), (2,3), (2,2), (4,3) and (4,2), while (2,2)
        // gives (2,3), (2,1), (1,1), (1,2), (3,2) and (3,1).
        bool evenColumn = (point.x % 2 == 0);

        //正上
        EditInfoFinder.point = new BlockPoint(point.x, point.y + 1);
        if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x, point.y + 1));
            }
        }

        //正下
        EditInfoFinder.point = new BlockPoint(point.x, point.y - 1);

        // Only the lower bound is checked, because this move lowers y and keeps x within the grid.
        if (point.y - 1 >= 0)
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x, point.y - 1));
            }
        }

        if (!evenColumn)
        {
            EditInfoFinder.point = new BlockPoint(point.x - 1, point.y + 1);

            //左上
            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x - 1, point.y + 1));
                }
            }

            //左邊
            EditInfoFinder.point = new BlockPoint(point.x - 1, point.y);

            // Only x is checked, because this move lowers x and keeps y unchanged.
            if (point.x - 1 >= 0)
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x - 1, point.y));
                }
            }

            EditInfoFinder.point = new BlockPoint(point.x + 1, point.y + 1);

            //右上
            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x + 1, point.y + 1));
                }
            }

            //右下
            EditInfoFinder.point = new BlockPoint(point.x + 1, point.y);

            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x + 1, point.y));
                }
            }
        }
        else
        {
            EditInfoFinder.point = new BlockPoint(point.x - 1, point.y - 1);

            //左下
            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x - 1, point.y - 1));
                }
            }

            //左邊
            EditInfoFinder.point = new BlockPoint(point.x - 1, point.y);

            if (point.x - 1 >= 0)
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x - 1, point.y));
                }
            }

            EditInfoFinder.point = new BlockPoint(point.x + 1, point.y);

            //右邊
            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x + 1, point.y));
                }
            }

            //右下
            EditInfoFinder.point = new BlockPoint(point.x + 1, point.y - 1);

            if (BlocksFooter.footer.defaultFooter.Contains(EditInfoFinder.point))
            {
                if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
                {
                    listPoints.Add(new BlockPoint(point.x + 1, point.y - 1));
                }
            }
        }

        return listPoints;
    }

    /// <summary>
    /// Triangle neighbours share an edge. Left and right are always candidates. A cell with odd x+y
    /// also has the cell above it, and a cell with even x+y has the one below. For example, (2,2)
    /// gives (2,1), (3,2) and (1,2). Bounds are checked directly against width and height.
    /// </summary>
    private System.Collections.Generic.List<BlockPoint> GetNeighborPoints(BlockPoint point)
    {
        var listPoints = new System.Collections.Generic.List<BlockPoint>();

        bool ReversTriangle = ((point.x + point.y) % 2 == 0);

        EditInfoFinder.point = new BlockPoint(point.x, point.y + 1);

        //正上
        if (!ReversTriangle && point.y + 1 < BlocksFooter.footer.defaultFooter.height)
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x, point.y + 1));
            }
        }

        //正下
        EditInfoFinder.point = new BlockPoint(point.x, point.y - 1);

        if (ReversTriangle && point.y - 1 >= 0)
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x, point.y - 1));
            }
        }

        EditInfoFinder.point = new BlockPoint(point.x + 1, point.y);

        //右邊
        if (point.x + 1 < BlocksFooter.footer.defaultFooter.width)
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x + 1, point.y));
            }
        }

        EditInfoFinder.point = new BlockPoint(point.x - 1, point.y);

        //左邊
        if (point.x - 1 >= 0)
        {
            if (mEditInfo.FindIndex(EditInfoFinder.CompareTo) < 0)
            {
                listPoints.Add(new BlockPoint(point.x - 1, point.y));
            }
        }

        return listPoints;
    }

    /// <summary>
    /// 獲得當前格子座標
    /// </summary>
    /// <returns></returns>
    public int[][] GetBoard()
    {
        // Works on copies so that the half-row shift below never moves the live tiles. With no
        // placed tiles, the board is the one empty cell at 0, 0.
        System.Collections.Generic.List<EditInfo> tmpList = new System.Collections.Generic.List<EditInfo>();

        //複製一份
        for (int i = 0; i < mEditInfo.Count; ++i)
        {
            tmpList.Add(new EditInfo() { point = new BlockPoint(mEditInfo[i].point.x, mEditInfo[i].point.y), mIsHinder = mEditInfo[i].mIsHinder });
        }

        // Sentinel bounds that the first cell replaces.
        int minX = 9999;
        int maxX = -9999;

        int minY = 9999;
        int maxY = -9999;
        //整理上下左右座標
        for (int i = 0; i < mEditInfo.Count; ++i)
        {
            if (mEditInfo[i].point.x < minX) minX = mEditInfo[i].point.x;
            if (mEditInfo[i].point.x > maxX) maxX = mEditInfo[i].point.x;

            if (mEditInfo[i].point.y < minY) minY = mEditInfo[i].point.y;
            if (mEditInfo[i].point.y > maxY) maxY = mEditInfo[i].point.y;
        }
        // With no cells, the sentinels would give negative sizes, so all bounds become 0.
        if (mEditInfo.Count == 0)
        {
            minX = maxX = minY = maxY = 0;
        }

        //取得整張圖的左上排底座標
        Vector3 firstPos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(minX, 0);
        // Compares the world y of column minX and column minX+1 at row 0. If the leftmost column
        // sits higher, every odd column in the copy moves up a row, so offset columns line up in
        // array rows. For example, with minX 1 the point (1,2) becomes (1,3). The bounds are then
        // recomputed from the copy.
        Vector3 secondPos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(minX + 1, 0);

        //判斷最左邊的格子是不是顛倒色 以方便後面整個平移
        if (firstPos.y > secondPos.y)
        {
            for (int i = 0; i < tmpList.Count; ++i)
            {
                if (tmpList[i].point.x % 2 != 0)
                {
                    tmpList[i].point = new BlockPoint(tmpList[i].point.x, tmpList[i].point.y + 1);
                }
            }

            minX = 9999;
            maxX = -9999;

            minY = 9999;
            maxY = -9999;
            //整理上下左右座標
            for (int i = 0; i < tmpList.Count; ++i)
            {
                if (tmpList[i].point.x < minX) minX = tmpList[i].point.x;
                if (tmpList[i].point.x > maxX) maxX = tmpList[i].point.x;

                if (tmpList[i].point.y < minY) minY = tmpList[i].point.y;
                if (tmpList[i].point.y > maxY) maxY = tmpList[i].point.y;
            }
        }

        // For example, x from 2 to 4 and y from 1 to 3 give a 3 by 3 array, where cell [0][0]
        // stands for point (2,1).
        mWidth = maxX - minX + 1;
        mHeight = maxY - minY + 1;
        mBoardArray = new int[mWidth][];
        for (int x = 0; x < mWidth; ++x)
        {
            mBoardArray[x] = new int[mHeight];

            for (int y = 0; y < mHeight; ++y)
            {
                EditInfoFinder.point = new BlockPoint(x + minX, y + minY);

                // The lookup uses the shifted copy, not mEditInfo, so the shift above decides
                // which array cell each point fills.
                int Founded = tmpList.FindIndex(EditInfoFinder.CompareTo);
                if (Founded >= 0 && !tmpList[Founded].mIsHinder)
                {
                    mBoardArray[x][y] = 0;
                }
                else if (Founded >= 0 && tmpList[Founded].mIsHinder)
                {
                    mBoardArray[x][y] = -2;
                }
                else
                {
                    mBoardArray[x][y] = -1;
                }
            }
        }

        return mBoardArray;
    }

    /// <summary>
    /// 左下角格子是否為顛倒排列
    /// </summary>
    /// <returns></returns>
    public bool IsReverse()
    {
        // The minimum x and minimum y can come from different cells. For example, (1,3) and (2,2)
        // give 1 + 2 = 3, which is odd, so the result is true. With no cells both stay 9999, the
        // sum 19998 is even, and the result is false.
        int minX = 9999;
        int minY = 9999;
        //整理上下左右座標
        for (int i = 0; i < mEditInfo.Count; ++i)
        {
            if (mEditInfo[i].point.x < minX) minX = mEditInfo[i].point.x;
            if (mEditInfo[i].point.y < minY) minY = mEditInfo[i].point.y;
        }

        return ((minX + minY) % 2 != 0);
    }

    /// <summary>
    /// 移除所有非預設的格子
    /// </summary>
    public void ReSet()
    {
        // Clears the placed tiles and obstacles only, and does not send the tile count.
        // SetRandomBoard and LoadLevelDraw send it themselves afterwards.
        for (int i = 0; i < mEditInfo.Count; ++i)
        {
            if (mEditInfo[i].mBoard != null)
            {
                mEditInfo[i].mBoard.gameObject.GreenRecycle();
            }

            if (mEditInfo[i].mHinder != null)
            {
                mEditInfo[i].mHinder.gameObject.GreenRecycle();
            }
        }
        mEditInfo.Clear();
    }

    /// <summary>
    /// 檢查拖曳
    /// </summary>
    private void OnPress(bool isPressed)
    {
        // Acts once per press until release. Touch ID -2 places an obstacle, -1 toggles a tile,
        // and any other ID is ignored.
        if (isPressed)
        {
            if (!mPressed)
            {
                mPressed = true;
                Vector3 pos = TouchPointToLocal();

                if (UICamera.currentTouchID == -2)
                {
                    BlockHinderEditInfo(pos);
                }
                else if (UICamera.currentTouchID == -1)
                {
                    BlockCustomEditInfo(pos);
                }
            }
        }
        else if (mPressed)
        {
            mPressed = false;
            mDragID = -100;
        }
        // Any press or release clears the dragging flag.
        mIsDragging = false;
    }

    /// <summary>
    /// 檢查拖曳
    /// </summary>
    private void OnDragStart()
    {
        if (!enabled || !mPressed)
            return;

        // The first touch to start dragging becomes the only one that OnDrag and OnDragEnd respond
        // to.
        if (mDragID == -100) mDragID = UICamera.currentTouchID;

        if (!mIsDragging)
        {
            mIsDragging = true;
        }
    }

    /// <summary>
    /// 檢查拖曳
    /// </summary>
    private void OnDrag(Vector2 delta)
    {
        if (!enabled || mDragID != UICamera.currentTouchID)
            return;

        // BasedOnDelta makes NGUI judge from how far the touch moved whether the release still
        // counts as a click.
        UICamera.currentTouch.clickNotification = UICamera.ClickNotification.BasedOnDelta;
    }

    /// <summary>
    /// 檢查拖曳
    /// </summary>
    protected virtual void OnDragEnd()
    {
        if (!enabled || mDragID != UICamera.currentTouchID)
            return;

        // StopDragging ignores the hovered object passed in and only clears the flag.
        StopDragging(UICamera.hoveredObject);
    }

    /// <summary>
    /// 檢查拖曳
    /// </summary>
    public void StopDragging(GameObject go = null)
    {
        if (mIsDragging)
        {
            mIsDragging = false;
        }
    }

    /// <summary>
    /// 換算實際座標
    /// </summary>
    private Vector3 TouchPointToLocal()
    {
        // Maps the touch position into the board's local space. It removes half the portrait
        // cutoff from x, scales by pixelSize, then subtracts the board position plus an offset of
        // half the raw width and the full raw height. For example, touch (500,300), cutoff 0,
        // pixelSize 1, board at (0,50) and raw size 600 by 800 give (500,300) - (300,850) =
        // (200,-550).
        Vector2 offset = Vector2.zero;

        if (mSticker != null)
        {
            offset.x = mSticker.rawWidth / 2;
            offset.y = mSticker.rawHeight;
        }

        Vector2 trans = mTrans.localPosition;
        Vector2 position = trans + offset;

        //座標轉換
        float pixelSize = mSticker.pixelSize;

        Vector2 divideOffset = new Vector2(M5UI2DParent.PORTRAIT_CUTOFF / 2, 0);

        return (UICamera.currentTouch.pos - divideOffset) * pixelSize - position;
    }

    private void BlockHinderEditInfo(Vector3 touchPos)
    {
        // The existing entry is looked up before the bounds check, and the early return below
        // skips it for points outside the grid.
        BlockPoint pointOut = BlocksFooter.footer.defaultFooter.WorldToPuzzle(touchPos);
        EditInfoFinder.point = pointOut;

        int Founded = mEditInfo.FindIndex(EditInfoFinder.CompareTo);

        // As with tiles, a tap outside the grid places nothing.
        if (!BlocksFooter.footer.defaultFooter.Contains(pointOut)) return;

        // Tapping an obstacle with the obstacle button does nothing. Tapping a tile replaces it
        // with an obstacle.
        if (mEditInfo.Count > 0 && Founded >= 0)
        {
            if (mEditInfo[Founded].mIsHinder)
            {
                return;
            }
            else
            {
                DeleteIndex(Founded);
            }
        }

        // The obstacle is always added here: on an empty cell, or after the tile there was
        // deleted.
        Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(pointOut.x, pointOut.y);
        pos.z = 0;

        BlockHinder newHinder = BlockHinder.Create(editorBoard);
        newHinder.transform.localPosition = pos;
        newHinder.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;
        newHinder.name = "EditHinder";

        // The orientation flag comes from x+y parity in every game mode, unlike SetRandomOneBoard.
        bool ReversTriangle = ((pointOut.x + pointOut.y) % 2 == 0); // 取得是否為顛倒色格子
        newHinder.SetData(ReversTriangle);

        EditInfo info = new EditInfo();
        info.point = pointOut;
        info.mIsHinder = true;
        info.mHinder = newHinder;
        mEditInfo.Add(info);
        UpdateCurrentTileCount();
    }

    private void BlockCustomEditInfo(Vector3 touchPos)
    {
        BlockPoint pointOut = BlocksFooter.footer.defaultFooter.WorldToPuzzle(touchPos);
        EditInfoFinder.point = pointOut;

        int Founded = mEditInfo.FindIndex(EditInfoFinder.CompareTo);

        // Returns for any point outside the grid, the same test as Contains, written out.
        if (pointOut.x > BlocksFooter.footer.defaultFooter.width - 1 ||
            pointOut.x < 0 ||
            pointOut.y > BlocksFooter.footer.defaultFooter.height - 1 ||
            pointOut.y < 0) return;

        // Toggle rules: tapping a tile removes it, tapping an obstacle replaces it with a tile,
        // and tapping an empty cell adds a tile.
        bool isOldHinder = false;
        if (mEditInfo.Count > 0 && Founded >= 0)
        {
            isOldHinder = mEditInfo[Founded].mIsHinder;
            DeleteIndex(Founded);
        }

        if (Founded >= 0 && !isOldHinder) return;

        bool ReversTriangle = ((pointOut.x + pointOut.y) % 2 == 0); // 取得是否為顛倒色格子

        Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(pointOut.x, pointOut.y);
        pos.z = 0;

        BlockBoard newBoard = BlockBoard.Create(editorBoard);
        newBoard.transform.localPosition = pos;
        newBoard.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;
        newBoard.SetData(ReversTriangle, true);
        newBoard.name = "EditBoard";

        EditInfo info = new EditInfo();
        info.point = pointOut;
        info.mIsHinder = false;
        info.mBoard = newBoard;
        mEditInfo.Add(info);

        UpdateCurrentTileCount();
    }

    public void LoadLevelDraw(BlockData.Level loadLevelDraw)
    {
        ReSet();

        // A temporary footer with the saved width and height only turns stored indices into
        // points. World positions still come from the shared footer. In other game modes the
        // method returns after ReSet without sending a tile count.
        BlockFooter footer = null;
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            footer = new HexaFooter();
        }
        else if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            footer = new TriangleFooter();
        }

        if (footer == null) return;

        footer.width = loadLevelDraw.width;
        footer.height = loadLevelDraw.height;

        // The first blockcount entries of level each hold an array of cell indices, and every
        // index becomes a tile.
        for (int level = 0; level < loadLevelDraw.blockcount; ++level)
        {
            for (int s = 0; s < loadLevelDraw.level[level].Length; ++s)
            {
                BlockPoint tmp = footer.IndexToPuzzle(loadLevelDraw.level[level][s]);

                // A reversed level shifts every tile and obstacle one column to the right.
                if (loadLevelDraw.isReverse)
                {
                    tmp.x++;
                }

                // Orientation follows x+y parity after the shift.
                var ReversTriangle = ((tmp.x + tmp.y) % 2 == 0);

                Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(tmp.x, tmp.y);
                pos.z = 0;

                BlockBoard newBoard = BlockBoard.Create(editorBoard);
                newBoard.transform.localPosition = pos;
                newBoard.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;
                newBoard.SetData(ReversTriangle, true);
                newBoard.name = "EditBoard";

                //保存下來 之後要整理
                EditInfo info = new EditInfo();
                info.point = tmp;
                info.mIsHinder = false;
                info.mBoard = newBoard;
                mEditInfo.Add(info);
            }
        }

        // A level without obstacle data (hinder null) draws no obstacles.
        for (int i = 0; loadLevelDraw.hinder != null && i < loadLevelDraw.hinder.Length; ++i)
        {
            BlockPoint tmp = footer.IndexToPuzzle(loadLevelDraw.hinder[i]);

            if (loadLevelDraw.isReverse)
            {
                tmp.x++;
            }

            var ReversTriangle = ((tmp.x + tmp.y) % 2 == 0);

            Vector3 pos = BlocksFooter.footer.defaultFooter.PuzzleToWorld(tmp.x, tmp.y);
            pos.z = 0;

            BlockHinder newHinder = BlockHinder.Create(editorBoard);
            newHinder.transform.localPosition = pos;
            newHinder.transform.localScale = Vector3.one * BlocksFooter.footer.defaultFooter.zoom;
            newHinder.SetData(ReversTriangle);
            newHinder.name = "Hinder";

            EditInfo info = new EditInfo();
            info.point = tmp;
            info.mIsHinder = true;
            info.mHinder = newHinder;
            mEditInfo.Add(info);
        }

        UpdateCurrentTileCount();
    }

    private void UpdateCurrentTileCount()
    {
        // Counts entries that are not obstacles, skipping null entries, and sends the total
        // through the BLOCKFUN_CREATELEVEL_TILE event.
        int nCount = 0;
        for (int i = 0; i < mEditInfo.Count; i++)
        {
            if (mEditInfo[i] != null && !mEditInfo[i].mIsHinder) nCount++;
        }
        M5UI2DParent.CallOnEvent("BLOCKFUN_CREATELEVEL_TILE", new object[] { nCount });
    }
}
