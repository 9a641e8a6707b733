/*
 * Runs one drag-and-drop block puzzle: it loads a level into a board of cells, builds the
 * draggable pieces in a tray beside it, records which piece covers each board cell, and reports
 * when the board is full. LoadLevel and LoadLevelVacancy size the board, keep the first tray
 * layout in which every tray piece fits, then build board cells, obstacles and four parallel
 * widget lists per piece (draggable piece, drop shadow, tray copy, hint) before placing and
 * centring the tray. A drag must go through SetDragCurrentRoot, then CheckCurrentRootValidPosition
 * on each move, then UpdateCurrentRootValidPosition on release. These share mCurrentRoot,
 * mCurrentShadowRoot, mCurrentInitRoot and mLastFixedShadowPoint. Lua scripts reach all of this
 * through the static main instance and the functions published by Register.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;
using LuaInterface;

public class BlockPuzzle : MonoBehaviour
{
    /// <summary>
    /// Parent of the board-cell and obstacle widgets, and the space in which DoSticker measures the
    /// two marker objects.
    /// </summary>
    public GameObject drawBoard;
    /// <summary>
    /// Temporary parent used while laying out the tray: pieces are placed under it, it is shifted
    /// to centre them, and SetPoints later reads the pieces against it.
    /// </summary>
    public GameObject drawPoint;
    /// <summary>
    /// Parent that every piece, shadow, tray copy and hint root returns to once layout is done.
    /// </summary>
    public GameObject drawRoot;

    /// <summary>
    /// Name of the Lua library that Register publishes its functions under.
    /// </summary>
    public static string libName = "BlockPuzzle";
    // 是否是教学模式
    internal bool mIsTutorial = false;
    // 是否是旋转模式
    internal bool mIsRotateMode = false;
    // 当前的关卡数据
    internal BlockData.Level mCurrentLevel = null;
    // 总共移动次数
    internal int moveCount = 0;
    // 空棋盘的数量
    internal int mBoardEmptyCount = 0;
    // 当前拖拽的块
    internal BoxWidgetRoot mCurrentRoot = null;
    // 当前阴影
    internal BoxWidgetRoot mCurrentShadowRoot = null;
    /// <summary>
    /// Tray copy that belongs to the piece being dragged; a dropped piece that finds no spot
    /// animates back to this copy's position.
    /// </summary>
    internal BoxWidgetRoot mCurrentInitRoot = null;
    // 最近的一个有效的阴影位置
    internal BlockPoint? mLastFixedShadowPoint = null;
    // 判断是否允许ND把影子点固定在空值上
    internal bool mFixedShadowPointLockToNull = false;
    // 缺失关卡数据
    internal BlockData.Level mVacancyLevel;
    // 检测位置是否有效
    private CheckVaildInitPosition vaildInitPosition = new CheckVaildInitPosition();

    // 背景棋盘
    // ---棋盘控件
    private List<BlockBoard> mBoardWidgets = new List<BlockBoard>();
    // ---棋盘控件(初始值)
    private List<BlockBoard> mInitBoardWidgets = new List<BlockBoard>();
    // ---障碍物控件
    private List<BlockHinder> mHinderWidgets = new List<BlockHinder>();
    // ---数据棋盘
    internal List<BoardInfo> mBoardInfos = new List<BoardInfo>();

    // 像素棋盘
    // ---数据棋盘
    internal List<BoardInfo> mInitInfos = new List<BoardInfo>();

    // 摆放积木
    // ---积木控件组
    private List<BoxWidgetRoot> mBoxWidgetRoots = new List<BoxWidgetRoot>();
    // ---积木控件组(提示)
    private List<BoxWidgetRoot> mBoxHintRoots = new List<BoxWidgetRoot>();
    // ---积木控件组(阴影)
    private List<BoxWidgetRoot> mBoxShadowRoots = new List<BoxWidgetRoot>();
    // ---积木控件组(初始值)
    private List<BoxWidgetRoot> mBoxInitRoots = new List<BoxWidgetRoot>();

    // 缺失位置索引
    internal List<int> mVacancyIndex = new List<int>();

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; every static Lua callback works on this instance.
    /// </summary>
    public static BlockPuzzle main
    {
        get;
        private set;
    }

    /// <summary>
    /// Caches components and hooks DoSticker to the container's StretchedSticker, so the puzzle is
    /// repositioned after the container stretches.
    /// </summary>
    private void Awake()
    {
        main = this;
        mTrans = transform;
        mCollider = gameObject.GetComponent<BoxCollider>();
        mDragControl = gameObject.GetComponent<UIWidget>();
        // Without a Container, or a sticker on it, DoSticker is never registered and the object
        // keeps its scene position.
        if (Container != null)
        {
            mSticker = Container.gameObject.GetComponent<StretchedSticker>();
            if (mSticker != null)
            {
                mSticker.AddOnAfterStretched(DoSticker, mSticker.runOnlyOnce);
            }
        }
        // finger is the same object as Tutorial; it stays hidden until StartTutorial finds a piece
        // to point at.
        finger = Tutorial;
        finger.SetActive(false);
    }

    private void OnDestroy()
    {
        main = null;
    }

    /// <summary>
    /// Marker objects whose vertical gap DoSticker measures; they are hidden once measured.
    /// </summary>
    public GameObject bottomPosition;
    public GameObject topPosition;
    public GameObject Container;
    [NonSerialized]
    private BoxCollider mCollider = null;
    [NonSerialized]
    private StretchedSticker mSticker = null;
    [NonSerialized]
    private Transform mTrans = null;
    /// <summary>
    /// DoSticker repositions the puzzle only when this UIWidget is present on the same object.
    /// </summary>
    [NonSerialized]
    private UIWidget mDragControl = null;
    /// <summary>
    /// Centres this object vertically between the top and bottom markers, both measured in
    /// drawBoard space. Example: top.y = 300.2 and bottom.y = -100 give offset = ceil(400.2) = 401
    /// and centerY = ceil(300.2) - 401 / 2 = 301 - 200 = 101 with integer division. An odd result
    /// is bumped to 102, so centerY is always even. In HEXA mode the footer offset is subtracted
    /// before that parity step. x and z are taken from the top marker.
    /// </summary>
    private void DoSticker()
    {
        if (mDragControl != null)
        {
            var boardTrans = drawBoard.transform;
            var top = boardTrans.InverseTransformPoint(topPosition.transform.position);
            var bottom = boardTrans.InverseTransformPoint(bottomPosition.transform.position);
            int offset = Mathf.CeilToInt(top.y - bottom.y);
            int centerY = Mathf.CeilToInt(top.y) - offset / 2;
            if (BlockGameMode.gameInt == BlockGameType.HEXA)
                centerY -= BlocksFooter.footer.defaultFooter.Offset;
            if ((centerY & 1) == 1)
                centerY++;
            mTrans.localPosition = new Vector3(top.x, centerY, top.z);
            topPosition.gameObject.SetActive(false);
            bottomPosition.gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// Finger animation object shown during the tutorial; Awake aliases it as finger.
    /// </summary>
    public GameObject Tutorial;          //手指动画

    internal GameObject finger;

    /// <summary>
    /// Resets all per-level state and builds a normal level with every piece starting in the tray.
    /// The order matters: board size must be set before GenerateBoard converts cell indices to grid
    /// points, and the tray size before GenerateBlock scales pieces by initFooter.zoom and
    /// GeneratePixBoard sizes the tray grid. Only a tutorial level starts the finger animation.
    /// </summary>
    public void LoadLevel(BlockData.Level level, bool isTutorial, bool isRotateMode = false)
    {
        mIsTutorial = isTutorial;
        mFixedShadowPointLockToNull = false;
        mIsRotateMode = isRotateMode;
        mBoardEmptyCount = 0;
        moveCount = 0;
        mCurrentLevel = level;
        mVacancyIndex.Clear();

        //----o(MUST) 首先确定底盘大小----
        BlocksFooter.footer.footer.width = (mCurrentLevel != null) ? mCurrentLevel.width : 9;
        BlocksFooter.footer.footer.height = (mCurrentLevel != null) ? mCurrentLevel.height : 6;
        //----o(MUST) 确定摆放积木的大小----
        var inits = BlocksFooter.footer.validInitFooters;
        // Tries the first five tray layouts in order and keeps the first one in which every piece
        // in level.index finds room. If none fits, the loop ends and the fifth layout's values
        // stay in initFooter.
        for (int i = 0; i < 5; i++) {
            BlocksFooter.footer.initFooter.width = inits[i].width;
            BlocksFooter.footer.initFooter.height = inits[i].height;
            BlocksFooter.footer.initFooter.zoom = inits[i].zoom;
            BlocksFooter.footer.initFooter.Dimension = inits[i].Dimension;
            if (IsVaildInitPosition() == true) {
                FWDebugUtil.LogNote("validInitFooter, {0}", i);
                break;
            }
        }
        //----o(DISPLAY) 绘制正式底盘-----
        GenerateBoard();
        //----o(DISPLAY) 绘制障碍物----
        GenerateHinder();

        //----o(MUST) 生成搭积木----
        GenerateBlock();
        //----o(DISPLAY) 生成搭积木----
        GeneratePixBoard();
        GeneratePixBlock();
        // Every board cell was just created free, so this sets the empty count to the number of
        // board cells.
        UpdateBoardEmptyCount();

        if (mIsTutorial == true) {
            this.StartTutorial();
        }
    }


    /// <summary>
    /// 绘制正式底盘
    /// </summary>
    private void GenerateBoard()
    {
        mBoardInfos.Clear();
        int used = 0;
        for (int arrayI = 0; arrayI < mCurrentLevel.blockcount; arrayI++) {
            for (int i = 0; i < mCurrentLevel.level[arrayI].Length; i++) {
                BlockPoint point = BlocksFooter.footer.footer.IndexToPuzzle(mCurrentLevel.level[arrayI][i]);
                bool isUp;
                if (mCurrentLevel.isReverse == true) {
                    isUp = (point.x + point.y) % 2 != 0;
                }
                else {
                    isUp = (point.x + point.y) % 2 == 0;
                }

                var boardInfo = new BoardInfo();
                boardInfo.point = new BlockPoint(point);
                boardInfo.index = BlockPuzzle.FREE_INDEX;
                boardInfo.isUp = isUp;
                mBoardInfos.Add(boardInfo);

                // Count - 1 < used means the pool has no widget at slot used yet, so one is
                // created; otherwise the existing widget at that slot is reused.
                if ((mBoardWidgets.Count - 1) < used) {
                    BlockBoard board = BlockBoard.Create(drawBoard);
                    mBoardWidgets.Add(board);
                }
                Vector3 pos = BlocksFooter.footer.footer.PuzzleToWorld(point.x, point.y);
                mBoardWidgets[used].transform.localPosition = pos;
                mBoardWidgets[used].transform.localScale = Vector3.one * BlocksFooter.footer.footer.zoom;
                mBoardWidgets[used].SetData(isUp, false);
                mBoardWidgets[used].X = point.x;
                mBoardWidgets[used].Y = point.y;
                mBoardWidgets[used].name = "Board";
                used++;
            }
        }
        // Recycles every pooled cell widget past the number used by this level.
        ClearBoardWidget(used);
    }

    /// <summary>
    /// 绘制障碍物
    /// </summary>
    private void GenerateHinder()
    {
        int used = 0;
        if (mCurrentLevel.hinder != null) {
            for (int i = 0; i < mCurrentLevel.hinder.Length; i++) {
                BlockPoint point = BlocksFooter.footer.footer.IndexToPuzzle(mCurrentLevel.hinder[i]);
                bool isUp;
                if (mCurrentLevel.isReverse == true) {
                    isUp = (point.x + point.y) % 2 != 0;
                }
                else {
                    isUp = (point.x + point.y) % 2 == 0;
                }
                BlockHinder hinder = null;
                // Same reuse rule as GenerateBoard: create only when the pool has no widget at
                // index used.
                if ((mHinderWidgets.Count - 1) < used) {
                    hinder = BlockHinder.Create(drawBoard);
                    mHinderWidgets.Add(hinder);
                }
                else {
                    hinder = mHinderWidgets[used];
                }
                Vector3 pos = BlocksFooter.footer.footer.PuzzleToWorld(point.x, point.y);
                hinder.transform.localPosition = pos;
                hinder.transform.localScale = Vector3.one * BlocksFooter.footer.footer.zoom;
                hinder.name = "Hinder";
                hinder.SetData(isUp);
                used++;
            }
        }
        ClearHinderWidget(used);
    }

    /// <summary>
    /// 绘制像素棋盘
    /// </summary>
    private void GeneratePixBoard()
    {
        mInitInfos.Clear();

        int used = 0;
        for (int x = 0; x < BlocksFooter.footer.initFooter.width; x++) {
            for (int y = 0; y < BlocksFooter.footer.initFooter.height; y++) {
                var boardInfo = new BoardInfo();
                boardInfo.point = new BlockPoint(x, y);
                boardInfo.index = BlockPuzzle.FREE_INDEX;
                boardInfo.isUp = (x + y) % 2 == 0;
                mInitInfos.Add(boardInfo);
            }
        }

        ClearInitBoardWidget(used);
    }

    /// <summary>
    /// 绘制有效摆放积木位置
    /// </summary>
    private bool IsVaildInitPosition()
    {
        List<BoardInfo> initInfos = new List<BoardInfo>();

        for (int x = 0; x < BlocksFooter.footer.initFooter.width; x++) {
            for (int y = 0; y < BlocksFooter.footer.initFooter.height; y++) {
                var boardInfo = new BoardInfo();
                boardInfo.point = new BlockPoint(x, y);
                boardInfo.index = BlockPuzzle.FREE_INDEX;
                boardInfo.isUp = (x + y) % 2 == 0;
                initInfos.Add(boardInfo);
            }
        }
        for (int i = 0; i < mCurrentLevel.index.Length; i++) {
            int useIndex = mCurrentLevel.index[i];
            // level.index holds positions into level.level, so useIndex picks the piece's cell
            // list.
            vaildInitPosition.SetData(mCurrentLevel.level[useIndex], useIndex, mCurrentLevel.isReverse);
            var point = vaildInitPosition.PixBlockPosition(initInfos);
            if (point.x == -100) {
                return false;
            }
            else {
                vaildInitPosition.SetInitValidPosition(initInfos, point, true);
            }
        }
        return true;
    }

    /// <summary>
    /// 绘制积木
    /// </summary>
    private void GenerateBlock()
    {
        for (int useIndex = 0; useIndex < mCurrentLevel.level.Length; useIndex++) {
            BlockPoint point = BlocksFooter.footer.footer.IndexToPuzzle(mCurrentLevel.level[useIndex][0]);
            BoxWidgetRoot root = null;
            BoxWidgetRoot rootShadow = null;
            BoxWidgetRoot rootInit = null;
            if ((mBoxWidgetRoots.Count - 1) < useIndex) {
                root = BoxWidgetRoot.Create(drawRoot);
                mBoxWidgetRoots.Add(root);
                rootShadow = BoxWidgetRoot.Create(drawRoot);
                mBoxShadowRoots.Add(rootShadow);
                rootInit = BoxWidgetRoot.Create(drawRoot);
                mBoxInitRoots.Add(rootInit);
            }
            else {
                root = mBoxWidgetRoots[useIndex];
                // Reused roots are put back under drawRoot, because tray layout and the hint
                // animation move roots under other parents.
                root.transform.parent = drawRoot.transform;
                rootShadow = mBoxShadowRoots[useIndex];
                rootShadow.transform.parent = drawRoot.transform;
                rootInit = mBoxInitRoots[useIndex];
                rootInit.transform.parent = drawRoot.transform;
            }
            Vector3 pos = BlocksFooter.footer.footer.PuzzleToWorld(point.x, point.y);
            int index = mCurrentLevel.index[useIndex];

            root.transform.localPosition = pos;
            root.name = "BoxBoardRoot-" + GCOptimize.X_IntToString(useIndex);
            // Scale is reset to one before SetData and only then shrunk to tray size. Example: a
            // tray zoom of 0.6 and a board zoom of 1.0 give a scale of 0.6.
            root.transform.localScale = Vector3.one;
            root.SetData(drawRoot, mCurrentLevel.level[useIndex], useIndex, index,
                         mCurrentLevel.isReverse, BlockBoxType.NORMAL);
            root.transform.localScale = Vector3.one * BlocksFooter.footer.initFooter.zoom / BlocksFooter.footer.footer.zoom;

            rootShadow.transform.localPosition = pos;
            rootShadow.name = "BoxShadowRoot-" + GCOptimize.X_IntToString(useIndex);
            rootShadow.transform.localScale = Vector3.one;
            rootShadow.SetData(drawRoot, mCurrentLevel.level[useIndex], useIndex, index,
                               mCurrentLevel.isReverse, BlockBoxType.SHADOW);
            rootShadow.transform.localScale = Vector3.one * BlocksFooter.footer.initFooter.zoom / BlocksFooter.footer.footer.zoom;
            rootShadow.gameObject.SetActive(false);

            rootInit.transform.localPosition = pos;
            rootInit.name = "BoxInitRoot-" + GCOptimize.X_IntToString(useIndex);
            rootInit.transform.localScale = Vector3.one;
            rootInit.SetData(drawRoot, mCurrentLevel.level[useIndex], useIndex, index,
                             mCurrentLevel.isReverse, BlockBoxType.INIT);
            rootInit.transform.localScale = Vector3.one * BlocksFooter.footer.initFooter.zoom / BlocksFooter.footer.footer.zoom;
            rootInit.gameObject.SetActive(true);

            // Hint roots exist only for real pieces and keep scale one, because they are shown on
            // the board itself.
            if (mCurrentLevel.blockcount > useIndex) {
                BoxWidgetRoot rootHint = null;
                if ((mBoxHintRoots.Count - 1) < useIndex) {
                    rootHint = BoxWidgetRoot.Create(drawRoot);
                    mBoxHintRoots.Add(rootHint);
                }
                else {
                    rootHint = mBoxHintRoots[useIndex];
                    rootHint.transform.parent = drawRoot.transform;
                }
                rootHint.transform.localPosition = pos;
                rootHint.name = "BoxHintRoot-" + GCOptimize.X_IntToString(useIndex);
                rootHint.transform.localScale = Vector3.one;
                rootHint.SetData(drawRoot, mCurrentLevel.level[useIndex], useIndex, index,
                                 mCurrentLevel.isReverse, BlockBoxType.HINT);
                rootHint.gameObject.SetActive(false);
            }
        }
        // Trims each pool to this level's size; the hint pool keeps one root per real piece only.
        ClearBoxRootWidget(mCurrentLevel.level.Length);
        ClearBoxHintRootWidget(mCurrentLevel.blockcount);
        ClearBoxShadowRootWidget(mCurrentLevel.level.Length);
        ClearBoxInitRootWidget(mCurrentLevel.level.Length);
    }

    /// <summary>
    /// Marks a board or tray cell as uncovered. IsCleared and the hint checks treat any negative
    /// index as uncovered.
    /// </summary>
    private const int FREE_INDEX = -1;

    /// <summary>
    /// 摆放积木到初始区域并居中
    /// </summary>
    private void GeneratePixBlock()
    {
        var footer = BlocksFooter.footer.initFooter;
        // drawPoint is zeroed first so that tray positions are measured from a fixed origin on
        // every load.
        drawPoint.transform.localPosition = Vector3.zero;
        for (int useIndex = 0; useIndex < mCurrentLevel.index.Length; useIndex++) {
            int widgetIndex = mCurrentLevel.index[useIndex];
            var blockPosition = PixBlockPosition(mBoxInitRoots[widgetIndex]);
            // -100 is the sentinel PixBlockPosition returns when the piece fits nowhere.
            if (blockPosition.x != -100) {
                mBoxInitRoots[widgetIndex].SetInitValidPosition(mInitInfos, blockPosition, true);
                Vector3 blockPositionVector3 = footer.PuzzleToWorld(blockPosition.x, blockPosition.y);
                mBoxWidgetRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxWidgetRoots[widgetIndex].transform.localPosition = blockPositionVector3;
                mBoxShadowRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxShadowRoots[widgetIndex].transform.localPosition = blockPositionVector3;
                mBoxInitRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxInitRoots[widgetIndex].transform.localPosition = blockPositionVector3;
            }
        }

        // World-space bounding box over every cell widget of every tray copy, placed or not.
        float minX = 9999f;
        float maxX = -9999f;
        float minY = 9999f;
        float maxY = -9999f;
        for (int i = 0; i < mBoxInitRoots.Count; i++) {
            for (int j = 0; j < mBoxInitRoots[i].mBoxWidgets.Count; j++) {
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.x < minX) {
                    minX = mBoxInitRoots[i].mBoxWidgets[j].transform.position.x;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.x > maxX) {
                    maxX = mBoxInitRoots[i].mBoxWidgets[j].transform.position.x;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.y < minY) {
                    minY = mBoxInitRoots[i].mBoxWidgets[j].transform.position.y;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.y > maxY) {
                    maxY = mBoxInitRoots[i].mBoxWidgets[j].transform.position.y;
                }
            }
        }

        var drawPoint_transform = drawPoint.transform;
        var drawPoint_position = drawPoint_transform.position;
        // Offset of the box centre from drawPoint. Example: with drawPoint at x = 0, minX = -1 and
        // maxX = 3, differenceX = (-1 + 3) / 2 = 1 and pointX = -1. Shifting everything by -1
        // centres the box at 0.
        float differenceX = ((minX - drawPoint_position.x) + (maxX - drawPoint_position.x)) / 2;
        float differenceY = ((minY - drawPoint_position.y) + (maxY - drawPoint_position.y)) / 2;
        float pointX = drawPoint_transform.position.x - differenceX;
        float pointY = drawPoint_transform.position.y - differenceY;

        Vector3 pointV3 = drawPoint_transform.parent.InverseTransformPoint(new Vector3(pointX, pointY, 0));
        // Rounds to the nearest whole local unit, with halves rounded up: 12.5 becomes 13 and -2.5
        // becomes -2.
        pointV3.x = Mathf.FloorToInt(pointV3.x + 0.5f);
        pointV3.y = Mathf.FloorToInt(pointV3.y + 0.5f);
        pointV3.z = 0;
        drawPoint.transform.localPosition = pointV3;

        // Reparenting here happens after drawPoint has moved, so each root carries the centring
        // shift into its drawRoot position before UpdateVector3Int and SetPoints run.
        for (int widgetIndex = 0; widgetIndex < mBoxWidgetRoots.Count; widgetIndex++) {
            mBoxWidgetRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxWidgetRoots[widgetIndex].UpdateVector3Int();
            mBoxShadowRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxShadowRoots[widgetIndex].UpdateVector3Int();
            mBoxInitRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxInitRoots[widgetIndex].UpdateVector3Int();
            mBoxWidgetRoots[widgetIndex].SetPoints(drawPoint, false);
            mBoxShadowRoots[widgetIndex].SetPoints(drawPoint, false);
            mBoxInitRoots[widgetIndex].SetPoints(drawPoint, false);
        }
    }

    /// <summary>
    /// Scans the tray row by row (y outer, x inner) and returns the first anchor point where the
    /// widget fits among the free cells of mInitInfos. It returns (-100, -100) when nothing fits.
    /// </summary>
    private BlockPoint PixBlockPosition(BoxWidgetRoot widget)
    {
        for (int y = 0; y < BlocksFooter.footer.initFooter.height; y++) {
            for (int x = 0; x < BlocksFooter.footer.initFooter.width; x++) {
                if (widget.IsValidPosition(mInitInfos, new BlockPoint(x, y))) {
                    return new BlockPoint(x, y);
                }
            }
        }
        return new BlockPoint(-100, -100);
    }

    #region ClearWidget

    /// <summary>
    /// Each Clear method recycles the pooled widgets from index onward and shrinks the list to
    /// index entries. The default of 0 empties the pool. Example: 10 widgets with index 7 recycles
    /// slots 7, 8 and 9 and removes 3 entries.
    /// </summary>
    private void ClearBoardWidget(int index = 0)
    {
        for (int i = index; i < mBoardWidgets.Count; i++) {
            mBoardWidgets[i].gameObject.GreenRecycle();
        }
        mBoardWidgets.RemoveRange(index, mBoardWidgets.Count - index);
    }

    private void ClearInitBoardWidget(int index = 0)
    {
        for (int i = index; i < mInitBoardWidgets.Count; i++) {
            mInitBoardWidgets[i].gameObject.GreenRecycle();
        }
        mInitBoardWidgets.RemoveRange(index, mInitBoardWidgets.Count - index);
    }

    private void ClearHinderWidget(int index = 0)
    {
        for (int i = index; i < mHinderWidgets.Count; i++) {
            mHinderWidgets[i].gameObject.GreenRecycle();
        }
        mHinderWidgets.RemoveRange(index, mHinderWidgets.Count - index);
    }

    private void ClearBoxRootWidget(int index = 0)
    {
        for (int i = index; i < mBoxWidgetRoots.Count; i++) {
            BoxWidgetRoot root = mBoxWidgetRoots[i];
            // MouseUpAnimation uses the root's name as the tween id, so this completes any return
            // animation still running on the root before it is recycled.
            DOTween.Complete(root.name, false);
            // Drops the drag reference so that no drag continues on a recycled root.
            if (mCurrentRoot == root) {
                mCurrentRoot = null;
            }
            mBoxWidgetRoots[i].gameObject.GreenRecycle();
        }
        mBoxWidgetRoots.RemoveRange(index, mBoxWidgetRoots.Count - index);
    }

    private void ClearBoxHintRootWidget(int index = 0)
    {
        for (int i = index; i < mBoxHintRoots.Count; i++) {
            mBoxHintRoots[i].gameObject.GreenRecycle();
        }
        mBoxHintRoots.RemoveRange(index, mBoxHintRoots.Count - index);
    }

    private void ClearBoxShadowRootWidget(int index = 0)
    {
        for (int i = index; i < mBoxShadowRoots.Count; i++) {
            if (mCurrentShadowRoot == mBoxShadowRoots[i]) {
                mCurrentShadowRoot = null;
            }
            mBoxShadowRoots[i].gameObject.GreenRecycle();
        }
        mBoxShadowRoots.RemoveRange(index, mBoxShadowRoots.Count - index);
    }

    private void ClearBoxInitRootWidget(int index = 0)
    {
        for (int i = index; i < mBoxInitRoots.Count; i++) {
            if (mCurrentInitRoot == mBoxInitRoots[i]) {
                mCurrentInitRoot = null;
            }
            mBoxInitRoots[i].gameObject.GreenRecycle();
        }
        mBoxInitRoots.RemoveRange(index, mBoxInitRoots.Count - index);
    }

    /// <summary>
    /// Empties every widget pool; the next LoadLevel or LoadLevelVacancy rebuilds them.
    /// </summary>
    public void RemoveBoard()
    {
        ClearBoardWidget();
        ClearHinderWidget();

        ClearBoxRootWidget();
        ClearInitBoardWidget();
        ClearBoxHintRootWidget();
        ClearBoxInitRootWidget();
        ClearBoxShadowRootWidget();
    }
    #endregion--把垃圾重复利用------------------------------------------------------------------

    #region LuaInterface

    /// <summary>
    /// Lua: LoadLevel(levelNumber [, isTutorial]). levelNumber is 1-based and is accepted only when
    /// 1 ≤ levelNumber ≤ the package count. Example: with 50 levels, 50 loads levels[49], while 51
    /// and 0 are ignored. The optional second argument is read only when it is a bool. Returns no
    /// Lua values.
    /// </summary>
    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_LoadLevel(IntPtr L)
    {
        int index = LuaRgsHelper.Get<int>(1/*parameters index*/);
        int MaxLevelCount = BlockGlobal.mPackage.GetCount();
        bool isTutorial = false;
        if (LuaRgsHelper.IsType(2, typeof(bool))) {
            isTutorial = LuaRgsHelper.Get<bool>(2);
        }
        if ((index - 1 < MaxLevelCount) && (index > 0)) {
            BlockData.Level level = BlockGlobal.mPackage.levels[index - 1];
            main.LoadLevel(level, isTutorial);
        }
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_FixedShadowPointLockToNull(IntPtr L)
    {
        var p = main;
        if (p == null) { return 0; }
        bool isOk = LuaRgsHelper.Get<bool>(1/*parameters index*/);
        if (isOk) {
            p.mLastFixedShadowPoint = null;
        }
        p.mFixedShadowPointLockToNull = isOk;
        return 0;
    }


    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_LoadLevelVacancy(IntPtr L)
    {
        //----获取-------------------
        int index = LuaRgsHelper.Get<int>(1/*parameters index*/);
        int MaxLevelCount = BlockGlobal.mPackage.GetCount();
        if ((index - 1 < MaxLevelCount) && (index > 0)) {
            int vacancyCount = LuaRgsHelper.Get<int>(2/*parameters index*/);
            int fakeCount = LuaRgsHelper.Get<int>(3/*parameters index*/);
            BlockData.Level level = BlockGlobal.mPackage.levels[index - 1];
            main.LoadLevelVacancy(level, vacancyCount, fakeCount);
        }
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_RemoveBoard(IntPtr L)
    {
        main.RemoveBoard();
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_ClickGameReply(IntPtr L)
    {
        main.ClickUseReply();
        return 0;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_ClickUseHint(IntPtr L)
    {
        int result = 0;
        if (main.ClickUseHint()) {
            result = 1;
        }
        LuaRgsHelper.Put<int>(result);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_ClearAnimation2(IntPtr L)
    {
        float result = main.ClearAnimation2();
        LuaRgsHelper.Put<float>(result);
        return 1;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    static private int TOLUA_ClearAnimation(IntPtr L)
    {
        float result = main.ClearAnimation();
        LuaRgsHelper.Put<float>(result);
        return 1;
    }

    /// <summary>
    /// Publishes the callbacks under libName. Some Lua names differ from the C# methods: ClickReply
    /// calls ClickUseReply, ClickHint calls ClickUseHint, and FadeAnimation calls ClearAnimation2.
    /// </summary>
    static public void Register(IntPtr L)
    {
        using (var tr = LuaRgsHelper.RgsM(libName)) {
            LuaRgsHelper.FunctionX("ClickReply", TOLUA_ClickGameReply);
            LuaRgsHelper.FunctionX("ClickHint", TOLUA_ClickUseHint);

            LuaRgsHelper.FunctionX("ClearAnimation", TOLUA_ClearAnimation);
            LuaRgsHelper.FunctionX("FadeAnimation", TOLUA_ClearAnimation2);
            LuaRgsHelper.FunctionX("LoadLevel", TOLUA_LoadLevel);
            LuaRgsHelper.FunctionX("RemoveBoard", TOLUA_RemoveBoard);
            LuaRgsHelper.FunctionX("LoadLevelVacancy", TOLUA_LoadLevelVacancy);

            LuaRgsHelper.FunctionX("FixedShadowPointLockToNull", TOLUA_FixedShadowPointLockToNull);
        }
    }
    #endregion



    #region New
    /// <summary>
    /// 拖动box控件
    /// </summary>
    /// <param name="root"></param>
    public void SetDragCurrentRoot(BoxWidgetRoot root)
    {
        for (int i = 0; i < mBoxWidgetRoots.Count; i++) {
            if (mBoxWidgetRoots[i] == root) {
                mCurrentRoot = mBoxWidgetRoots[i];
                mCurrentShadowRoot = mBoxShadowRoots[i];
                mCurrentInitRoot = mBoxInitRoots[i];
            }
        }
        if (mCurrentRoot.mIsPermitClick == false) {
            mCurrentRoot = null;
            mCurrentShadowRoot = null;
            mCurrentInitRoot = null;
            return;
        }
        //----检测设置点取消设置并移除------
        mCurrentRoot.RemoveLastPosition(mBoardInfos);
        UpdateBoardEmptyCount();
        mCurrentRoot.SetOutline(true);
        StopTutorial();


        //----把影子隐藏------
        if (mCurrentRoot != null) {
            // A piece lifted off the board still has mIsSet true here; its old shadow is sent back
            // to the tray position and hidden so no stale preview remains.
            if (mCurrentRoot.mIsSet == true) {
                mCurrentShadowRoot.transform.position = mCurrentInitRoot.transform.position;
                mCurrentShadowRoot.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// 拖动中
    /// </summary>
    public void CheckCurrentRootValidPosition()
    {
        if (mCurrentRoot == null) {
            return;
        }
        //----检测当前图像所在的棋盘位置------
        var position = mTrans.InverseTransformPoint(mCurrentRoot.transform.position);
        var currentRootPoint = BlocksFooter.footer.footer.WorldToPuzzle(position);
        //----缓冲检测------
        if (mLastFixedShadowPoint != null) {
            // The remembered spot is dropped once the piece is more than 2 cells away on either
            // axis. Example: with the last spot at (4,3), a current point of (7,3) gives |dx| = 3
            // and resets the shadow, while (6,3) keeps it.
            BlockPoint weirdCheck = mLastFixedShadowPoint.Value - currentRootPoint;
            int weirdDistance = 2;
            bool weird = Mathf.Abs(weirdCheck.x) > weirdDistance || Mathf.Abs(weirdCheck.y) > weirdDistance;
            if (weird) {
                mCurrentShadowRoot.gameObject.SetActive(false);
                mCurrentShadowRoot.transform.position = mCurrentInitRoot.transform.position;
                mLastFixedShadowPoint = null;
                UpdateWidgetRootTintColor(false);
            }
        }
        //----检测有效性------
        if (mCurrentRoot.IsValidPosition(mBoardInfos, currentRootPoint)) {
            if (mFixedShadowPointLockToNull == false) {
                UpdateShadowPosition(currentRootPoint);
                UpdateWidgetRootTintColor(true);
            }
            else {
                // While locked, even a valid position clears the remembered spot, so releasing the
                // piece returns it to the tray.
                mLastFixedShadowPoint = null;
            }
        }
    }

    /// <summary>
    /// Shows the shadow at full board scale on the given cell and remembers the cell;
    /// UpdateCurrentRootValidPosition places the piece there on release.
    /// </summary>
    private void UpdateShadowPosition(BlockPoint currentRootPoint)
    {
        mLastFixedShadowPoint = currentRootPoint;
        mCurrentShadowRoot.gameObject.SetActive(true);
        var local = BlocksFooter.footer.footer.PuzzleToWorld(currentRootPoint);
        mCurrentShadowRoot.transform.localPosition = local;
        mCurrentShadowRoot.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Counts board cells whose index is exactly FREE_INDEX and stores the total in
    /// mBoardEmptyCount.
    /// </summary>
    private void UpdateBoardEmptyCount()
    {
        int count = mBoardInfos.Count;
        int free = 0;
        for (int i = 0; i < count; i++) {
            if (mBoardInfos[i].index == BlockPuzzle.FREE_INDEX) {
                free++;
            }
        }
        mBoardEmptyCount = free;
    }

    /// <summary>
    /// Acts only when the free cells equal the dragged piece's cell count, meaning this piece would
    /// fill the board. Example: 3 free cells and a 3-cell piece qualify, while 4 free cells do
    /// nothing. With overlap true, every placed piece takes the dragged piece's colour; with false,
    /// each placed piece gets its own mColorIndex back.
    /// </summary>
    private void UpdateWidgetRootTintColor(bool overlap)
    {
        int allCount = mCurrentRoot.mBoxWidgets.Count;
        if (mBoardEmptyCount == allCount) {
            int rootCount = mBoxWidgetRoots.Count;
            if (overlap == false) {
                for (int i = 0; i < rootCount; i++) {
                    BoxWidgetRoot root = mBoxWidgetRoots[i];
                    if (root.mIsSet == false) {
                        continue;
                    }
                    int colorIndex = root.mColorIndex;
                    root.SetTintColorIndex(colorIndex);
                }
            }
            else {
                //----设置渲染颜色------
                int colorIndex = mCurrentRoot.mColorIndex;
                for (int i = 0; i < rootCount; i++) {
                    BoxWidgetRoot root = mBoxWidgetRoots[i];
                    if (root.mIsSet == false) {
                        continue;
                    }
                    root.SetTintColorIndex(colorIndex);
                }
            }
        }
    }

    /// <summary>
    /// 拖动释放
    /// </summary>
    public void UpdateCurrentRootValidPosition()
    {
        moveCount += 1;
        mCurrentShadowRoot.gameObject.SetActive(false);
        // Both roots go back under drawRoot, so their local positions share a space with the tray
        // copies and with the board coordinates from PuzzleToWorld.
        mCurrentShadowRoot.transform.parent = drawRoot.transform;
        mCurrentRoot.transform.parent = drawRoot.transform;

        var position = mTrans.InverseTransformPoint(mCurrentRoot.transform.position);
        var currentRootPoint = BlocksFooter.footer.footer.WorldToPuzzle(position);
        if ((mLastFixedShadowPoint == null) || (mFixedShadowPointLockToNull == true)) {
            //----直接还原------
            float zoomRadio = BlocksFooter.footer.initFooter.zoom / BlocksFooter.footer.footer.zoom;
            BoxWidgetRootFinder.source = mCurrentRoot;
            // Finds the dragged root's slot so the tray copy at the same slot serves as the return
            // target.
            var index = mBoxWidgetRoots.FindIndex(BoxWidgetRootFinder.CompareTo);
            MouseUpAnimation(mBoxInitRoots[index], mCurrentRoot, Vector3.one * zoomRadio, 0.12f);
            mCurrentRoot.mIsSet = false;
            UpdateWidgetRootTintColor(false);
            AudioSourceMgr.PlaySound(SFXTypes.SoundPuzzleReset);
        }
        else {
            //----固定显示------
            Vector3 local = BlocksFooter.footer.footer.PuzzleToWorld(mLastFixedShadowPoint.Value);
            local.z = 0f;
            // Marks the covered cells in mBoardInfos, which IsCleared and the hint checks then
            // read.
            mCurrentRoot.SetValidPosition(mBoardInfos, mLastFixedShadowPoint.Value);
            mCurrentRoot.transform.localPosition = local;
            mCurrentRoot.transform.localScale = Vector3.one;
            mCurrentRoot.mIsSet = true;
            if (mIsTutorial == true) {
                this.StartTutorial();
            }
            // On a full board it plays the win sound, hides every hint and raises the
            // BLOCKFUN_PUZZLE_CLEARED event.
            if (IsCleared()) {
                AudioSourceMgr.PlaySound(SFXTypes.SoundPuzzleWin);
                StopHintAnimation();
                M5UI2DParent.CallOnEvent("BLOCKFUN_PUZZLE_CLEARED");
            }
            else {
                AudioSourceMgr.PlaySound(SFXTypes.SoundPuzzleMouseUp);
            }
        }
        UpdateBoardEmptyCount();
        mCurrentRoot.SetOutline(false);
        mCurrentRoot = null;
    }

    /// <summary>
    /// Animates a piece back to the local position of handler: a move followed by a scale, each
    /// taking time seconds, so 0.12 gives 0.24 s in all. Any earlier tween with the same id (the
    /// piece's name) is killed first, so repeated returns do not stack. Clicks stay disabled and
    /// the overlay on until the sequence completes. Then clicks are re-enabled, the tutorial
    /// refreshes and the optional callback runs.
    /// </summary>
    private void MouseUpAnimation(BoxWidgetRoot handler, BoxWidgetRoot blockRootHandler, Vector3 scale, float time, TweenCallback CallBack = null)
    {
        DOTween.Kill(blockRootHandler.name, false);
        blockRootHandler.mIsPermitClick = false;
        blockRootHandler.SwitchOverlay(true);
        var sequence = DOTween.Sequence().SetId(blockRootHandler.name)
        .OnComplete(() =>
        {
            blockRootHandler.SwitchOverlay(false);
            blockRootHandler.mIsPermitClick = true;
            if (mIsTutorial == true) {
                this.StartTutorial();
            }
            if (CallBack != null) {
                CallBack();
            }
        });

        var aimPosition = handler.transform.localPosition;
        sequence.Append(blockRootHandler.transform.DOLocalMove(aimPosition, time));
        sequence.Append(blockRootHandler.transform.DOScale(scale, time));
        sequence.SetAutoKill();
        sequence.PlayForward();
    }

    /// <summary>
    /// Pops a hint into view. The hint root is wrapped in a new object named HINT, placed at the
    /// hint's position, which shrinks from scale 2 to 1 over 0.57 s. On completion the hint goes
    /// back under drawRoot and the wrapper is destroyed.
    /// </summary>
    private void StartHintAnimation(BoxWidgetRoot handler)
    {
        GameObject GO_HINT = new GameObject();
        GO_HINT.name = "HINT";
        GO_HINT.transform.parent = drawRoot.transform;
        GO_HINT.transform.localPosition = handler.transform.localPosition;
        handler.transform.parent = GO_HINT.transform;
        handler.transform.localPosition = Vector3.zero;
        handler.transform.localScale = Vector3.one;
        handler.SwitchOverlay(true);
        var sequence = DOTween.Sequence()
           .SetTarget(GO_HINT)
           .OnComplete(() =>
           {
               handler.transform.parent = drawRoot.transform;
               handler.SwitchOverlay(false);
               UnityEngine.Object.Destroy(GO_HINT);
           });
        GO_HINT.transform.localScale = Vector3.one * 2f;
        sequence.Insert(0f, GO_HINT.transform.DOScale(Vector3.one, 0.57F));
        sequence.SetAutoKill();
        sequence.PlayForward();
    }

    /// <summary>
    /// True when no board cell has a negative index; a board with no cells counts as cleared.
    /// </summary>
    private bool IsCleared()
    {
        for (int i = 0; i < mBoardInfos.Count; i++) {
            if (mBoardInfos[i].index < 0) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shows or hides every hint root at once, without changing their mUsedHint flags.
    /// </summary>
    public void Solution(bool isShow)
    {
        for (int i = 0; i < mBoxHintRoots.Count; i++) {
            mBoxHintRoots[i].gameObject.SetActive(isShow);
        }
    }

    /// <summary>
    /// 还原所有积木到初始位置
    /// </summary>
    public void ClickUseReply()
    {
        for (int i = 0; i < mBoardInfos.Count; i++) {
            mBoardInfos[i].index = FREE_INDEX;
        }

        GenerateVacancyBlock();

        mBoardEmptyCount = mBoardInfos.Count;

        float ZoomRadio = BlocksFooter.footer.initFooter.zoom / BlocksFooter.footer.footer.zoom;
        // finish counts completed returns. The tweens end on later frames, after this loop has set
        // moving to its final value, so the last callback sees moving == finish.
        int finish = 0;
        int moving = 0;
        for (int i = 0; i < mBoxWidgetRoots.Count; i++) {
            var root = mBoxWidgetRoots[i];
            if (root.mIsLockVacancy == true) {
                continue;
            }
            moving += 1;
            mBoxShadowRoots[i].gameObject.SetActive(false);
            mBoxWidgetRoots[i].mIsSet = false;
            mBoxWidgetRoots[i].SetOutline(false);
            MouseUpAnimation(mBoxInitRoots[i], mBoxWidgetRoots[i], Vector3.one * ZoomRadio, 0.18f, () =>
            {
                finish += 1;
                // Once every moving root is back, SetPoints re-reads the tray points of the roots
                // in the tray; locked vacancy pieces keep their board points.
                if (moving == finish) {
                    for (int j = 0; j < mBoxWidgetRoots.Count; j++) {
                        if (mBoxWidgetRoots[j].mIsLockVacancy == true) {
                            continue;
                        }
                        mBoxWidgetRoots[j].SetPoints(drawPoint, false);
                        mBoxShadowRoots[j].SetPoints(drawPoint, false);
                        mBoxInitRoots[j].SetPoints(drawPoint, false);
                    }
                }
            });
        }
    }
    /// <summary>
    /// 显示一块提示积木
    /// </summary>
    public bool ClickUseHint()
    {
        for (int widgetIndex = 0; widgetIndex < mBoxHintRoots.Count; widgetIndex++) {
            if (mBoxHintRoots[widgetIndex].mUsedHint == false) {
                bool isUsed = false;
                BoardInfoFinder.point = mBoxHintRoots[widgetIndex].mInitPoints[0];
                int boardIndex = mBoardInfos.FindIndex(BoardInfoFinder.CompareTo);
                // A hint whose first point is not a board cell stops the whole search with false.
                if (boardIndex < 0) {
                    FWDebugUtil.Log("Not Valid");
                    return false;
                }
                if (mBoardInfos[boardIndex].index < 0) {
                    isUsed = true;
                }
                else if (mBoardInfos[boardIndex].index >= 0) {
                    List<int> hintIndex = new List<int>();
                    for (int i = 0, max = mBoxHintRoots[widgetIndex].mInitPoints.Count; i < max; i++) {
                        hintIndex.Add(BlocksFooter.footer.footer.PuzzleToIndex(mBoxHintRoots[widgetIndex].mInitPoints[i]));
                    }
                    List<int> boardIndexs = new List<int>();
                    for (int m = 0; m < mBoardInfos.Count; m++) {
                        if (mBoardInfos[boardIndex].index == mBoardInfos[m].index) {
                            boardIndexs.Add(BlocksFooter.footer.footer.PuzzleToIndex(mBoardInfos[m].point));
                        }
                    }
                    if (hintIndex.Count == boardIndexs.Count) {

                        hintIndex.Sort((int a, int b) => { return a.CompareTo(b); });
                        boardIndexs.Sort((int a, int b) => { return a.CompareTo(b); });
                        for (int h = 0; h < hintIndex.Count; h++) {
                            if (hintIndex[h] != boardIndexs[h]) {
                                isUsed = true;
                                break;
                            }
                        }
                    }
                    else {
                        isUsed = true;
                    }
                }

                // A hint that is already satisfied keeps mUsedHint false and is skipped, so a
                // later call can still reveal it if the piece is moved away.
                if (isUsed) {
                    mBoxHintRoots[widgetIndex].gameObject.SetActive(true);
                    mBoxHintRoots[widgetIndex].mUsedHint = true;
                    StartHintAnimation(mBoxHintRoots[widgetIndex]);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Hides every hint root; mUsedHint stays as it is.
    /// </summary>
    private void StopHintAnimation()
    {
        for (int i = 0; i < mBoxHintRoots.Count; i++) {
            mBoxHintRoots[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Starts the clear effect on every cell of the placed pieces, delayed by (x + y) / 20 seconds,
    /// so the sweep runs from the low grid corner outwards. Example: cell (9,5) waits 14 / 20 = 0.7
    /// s. Returns the largest delay plus 0.42 s, which is 1.12 s if (9,5) is the farthest cell. The
    /// pooled list is returned to SharedList afterwards.
    /// </summary>
    public float ClearAnimation()
    {
        var list = SharedList<BoxWidgetHandler>.GetList();
        float timePass = 0;
        for (int j = 0; j < mBoxWidgetRoots.Count; j++) {
            var root = mBoxWidgetRoots[j];
            if (root.mIsSet) {
                for (int k = 0; k < root.mBoxWidgets.Count; k++) {
                    list.Add(root.mBoxWidgets[k]);
                }
            }
        }
        for (int i = 0; i < list.Count; i++) {
            var position = this.transform.InverseTransformPoint(list[i].transform.position);
            var boardPosition = BlocksFooter.footer.footer.WorldToPuzzle(position);
            float time = (boardPosition.x + boardPosition.y) / 20f;
            if (timePass < time) {
                timePass = time;
            }
            list[i].ClearAnimation(time);
        }
        SharedList<BoxWidgetHandler>.PutList(list);
        return timePass + 0.42F;
    }

    /// <summary>
    /// Same sweep as ClearAnimation but faster: delays are (x + y) / 16 seconds and the tail is 0.4
    /// s. Example: cell (9,5) waits 0.875 s, giving 1.275 s when it is the farthest cell.
    /// </summary>
    public float ClearAnimation2()
    {
        var list = SharedList<BoxWidgetHandler>.GetList();
        float timePass = 0;
        for (int j = 0; j < mBoxWidgetRoots.Count; j++) {
            var root = mBoxWidgetRoots[j];
            if (root.mIsSet) {
                for (int k = 0; k < root.mBoxWidgets.Count; k++) {
                    list.Add(root.mBoxWidgets[k]);
                }
            }
        }
        for (int i = 0; i < list.Count; i++) {
            var position = this.transform.InverseTransformPoint(list[i].transform.position);
            var boardPosition = BlocksFooter.footer.footer.WorldToPuzzle(position);
            float time = (boardPosition.x + boardPosition.y) / 16f;
            if (timePass < time) {
                timePass = time;
            }
            list[i].ClearAnimation2(time);
        }
        SharedList<BoxWidgetHandler>.PutList(list);
        return timePass + 0.400f;
    }
    #endregion

    /// <summary>
    /// Runs the finger loop. It stops any running finger tween, then finds the first hint whose
    /// cells are not covered exactly, using the same comparison as ClickUseHint, except that a
    /// first point off the board counts as uncovered. That hint is shown and marked used, and the
    /// finger moves from the matching piece's position to the hint's. The piece and the hint share
    /// the same slot. The sequence waits 0.2 s, moves for 1 s with snapping and pauses 0.5 s (1.7 s
    /// in all). Then it calls StartTutorial again, so the loop repeats until every hint is covered
    /// or StopTutorial kills it.
    /// </summary>
    public void StartTutorial()
    {
        DOTween.Kill("StartFingerAnimation", false);
        finger.SetActive(false);
        var startPos = new Vector3();
        var endPos = new Vector3();
        bool findHintToPlace = false;
        for (int hintIndex = 0; hintIndex < mBoxHintRoots.Count; hintIndex++) {
            bool isUsed = true;
            BoardInfoFinder.point = mBoxHintRoots[hintIndex].mInitPoints[0];
            int boardIndex = mBoardInfos.FindIndex(BoardInfoFinder.CompareTo);
            if (boardIndex < 0) {
                isUsed = false;
            }
            else if (mBoardInfos[boardIndex].index < 0) {
                isUsed = false;
            }
            else if (mBoardInfos[boardIndex].index >= 0) {
                List<int> hintIndexs = new List<int>();
                for (int i = 0; i < mBoxHintRoots[hintIndex].mInitPoints.Count; i++) {
                    hintIndexs.Add(BlocksFooter.footer.footer.PuzzleToIndex(mBoxHintRoots[hintIndex].mInitPoints[i]));
                }
                List<int> boardIndexs = new List<int>();
                for (int i = 0; i < mBoardInfos.Count; ++i) {
                    if (mBoardInfos[boardIndex].index == mBoardInfos[i].index) {
                        boardIndexs.Add(BlocksFooter.footer.footer.PuzzleToIndex(mBoardInfos[i].point));
                    }
                }
                if (hintIndexs.Count == boardIndexs.Count) {
                    hintIndexs.Sort((int a, int b) => { return a.CompareTo(b); });
                    boardIndexs.Sort((int a, int b) => { return a.CompareTo(b); });
                    for (int h = 0; h < hintIndexs.Count; h++) {
                        if (hintIndexs[h] != boardIndexs[h]) {
                            isUsed = false;
                        }
                    }
                }
                else {
                    isUsed = false;
                }
            }
            if (isUsed == false) {
                mBoxHintRoots[hintIndex].gameObject.SetActive(true);
                mBoxHintRoots[hintIndex].mUsedHint = true;
                startPos = mBoxWidgetRoots[hintIndex].gameObject.transform.localPosition;
                startPos.z = 0;
                endPos = mBoxHintRoots[hintIndex].gameObject.transform.localPosition;
                endPos.z = 0;
                findHintToPlace = true;
                break;
            }
        }
        if (findHintToPlace == true) {
            finger.transform.localPosition = startPos;
            finger.gameObject.SetActive(true);
            var sequence = DOTween.Sequence().SetId("StartFingerAnimation")
                .OnComplete(() =>
                {
                    StartTutorial();
                });
            sequence.Insert(0.2f, finger.transform.DOLocalMove(endPos, 1f, true));
            sequence.AppendInterval(0.5f);
            sequence.PlayForward();
        }
    }

    /// <summary>
    /// Hides the finger and kills its looping tween by id, which also keeps its completion callback
    /// from restarting the loop.
    /// </summary>
    public void StopTutorial()
    {
        finger.SetActive(false);
        DOTween.Kill("StartFingerAnimation", false);
    }

    /// <summary>
    /// 制作关卡
    /// </summary>

    private BlockData.Level CreateVacancyLevel(BlockData.Level level, int fakeCount)
    {
        BlockData.Level CreateLevel = new BlockData.Level();
        CreateLevel.num = level.num;
        CreateLevel.width = level.width;
        CreateLevel.height = level.height;
        CreateLevel.locked = level.locked;
        CreateLevel.blockcount = level.blockcount;
        CreateLevel.isFake = level.isFake;
        CreateLevel.isDouble = level.isDouble;
        CreateLevel.isRotate = level.isRotate;
        CreateLevel.isReverse = level.isReverse;
        CreateLevel.isClear = level.isClear;
        CreateLevel.rotateIndex = new byte[0];

        // A level without obstacle data keeps a null hinder, which GenerateHinder reads as none.
        if (level.hinder != null) {
            int length = level.hinder.Length;
            CreateLevel.hinder = new byte[length];
            Array.Copy(level.hinder, CreateLevel.hinder, length);
        }
        List<byte[]> newLevels = new List<byte[]>(level.level);
        List<byte> newIndexs = new List<byte>(level.index);
        int createFake = fakeCount;
        int originFake = level.blockcount;

        // A source that already has fakes only gets the shortfall. Example: fakeCount 3 with 7
        // index entries and blockcount 5 gives 3 - 2 = 1, never below 0.
        if (level.isFake == true) {
            createFake = Mathf.Max(0, fakeCount - (newIndexs.Count - originFake));
            FWDebugUtil.LogNote("VacancyLevel,fakeCount,{0}", createFake);
        }
        // Capped at the number of real pieces because each fake needs a distinct source piece; a
        // larger count would leave the retry loop below with no new piece to pick.
        if (createFake > originFake) {
            createFake = originFake;
        }

        var findIndex = SharedList<int>.GetList();
        // Pooled lists can come back with old contents, so the list is emptied before it is used
        // to track picked pieces.
        findIndex.Clear();
        for (int fakeIndex = 0; fakeIndex < createFake; fakeIndex++) {
            // Random.Range with int bounds excludes the maximum, so picks fall in 0 to originFake
            // - 1, the real pieces only.
            int useIndex = UnityEngine.Random.Range(0, originFake);
            if (findIndex.Contains(useIndex) == false) {
                newIndexs.Add((byte)newLevels.Count);
                newLevels.Add(level.level[useIndex]);
                findIndex.Add(useIndex);
            }
            else {
                fakeIndex -= 1;
            }
        }
        SharedList<int>.PutList(findIndex);
        CreateLevel.level = newLevels.ToArray();
        CreateLevel.index = newIndexs.ToArray();
        return CreateLevel;
    }

    /// <summary>
    /// Loads a level in which only some pieces start in the tray. It creates the fake copies, then
    /// picks vacancyCount distinct random real pieces, clamped to blockcount so the retry loop
    /// ends. Every fake is added to the vacancy list as well. Example: 6 real pieces, vacancyCount
    /// 2 and 8 index entries could give {4,1,6,7}. Real pieces not on the list are locked onto the
    /// board by GenerateVacancyBlock. That step must follow GenerateBlock, which creates the roots,
    /// and come before the tray layout, which lays out only vacancy pieces. Tutorial and rotate
    /// mode are always off here.
    /// </summary>
    public void LoadLevelVacancy(BlockData.Level level, int vacancyCount, int fakeCount)
    {
        //----设置教学模式------
        mIsTutorial = false;
        mIsRotateMode = false;
        mFixedShadowPointLockToNull = false;
        mBoardEmptyCount = 0;
        moveCount = 0;
        //----积木关卡数据------
        mCurrentLevel = CreateVacancyLevel(level, fakeCount);
        mVacancyIndex.Clear();
        //----缺失积木块数------
        int blockCount = mCurrentLevel.blockcount;
        if (vacancyCount > blockCount) {
            vacancyCount = blockCount;
        }
        mVacancyIndex.Clear();
        for (int i = 0; i < vacancyCount; i++) {
            int randomIndex = UnityEngine.Random.Range(0, blockCount);
            if (mVacancyIndex.Contains(randomIndex) == false) {
                mVacancyIndex.Add(randomIndex);
            }
            else {
                i -= 1;
            }
        }
        for (int arrayI = blockCount, arrayMax = mCurrentLevel.index.Length; arrayI < arrayMax; arrayI++) {
            mVacancyIndex.Add(arrayI);
        }
        //----o(MUST) 首先确定底盘大小----
        BlocksFooter.footer.footer.width = (mCurrentLevel != null) ? mCurrentLevel.width : 9;
        BlocksFooter.footer.footer.height = (mCurrentLevel != null) ? mCurrentLevel.height : 6;
        //----o(MUST) 确定摆放积木的大小----
        var inits = BlocksFooter.footer.validInitFooters;
        // Same layout search as LoadLevel, but only vacancy pieces need to fit in the tray.
        for (int i = 0; i < 5; i++) {
            BlocksFooter.footer.initFooter.width = inits[i].width;
            BlocksFooter.footer.initFooter.height = inits[i].height;
            BlocksFooter.footer.initFooter.zoom = inits[i].zoom;
            BlocksFooter.footer.initFooter.Dimension = inits[i].Dimension;
            if (IsVacancyInitPosition() == true) {
                FWDebugUtil.LogNote("validInitFooter, {0}", i);
                break;
            }
        }
        //----o(DISPLAY) 绘制正式底盘-----
        GenerateBoard();
        //----o(DISPLAY) 绘制障碍物----
        GenerateHinder();
        //----o(MUST) 生成搭积木----
        GenerateBlock();
        //----o(MUST) 生成缺失积木----
        GenerateVacancyBlock();
        //----o(DISPLAY) 生成搭积木----
        GeneratePixBoard();
        GenerateVacancyPixBlock();
        UpdateBoardEmptyCount();
    }

    /// <summary>
    /// Same dry run as IsVaildInitPosition, but pieces that are not in mVacancyIndex are skipped,
    /// since they stay on the board.
    /// </summary>
    private bool IsVacancyInitPosition()
    {
        List<BoardInfo> initInfos = new List<BoardInfo>();
        for (int x = 0; x < BlocksFooter.footer.initFooter.width; x++) {
            for (int y = 0; y < BlocksFooter.footer.initFooter.height; y++) {
                var boardInfo = new BoardInfo();
                boardInfo.point = new BlockPoint(x, y);
                boardInfo.index = BlockPuzzle.FREE_INDEX;
                boardInfo.isUp = (x + y) % 2 == 0;
                initInfos.Add(boardInfo);
            }
        }
        for (int arrayI = 0; arrayI < mCurrentLevel.index.Length; arrayI++) {
            int widgetIndex = mCurrentLevel.index[arrayI];
            if (mVacancyIndex.Contains(widgetIndex) == true) {
                vaildInitPosition.SetData(mCurrentLevel.level[widgetIndex], widgetIndex, mCurrentLevel.isReverse);
                var point = vaildInitPosition.PixBlockPosition(initInfos);
                if (point.x == -100) {
                    return false;
                }
                else {
                    vaildInitPosition.SetInitValidPosition(initInfos, point, true);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Does nothing on a normal level, where the vacancy list is empty. Otherwise every root whose
    /// mRootIndex is not in the list is placed at its first init point, written into mBoardInfos,
    /// locked, made unclickable and shown at board scale. Its tray copy is hidden, and for a real
    /// piece its hint is marked used and hidden, so hints and the tutorial skip it. ClickUseReply
    /// calls this again after freeing the board, so the locked pieces take back their cells.
    /// </summary>
    private void GenerateVacancyBlock()
    {
        if (mVacancyIndex.Count < 1) {
            return;
        }
        for (int i = 0, max = mBoxWidgetRoots.Count; i < max; i++) {
            var widget = mBoxWidgetRoots[i];
            int rootIndex = widget.mRootIndex;
            if (mVacancyIndex.Contains(rootIndex) == false) {
                var blockPosition = widget.mInitPoints[0];
                widget.SetValidPosition(mBoardInfos, blockPosition);
                widget.mIsSet = true;
                widget.mIsLockVacancy = true;
                widget.mIsPermitClick = false;
                widget.transform.localScale = Vector3.one;
                widget.gameObject.SetActive(true);
                widget.SetOutline(false);
                mBoxInitRoots[i].gameObject.SetActive(false);
                if (mCurrentLevel.blockcount > i) {
                    var widgetHint = mBoxHintRoots[i];
                    widgetHint.mUsedHint = true;
                    widgetHint.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Vacancy version of GeneratePixBlock: only vacancy pieces are placed in the tray, included in
    /// the centring box and reparented. This keeps pieces locked on the board from pulling the
    /// tray's centre.
    /// </summary>
    private void GenerateVacancyPixBlock()
    {
        var footer = BlocksFooter.footer.initFooter;
        drawPoint.transform.localPosition = Vector3.zero;
        for (int useIndex = 0; useIndex < mCurrentLevel.index.Length; useIndex++) {
            int widgetIndex = mCurrentLevel.index[useIndex];
            if (mVacancyIndex.Contains(widgetIndex) == false) {
                continue;
            }
            var blockPosition = PixBlockPosition(mBoxInitRoots[widgetIndex]);
            if (blockPosition.x != -100) {
                mBoxInitRoots[widgetIndex].SetInitValidPosition(mInitInfos, blockPosition, true);
                Vector3 blockPositionVector3 = footer.PuzzleToWorld(blockPosition.x, blockPosition.y);
                mBoxWidgetRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxWidgetRoots[widgetIndex].transform.localPosition = blockPositionVector3;
                mBoxShadowRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxShadowRoots[widgetIndex].transform.localPosition = blockPositionVector3;
                mBoxInitRoots[widgetIndex].transform.parent = drawPoint.transform;
                mBoxInitRoots[widgetIndex].transform.localPosition = blockPositionVector3;
            }
        }

        // The bounding box covers only the cells of vacancy tray copies.
        float minX = 9999f, maxX = -9999f;
        float minY = 9999f, maxY = -9999f;
        for (int i = 0; i < mBoxInitRoots.Count; i++) {
            int rootIndex = mBoxInitRoots[i].mRootIndex;
            if (mVacancyIndex.Contains(rootIndex) == false) {
                continue;
            }
            for (int j = 0; j < mBoxInitRoots[i].mBoxWidgets.Count; j++) {
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.x < minX) {
                    minX = mBoxInitRoots[i].mBoxWidgets[j].transform.position.x;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.x > maxX) {
                    maxX = mBoxInitRoots[i].mBoxWidgets[j].transform.position.x;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.y < minY) {
                    minY = mBoxInitRoots[i].mBoxWidgets[j].transform.position.y;
                }
                if (mBoxInitRoots[i].mBoxWidgets[j].transform.position.y > maxY) {
                    maxY = mBoxInitRoots[i].mBoxWidgets[j].transform.position.y;
                }
            }
        }

        var drawPoint_transform = drawPoint.transform;
        var drawPoint_position = drawPoint_transform.position;
        float differenceX = ((minX - drawPoint_position.x) + (maxX - drawPoint_position.x)) / 2;
        float differenceY = ((minY - drawPoint_position.y) + (maxY - drawPoint_position.y)) / 2;
        float pointX = drawPoint_transform.position.x - differenceX;
        float pointY = drawPoint_transform.position.y - differenceY;

        Vector3 pointV3 = drawPoint_transform.parent.InverseTransformPoint(new Vector3(pointX, pointY, 0));
        pointV3.x = Mathf.FloorToInt(pointV3.x + 0.5f);
        pointV3.y = Mathf.FloorToInt(pointV3.y + 0.5f);
        pointV3.z = 0;
        drawPoint.transform.localPosition = pointV3;

        // Locked pieces are skipped so that SetPoints does not replace the board points they were
        // given by GenerateVacancyBlock.
        for (int widgetIndex = 0; widgetIndex < mBoxWidgetRoots.Count; widgetIndex++) {
            int rootIndex = mBoxWidgetRoots[widgetIndex].mRootIndex;
            if (mVacancyIndex.Contains(rootIndex) == false) {
                continue;
            }
            mBoxWidgetRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxWidgetRoots[widgetIndex].UpdateVector3Int();
            mBoxShadowRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxShadowRoots[widgetIndex].UpdateVector3Int();
            mBoxInitRoots[widgetIndex].transform.parent = drawRoot.transform;
            mBoxInitRoots[widgetIndex].UpdateVector3Int();
            mBoxWidgetRoots[widgetIndex].SetPoints(drawPoint, false);
            mBoxShadowRoots[widgetIndex].SetPoints(drawPoint, false);
            mBoxInitRoots[widgetIndex].SetPoints(drawPoint, false);
        }
    }
}
