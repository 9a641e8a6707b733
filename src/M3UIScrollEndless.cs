/*
 * Uses a fixed pool of SURFACE_NUM slot objects to show PAGING_NUM pages in an endless horizontal
 * or vertical list. ForceAwake must run first: it finds the parent M3UIScrollView, takes the clip
 * softness as the first slot's offset and hooks OnDragScroll. Init then creates the slots, and
 * SetCapacity sets the page count and which slots show. Each drag moves the slots and adds to
 * mBasedOnDelta, and MoveDrag turns each whole spacing of that into slots moved from one end of
 * the ring to the other with new gid values. With centerOnChild set, recycling stops and the end
 * of a drag springs the nearest slot to the centre.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Attached this script as a child of a scroll view and you can then create widgets inside
/// and have the scroll view automatically move the panel around its contents.
/// The script lets you scroll through the child widgets by positioning them side by side.
/// </summary>

public class M3UIScrollEndless : MonoBehaviour
{
	/// <summary>
	/// Distance from the centre past which the last centred slot counts as left behind, so the next
	/// centring search starts one slot over. ForceAwake resets it to an eighth of spacing rounded
	/// up, so 210 gives 27.
	/// </summary>
	int mSegSurf = 70;

	private bool mCenterOnChild;
	/// <summary>
	/// Needs mScroll, so set it only after ForceAwake; turning it on hands the end of each drag to
	/// OnMomentumFinished and also makes MoveDrag skip recycling.
	/// </summary>
	public bool centerOnChild {
		get { return mCenterOnChild; }
		set {
			mCenterOnChild = value;
			if(mCenterOnChild) mScroll.onDragFinished = OnMomentumFinished;
			else mScroll.onDragFinished = null;
		}
	}

    public enum Side
    {
        Horizontal,
        Vertical
    }
	
	public delegate void OnDragPageID(int nPageID);

    public Side side;
    
    public GameObject PrefabSurf;
	/// <summary>
	/// Number of slot objects Init creates; set it before Init, as it stays the pool size.
	/// </summary>
	public int SURFACE_NUM = 0;

    #region Propery Local Paged
    /// <summary>
    /// Index in mPagedSlots of the slot holding the lowest gid. The slots form a ring, so the slot
    /// before it, modulo SURFACE_NUM, holds the highest.
    /// </summary>
    public int pagedCar = 0;
    #endregion

    const int MAX_UNIT = 105;
    /// <summary>
    /// Last count passed to SetCapacity, read through Capa.
    /// </summary>
    private int mArrangeCapacity = 0;

    private Transform mTrans;
    private Transform mHideWithIn;

    /// <summary>
    /// Index of the slot centred last, or -1 before any centring; the next centring search starts
    /// from here.
    /// </summary>
    private int mCenterOnLastIndex = -1;
    /// <summary>
    /// Distance between neighbouring slots and the size of one recycling step; the default is 2 *
    /// MAX_UNIT = 210.
    /// </summary>
    public int spacing = MAX_UNIT * 2;
    /// <summary>
    /// Called with the gid of the page a centring springs to.
    /// </summary>
    public OnDragPageID onDragingPage;

    M3UIScrollView mScroll;
    ScrollSurface[] mPagedSlots = { };
    /// <summary>
    /// Number of pages, set by SetCapacity. Recycling runs only while it exceeds SURFACE_NUM, and a
    /// value below 1 makes disableDragIfNoPaged true.
    /// </summary>
    int PAGING_NUM = 5;
    /// <summary>
    /// Drag distance not yet turned into slot moves; OnDragScroll adds to it and the scroll methods
    /// take whole spacings off it.
    /// </summary>
    Vector3 mBasedOnDelta = Vector3.zero;
    /// <summary>
    /// This object's local position at setup; adding a slot's local position gives the slot's place
    /// in the parent's space.
    /// </summary>
    Vector3 mBasedOnPos = Vector3.zero;
    Vector3 mHideWithInPos = new Vector3(0f, 40, 6f);
    /// <summary>
    /// Offset of slot 0 from this object's origin along the scroll axis, taken from the panel's
    /// clip softness in ForceAwake and negated for vertical so slot 0 sits below the origin like
    /// the rest of the column.
    /// </summary>
    float mBaseSoftness = 2f;
    
    /// <summary>
    /// Must run before Init, centerOnChild and the drag methods, which use mScroll and
    /// mBaseSoftness. If no M3UIScrollView is found above, mScroll stays null and no drag hook is
    /// set.
    /// </summary>
    public void ForceAwake()
    {
        mTrans = GCOptimize.X_GetComponent<Transform>(this);

		mSegSurf = Mathf.CeilToInt(spacing * 0.125f);
        mBasedOnPos = mTrans.localPosition;

        mScroll = NGUITools.FindInParents<M3UIScrollView>(gameObject);

        if (mScroll != null)
        {
            mScroll.ForcePreAwake();
            Vector2 clipSoftness = mScroll.panel.clipSoftness;
            if (side == Side.Horizontal)
            {
                mBaseSoftness = clipSoftness.x;
            }
            else if (side == Side.Vertical)
            {
                mBaseSoftness = clipSoftness.y * -1;
            }
            // From here on every drag moves the slots through OnDragScroll.
            mScroll.onDragScroll = OnDragScroll;
        }
    }

	public int GapOnSurf
	{
		get { return mSegSurf; }
		set { 
			mSegSurf = value; 
		}
	}

    /// <summary>
    /// Creates the pool: each slot is a child made from PrefabSurf, gets a gid equal to its index,
    /// is placed spacing apart starting at mBaseSoftness, and stays inactive until SetCapacity. A
    /// child tagged HideWithIn is remembered with its position so ResetPosition can restore it.
    /// </summary>
    public void Init()
    {
        mTrans = transform;
        foreach (Transform child in mTrans) {
            if (child.tag == "HideWithIn") {
                mHideWithIn = child;
                mHideWithInPos = child.localPosition; break;
            }
        }
        mBasedOnPos = mTrans.localPosition;

        mPagedSlots = new ScrollSurface[SURFACE_NUM];
        for (int i = 0; i < SURFACE_NUM; ++i) {
		    GameObject goSurf = NGUITools.AddChild(gameObject, PrefabSurf);
		    goSurf.name = "Scroll-" + GCOptimize.X_IntToString(i);
		    Transform t = goSurf.transform;
		    float z = t.localPosition.z;
		    /// left to right OR up to down = 0 -= spacing, 1 -= spacing 
		    t.localPosition = side == Side.Horizontal ?
                new Vector3(mBaseSoftness + (spacing * i), 0, z) :
                new Vector3(0, mBaseSoftness + (-spacing * i), z);

		    // The prefab must carry a ScrollSurface, since s is used without a check.
		    ScrollSurface s = goSurf.GetComponent<ScrollSurface>();
            s.gid = i;
            mPagedSlots[i] = s;
		    SetScrollSurface(s, false);
		}
    }

    /// <summary>
    /// Puts every slot back where Init placed it with gid equal to its index, and clears the drag
    /// residue and pagedCar so the ring starts at slot 0 again. Slot activation and
    /// mCenterOnLastIndex are left as they are.
    /// </summary>
    public void ResetPosition()
    {
        mBasedOnDelta = Vector3.zero;
        pagedCar = 0;
        Transform t;
        float z;
        for (int i = 0; i < SURFACE_NUM; ++i) {
            t = mPagedSlots[i].transform;

            z = t.localPosition.z;
            /// left to right OR up to down = 0 -= spacing, 1 -= spacing 
            t.localPosition = side == Side.Horizontal ?
                new Vector3(mBaseSoftness + (spacing * i), 0, z) :
                new Vector3(0, mBaseSoftness + (-spacing * i), z);

            ScrollSurface s = mPagedSlots[i];
            s.gid = i;
        }
        if (mHideWithIn != null)
        { 
            mHideWithIn.localPosition = mHideWithInPos;
        }
    }

    public int Capa
    {
        get { return mArrangeCapacity; }
    }

    /// <summary>
    /// Call after Init. Resets the items of the first min(SURFACE_NUM, maxCount) slots, shows those
    /// whose gid is below the count and hides the rest. With 5 slots and 3 pages, slots 0 to 2
    /// show, 3 and 4 hide, and HideWithIn shows because slots are left over; with 20 pages all 5
    /// show and HideWithIn hides.
    /// </summary>
    public void SetCapacity(int maxCount)
    {
        mArrangeCapacity = maxCount;
        // If the first slot is missing, only the count is stored and PAGING_NUM keeps its old
        // value.
        if (mPagedSlots[0] == null)
        {
            return;
        }
        PAGING_NUM = mArrangeCapacity;

        int totalItem = Mathf.Min(SURFACE_NUM, PAGING_NUM);
        int i = 0;
        for (; i < totalItem; ++i) {
            ScrollSurface s = mPagedSlots[i];
            s.ResetItem();
            SetScrollSurface(s, s.gid < PAGING_NUM);
        }
        for (; i < SURFACE_NUM; ++i) {
            ScrollSurface s = mPagedSlots[i];
            SetScrollSurface(s, false);
        }
       
        bool showHideWithIn = totalItem < SURFACE_NUM;
        foreach (Transform child in mTrans) {
            if (child.tag == "HideWithIn") {
                NGUITools.SetActiveSelf(child.gameObject, showHideWithIn);
            }
        }
    }

    #region Interface Public

    /// <summary>
    /// Returns the pool array itself, in ring order rather than gid order once recycling has run.
    /// </summary>
    public ScrollSurface[] GetTab()
    {
        return mPagedSlots;
    }

    /// <summary>
    /// Expects the panel's clip range, whose z and w are width and height. Recycling is skipped
    /// while centring and while every page has its own slot.
    /// </summary>
    public void MoveDrag(Vector4 clipRange)
    {
        if (mCenterOnChild)
        {
            return;
        }
        if (PAGING_NUM > SURFACE_NUM) {
            if (side == Side.Horizontal) {
                HorizontalScroll(clipRange);
            }
            else if (side == Side.Vertical) {
                VerticalScroll(clipRange);
            }
        }
    }

    /// <summary>
    /// Moves every child, slots included, by the drag delta, while this object stays put;
    /// HideWithIn moves only while it is active.
    /// </summary>
    public void OnDragScroll(Vector3 delta)
    {
        mBasedOnDelta += delta;
        foreach (Transform child in mTrans) {
            if (child.tag == "HideWithIn" && !M5UITools.GetActive(child.gameObject)) {
                continue;
            }
            child.localPosition += delta;
        }
    }
    
    /// <summary>
    /// Does nothing until ForceAwake has found a scroll view.
    /// </summary>
    public void SetDragScroll(float delta)
    {
        if (mScroll == null)
        {
            return;
        }
        mScroll.Scroll(delta);
    }
    #endregion

    #region CenterOnChild
    /// <summary>
    /// Horizontal Position relative to the center of the scroll view.
    /// </summary>
    void HorizontalCenterOnChild(ref int PagedID, ref Transform closest)
    {
        // Finds the active slot whose x is nearest 0 and returns it and its gid through the ref
        // arguments, also storing its index in mCenterOnLastIndex. The search starts at the last
        // centred slot, or at slot 0 the first time, and runs in one direction only; the strict
        // comparison keeps the first slot found on a tie.
        int minDist = int.MaxValue; //minimum value
        int ptrDir = 0;
        int beCurrentID = 0;
        if (mCenterOnLastIndex == -1) {
            beCurrentID = 0;
        }
        else {
            Transform t = mPagedSlots[mCenterOnLastIndex].transform;
            ptrDir = Mathf.FloorToInt(t.localPosition.x);
            int lastDist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.x));
            // If the last centred slot is more than mSegSurf from the centre, the start moves one
            // slot, clamped to 0 and to the last slot in use: content pushed right (x > 0) means
            // the previous page, pushed left the next. For example, slot 2 at x -100 with mSegSurf
            // 27 starts the search at slot 3 and scans upward.
            if (lastDist > mSegSurf) {
                if (ptrDir > 0) {
                    beCurrentID = Mathf.Max(0, mCenterOnLastIndex >= 1 ? mCenterOnLastIndex - 1 : 0);
                }
                else {
                    beCurrentID = Mathf.Min(Mathf.Min(PAGING_NUM, SURFACE_NUM) - 1, mCenterOnLastIndex + 1);
                }
             }
            else {
                beCurrentID = mCenterOnLastIndex;
            }
        }

        // A positive x scans down toward slot 0. Zero or negative scans up, which is also the
        // first-time case, since ptrDir stays 0.
        if (ptrDir > 0) {
            for (int i = beCurrentID; i >= 0; --i) {
                Transform t = mPagedSlots[i].transform;
                if (!NGUITools.GetActive(t.gameObject)) {
                    continue;
                }
                int dist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.x));
                if (minDist > dist) {
                    closest = t; minDist = dist;
                    PagedID = mPagedSlots[i].gid;
                    mCenterOnLastIndex = i;
                }
            }
        }
        else {
            // These loops stop at the last slot that holds a page; slots are not recycled while
            // centring, so pages past the slots have none.
            for (int i = beCurrentID; i < Mathf.Min(PAGING_NUM, SURFACE_NUM); ++i) {
                Transform t = mPagedSlots[i].transform;
                if (!NGUITools.GetActive(t.gameObject)) {
                    continue;
                }
                int dist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.x));
                if (minDist > dist) {
                    closest = t; minDist = dist;
                    PagedID = mPagedSlots[i].gid;
                    mCenterOnLastIndex = i;
                }
            }
        }
    }

    /// <summary>
    /// Vertical Position relative to the center of the scroll view.
    /// </summary>
    void VerticalCenterOnChild(ref int PagedID, ref Transform closest)
    {
        // Mirrors HorizontalCenterOnChild on y with the directions swapped, because later slots
        // sit lower: content pushed up (y > 0) means the next page and an upward index scan.
        int minDist = int.MaxValue; //minimum value
        int ptrDir = 0;
        int beCurrentID = 0;
        if (mCenterOnLastIndex == -1) {
            beCurrentID = 0;
        }
        else {
            Transform t = mPagedSlots[mCenterOnLastIndex].transform;
            ptrDir = Mathf.FloorToInt(t.localPosition.y);
            int lastDist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.y));
            if (lastDist > mSegSurf) {
                if (ptrDir > 0) {
                    beCurrentID = Mathf.Min(Mathf.Min(PAGING_NUM, SURFACE_NUM) - 1, mCenterOnLastIndex + 1);
                }
                else {
                    beCurrentID = Mathf.Max(0, mCenterOnLastIndex >= 1 ? mCenterOnLastIndex - 1 : 0);
                }
            }
            else {
                beCurrentID = mCenterOnLastIndex;
            }
        }

        if (ptrDir > 0) {
            for (int i = beCurrentID; i < Mathf.Min(PAGING_NUM, SURFACE_NUM); ++i) {
                Transform t = mPagedSlots[i].transform;
                if (!NGUITools.GetActive(t.gameObject)) {
                    continue;
                }
                int dist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.y));
                if (minDist > dist) {
                    closest = t; minDist = dist;
                    PagedID = mPagedSlots[i].gid;
                    mCenterOnLastIndex = i;
                }
            }
        }
        else {
            for (int i = beCurrentID; i >= 0; --i) {
                Transform t = mPagedSlots[i].transform;
                if (!NGUITools.GetActive(t.gameObject)) {
                    continue;
                }
                int dist = Mathf.FloorToInt(Mathf.Abs(t.localPosition.y));
                if (minDist > dist) {
                    closest = t; minDist = dist;
                    PagedID = mPagedSlots[i].gid;
                    mCenterOnLastIndex = i;
                }
            }
        }
    }
    #endregion
	
	/// <summary>
	/// Sets mScroll.momentumAmount; needs ForceAwake to have found the scroll view.
	/// </summary>
	public void SetDragMomentum(float svGapVal){
		mScroll.momentumAmount = svGapVal;
	}

	/// <summary>
	/// Springs the scroll so slot item comes to the centre, then reports its gid. It is allowed
	/// only when every page has its own slot, so slot index and page match; item must be a valid
	/// slot index.
	/// </summary>
	public void SetCenterOnIndex(int item) {
        if (SURFACE_NUM < PAGING_NUM) {
            FWDebugUtil.Log("No support SetCenterOnIndex");
            return;
        }
        mCenterOnLastIndex = item;

        Transform closest = mPagedSlots[item].transform;
        if (closest != null)
        {
            int PagedID = mPagedSlots[item].gid;
            // Moving the content by minus the slot's local position aims to bring the slot to 0;
            // momentum is cleared before the spring starts.
            Vector3 offset = Vector3.zero - closest.localPosition;
            offset.Scale(mScroll.scale);
            mScroll.currentMomentum = Vector3.zero;
            SpringScroll.Begin(mScroll.gameObject, offset, 13f, (int)mScroll.side);
            if (onDragingPage != null) {
                onDragingPage(PagedID);
            }
        }
    }

    /// <summary>
    /// Drag-end handler set by centerOnChild. It picks the nearest slot for the side and springs to
    /// it as SetCenterOnIndex does; if no active slot is found, nothing moves and no page is
    /// reported.
    /// </summary>
    public void OnMomentumFinished() {
        Transform closest = null;
        int PagedID = -1;
        if (side == Side.Horizontal) {
            HorizontalCenterOnChild(ref PagedID, ref closest);
        }
        else if (side == Side.Vertical) {
            VerticalCenterOnChild(ref PagedID, ref closest);
        }
        if (closest != null) {
            Vector3 offset = Vector3.zero - closest.localPosition;
            offset.Scale(mScroll.scale);
            mScroll.currentMomentum = Vector3.zero;
            SpringScroll.Begin(mScroll.gameObject, offset, 13f, (int)mScroll.side);
            if (onDragingPage != null) {
                onDragingPage(PagedID);
            }
        }
    }

    private Vector3 BasedToPos(Transform t)
    {
        return mBasedOnPos + t.localPosition;
    }
    /// <summary>
    /// Internal use only.
    /// </summary>
    void HorizontalScroll(Vector4 clipRange)
    {
        // Turns whole spacings of the drag residue into slot moves. The int cast truncates toward
        // zero, so -450 with spacing 210 gives offset -2 and leaves -30; a residue of exactly one
        // spacing is not yet a step.
        int offset = 0; // (+) : > clipArea, (-) < clipArea
        float cellSize = spacing; /// " The setting value of CellWidth which is positive value "
        if (Mathf.Abs(mBasedOnDelta.x) > cellSize) {
            offset = (int)(mBasedOnDelta.x / cellSize);
            mBasedOnDelta.x -= offset * cellSize;
        }
        
        int SURFACE_NUM = this.SURFACE_NUM;
        if (SURFACE_NUM < 1) {
            return;
        }
        Vector3 cellStep = new Vector3(spacing, 0, 0f);
        // i is the tail slot, just before pagedCar in the ring: with 5 slots and pagedCar 0 it is
        // 4.
        int i = (SURFACE_NUM + pagedCar - 1) % SURFACE_NUM;
        float halfClip = (clipRange.z * 0.5f); // halfClip = [panel.width] / 2
        // A checked slot counts as out of view once it is more than halfClip plus two spacings
        // from 0.
        float margin = 2 * spacing;

        //Remove out-of-bounds from left to right.
        if (offset < 0) {
            int countToLoop = Mathf.Abs(offset);
            int idxChain = pagedCar;
            ScrollSurface ss = mPagedSlots[pagedCar];  /// front item
            ScrollSurface fs = mPagedSlots[i];  /// tailer item
            
            Vector3 pos = BasedToPos(ss.transform);

            // Dragged left: if pages remain after the tail and the front slot is out past the
            // left, front slots go after the tail, each one spacing on with the next gid, with the
            // count clamped to the pages left. Example with 5 slots holding gids 0 to 4, 20 pages
            // and offset -1: slot 0 gets gid 5 at slot 4's x plus 210, and pagedCar becomes 1.
            if (fs.gid < PAGING_NUM - 1 && pos.x + halfClip < -margin) {
                int extra = PAGING_NUM - fs.gid - 1;
                if (extra < countToLoop)
                {
                    countToLoop = extra;
                }
                ss = mPagedSlots[i];
                ScrollSurface s;
                /// Force revert focus to the front row 
                for (int m = 0; m < countToLoop; ++m) {
                    idxChain = (SURFACE_NUM + pagedCar + m) % SURFACE_NUM;
                    s = mPagedSlots[idxChain];
                    s.gid = ss.gid + 1;
                    s.transform.localPosition = ss.transform.localPosition + cellStep;
                    ss = s;
                    SetScrollSurface(s, s.gid < PAGING_NUM);
                }
                pagedCar = (SURFACE_NUM + idxChain + 1) % SURFACE_NUM; /// replacement's next
            }
            else {
                // No move is possible, so the residue is dropped and a later step counts only drag
                // made after this point.
                mBasedOnDelta = Vector3.zero;
            }
        }
        //Remove out-of-bounds from right to left.
        else if (offset > 0) {
            int countToLoop = Mathf.Abs(offset);
            int idxChain = i;
            ScrollSurface fs = mPagedSlots[i];  /// tailer item 
            ScrollSurface ss = mPagedSlots[pagedCar];  /// front item

            Vector3 pos = BasedToPos(fs.transform);

            // Dragged right: the mirror case moves tail slots before the front with gid one lower,
            // clamped so no gid goes below 0. Continuing the example, offset 1 with pagedCar 1
            // moves slot 0 back to gid 0 at slot 1's x minus 210 and sets pagedCar to 0.
            if (ss.gid > 0 && pos.x - halfClip > margin) {

                if (ss.gid < countToLoop)
                {
                    countToLoop = ss.gid;
                }
                fs = mPagedSlots[pagedCar];
                ScrollSurface s;
                /// Force revert focus to the back row 
                for (int m = 0; m < countToLoop; ++m) {
                    idxChain = (SURFACE_NUM + i - m) % SURFACE_NUM;
                    s = mPagedSlots[idxChain];
                    s.gid = fs.gid - 1;
                    s.transform.localPosition = fs.transform.localPosition - cellStep;
                    fs = s;
                    SetScrollSurface(s, s.gid >= 0);
                }
                // The last slot moved is the new front.
                pagedCar = idxChain;
            }
            else {
                mBasedOnDelta = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    void VerticalScroll(Vector4 clipRange)
    {
        // Same scheme on y. Slots run downward, so cellStep points up toward lower gids: a
        // negative offset moves bottom slots, from i backward, above the top with gid one lower,
        // and a positive offset moves top slots, from pagedCar on, below the bottom with gid one
        // higher.
        int offset = 0;
        float cellSize = spacing;
        if (Mathf.Abs(mBasedOnDelta.y) > cellSize) {
            offset = (int)(mBasedOnDelta.y / cellSize);
            mBasedOnDelta.y -= offset * cellSize;
        }
        
        int SURFACE_NUM = this.SURFACE_NUM;
        if (SURFACE_NUM < 1) {
            return;
        }
        Vector3 cellStep = new Vector3(0f, spacing, 0);
        /// makes the first position in every round.
        int i = (SURFACE_NUM + pagedCar - 1) % SURFACE_NUM; //0-2 (SURFACE_NUM=3)
        float halfClip = (clipRange.w * 0.5f); /// halfClip = [panel.height] / 2
        float margin = 2 * spacing;

        //Remove out-of-bounds from up to down.
        if (offset < 0) {
            int countToLoop = Mathf.Abs(offset);
            int idxChain = i;
            ScrollSurface ss = mPagedSlots[i];			/// front item
            ScrollSurface fs = mPagedSlots[pagedCar];	/// tailer item

            Vector3 pos = BasedToPos(ss.transform);

            // Content pushed down: moves happen only while the top slot is not page 0 and tail
            // slot i is more than halfClip plus margin below 0.
            if (fs.gid > 0 && pos.y + halfClip < -margin) {
                if (fs.gid < countToLoop) {
                    countToLoop = fs.gid;
                }
                ss = mPagedSlots[pagedCar];
                ScrollSurface s;
                /// Force revert focus to the top row 
                for (int m = 0; m < countToLoop; ++m) {
                    idxChain = (SURFACE_NUM + i - m) % SURFACE_NUM;
                    s = mPagedSlots[idxChain];
                    s.gid = ss.gid - 1;
                    s.transform.localPosition = ss.transform.localPosition + cellStep;
                    ss = s;
                    SetScrollSurface(s, s.gid >= 0);
                }
                // pagedCar ends on the last slot moved, which now holds the lowest gid.
                pagedCar = (SURFACE_NUM + idxChain) % SURFACE_NUM; /// replacement's next
           } else {
                mBasedOnDelta = Vector3.zero;
            }
        }
        //Remove out-of-bounds from down to up.
        else if (offset > 0) {
            int countToLoop = Mathf.Abs(offset);
            int idxChain = pagedCar;
            ScrollSurface ss = mPagedSlots[pagedCar];   /// tailer item
            ScrollSurface fs = mPagedSlots[i];  /// front item

            Vector3 pos = BasedToPos(ss.transform);

            // Content pushed up: moves happen only while pages remain after slot i's and the top
            // slot is more than halfClip plus margin above 0.
            if (fs.gid < PAGING_NUM - 1 && pos.y - halfClip > margin) {
                int extra = PAGING_NUM - fs.gid - 1;
                if (extra < countToLoop) {
                    countToLoop = extra;
                }
                ss = mPagedSlots[i];
                ScrollSurface s;
                /// Force revert focus to the bottom row 
                for (int m = 0; m < countToLoop; ++m) {
                    idxChain = (SURFACE_NUM + pagedCar + m) % SURFACE_NUM; // modulo SURFACE_NUM to avoid -(-1) 
                    s = mPagedSlots[idxChain];
                    s.gid = fs.gid + 1;
                    s.transform.localPosition = fs.transform.localPosition - cellStep;
                    fs = s;
                    SetScrollSurface(s, s.gid < PAGING_NUM);
                }
                pagedCar = (SURFACE_NUM + idxChain + 1) % SURFACE_NUM; /// replacement's next
            } else {
                mBasedOnDelta = Vector3.zero;
            }
        }
    }
    
    static void SetScrollSurface(ScrollSurface s, bool active)
    {
        NGUITools.SetActive(s.gameObject, active);
    }

    /// <summary>
    /// True when SetCapacity was given fewer than 1 page; before any SetCapacity call PAGING_NUM is
    /// 5, so it is false.
    /// </summary>
    public bool disableDragIfNoPaged
    {
        get { return PAGING_NUM < 1; }
    }
}
