/*
 * Drives one cell widget of a triangle or hexa block and lets the player drag the BoxWidgetRoot
 * that owns it. Create spawns the pooled prefab for the current mode. Awake caches child sprites
 * and their prefab depths, and SetData picks sprite, flip, size and depth for the block type; the
 * other public methods adjust that look later. NGUI press and drag messages lift the root under
 * DragDropRoot.root, keep it under the finger and hand it back to BlockPuzzle.main on release. The
 * static draggedItems list is shared by all handlers.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.NGUI;

public class BoxWidgetHandler : MonoBehaviour
{
    /// <summary>
    /// When false, triangle sprites, glow, outline and shadow are flipped vertically and use the
    /// second offsets.
    /// </summary>
    internal bool mIsUp;
    internal UISprite mBoxSprite;
    internal BlockBoxType mBlockType;

    internal UISprite mBoxOutline;
    internal UISprite mBoxShadow;
    /// <summary>
    /// Taken from the parent's BoxWidgetRoot on press and cleared when the puzzle refuses the
    /// press; SetOutline reads its mIsSet flag.
    /// </summary>
    internal BoxWidgetRoot mWidgetRoot;
    internal NGUILazyTexture glow;

    /// <summary>
    /// Prefab depths captured in Awake; every later depth is this base plus an offset. SetData
    /// overwrites mBoxDepth with 4 for INIT, SHADOW and HINT blocks.
    /// </summary>
    internal int mBoxDepth;
    internal int mBoxOutDepth;
    internal int mBoxShdDepth;

    /// <summary>
    /// Indexed by SetData's index; the eight names repeat, giving 48 entries, so index 0..47 is
    /// valid here.
    /// </summary>
    internal static string[] BlockUri = new string[] {
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    "tri-block-pink" , "tri-block-sky",
    "tri-block-green", "tri-block-orange",
    "tri-block-violet", "tri-block-purple",
    "tri-block-red", "tri-block-yellow",
    };

    /// <summary>
    /// 32 entries, so hexa mode accepts index 0..31.
    /// </summary>
    internal static string[] HexaUri = new string[]
    {
    "hexa-block-pink" , "hexa-block-sky",
    "hexa-block-green", "hexa-block-orange",
    "hexa-block-violet", "hexa-block-purple",
    "hexa-block-red", "hexa-block-yellow",
    "hexa-block-pink" , "hexa-block-sky",
    "hexa-block-green", "hexa-block-orange",
    "hexa-block-violet", "hexa-block-purple",
    "hexa-block-red", "hexa-block-yellow",
    "hexa-block-pink" , "hexa-block-sky",
    "hexa-block-green", "hexa-block-orange",
    "hexa-block-violet", "hexa-block-purple",
    "hexa-block-red", "hexa-block-yellow",
    "hexa-block-pink" , "hexa-block-sky",
    "hexa-block-green", "hexa-block-orange",
    "hexa-block-violet", "hexa-block-purple",
    "hexa-block-red", "hexa-block-yellow",
    };

    internal static string BlockEmptyUri = "tri-block-in-2";
    internal static string HexaEmptyUri = "hexa-block-in-2";
    internal static string TriOutlineUri = "tri-block-out";
    internal static string HexaOutlineUri = "hexa-block-out";

    /// <summary>
    /// Element 0 is used for up-pointing triangles and element 1 for down-pointing ones.
    /// </summary>
    static Vector3[] TwoOffset = new Vector3[]
    {
        new Vector3(0.0f,-2.5f,0.0f),
        new Vector3(0.0f, 2.5f,0.0f),
    };

    static UIBasicSprite.Flip[] BlockFlips = new UIBasicSprite.Flip[]
    {
        UIBasicSprite.Flip.Vertically,
        UIBasicSprite.Flip.Nothing,
    };
    /// <summary>
    /// Offsets 2 and 4 place the shadow at rest (down- and up-pointing); offsets 3 and 5 are used
    /// by SetOutline while the outline shows.
    /// </summary>
    static Vector3 ShadowOffset2 = new Vector3(4, -6);
    static Vector3 ShadowOffset4 = new Vector3(8, -8);


    static Vector3 ShadowOffset3 = new Vector3(4, -6);
    static Vector3 ShadowOffset5 = new Vector3(8, -8);

    /// <summary>
    /// Each child is looked up by path and is optional here, but SetData uses the sprite, outline,
    /// shadow, glow and collider directly, so a prefab used with SetData needs all of them.
    /// </summary>
    void Awake()
    {
        GameObject box = M5UIPrefs.GO_FindCall_X(gameObject, "X");

        if (box != null)
        {
            mBoxSprite = GCOptimize.X_GetComponent<UISprite>(box);
            mBoxDepth = mBoxSprite.depth;
        }
        GameObject outline = M5UIPrefs.GO_FindCall_X(gameObject, "Outline");
        if (outline != null)
        {
            mBoxOutline = GCOptimize.X_GetComponent<UISprite>(outline);
            mBoxOutDepth = mBoxOutline.depth;
            outline.SetActive(false);
        }
        GameObject boxShd = M5UIPrefs.GO_FindCall_X(gameObject, "X/shadow");
        if (boxShd != null)
        {
            mBoxShadow = GCOptimize.X_GetComponent<UISprite>(boxShd);
            mBoxShdDepth = mBoxShadow.depth;
            boxShd.SetActive(false);
        }
        GameObject boxGlow = M5UIPrefs.GO_FindCall_X(gameObject, "X/glow");
        if (boxGlow != null)
        {
            glow = GCOptimize.X_GetComponent<NGUILazyTexture>(boxGlow);
            // The glow starts one depth above the box sprite and fully transparent; ClearAnimation
            // fades it in and out.
            glow.depth = mBoxDepth + 1;
            glow.alpha = 0.0f;
        }
        mGo = gameObject;
        mTrans = gameObject.transform;
        mPressed = false;
        mIsDragging = false;

        mCollider = GCOptimize.X_GetComponent<BoxCollider>(gameObject);
        if ( mCollider != null )
        {
            // Input starts off; SetData turns it on for NORMAL blocks only.
            mCollider.enabled = false;
            mCollider.size = new Vector3(GameDefine.clickSize[0], GameDefine.clickSize[1], 1);
        }
    }

    public void SetData(int index, bool isUp, BlockBoxType blockType)
    {
        // Only NORMAL blocks accept input and show a shadow; INIT, SHADOW and HINT are
        // display-only.
        bool isStrong = blockType == BlockBoxType.NORMAL;

        mIsUp = isUp;
        mBlockType = blockType;

        // Resetting to white first keeps the 0.38 alpha applied below from compounding across
        // repeated calls.
        mBoxSprite.color = Color.white;

        mCollider.enabled = isStrong;
        mIsDragging = false;
        mPressed = false;
        mWidgetRootParent = null;

        mBoxShadow.gameObject.SetActive(isStrong);
        glow.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);

        mBoxSprite.keepAspectRatio = UIWidget.AspectRatioSource.Free;

        if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            mBoxSprite.spriteName = BlockUri[index];
            mBoxSprite.flip = (!mIsUp) ? BlockFlips[0] : BlockFlips[1];
            mBoxSprite.transform.localPosition = (mIsUp) ? TwoOffset[0] : TwoOffset[1];
            glow.flip = (!mIsUp) ? BlockFlips[0] : BlockFlips[1];

            mBoxOutline.spriteName = TriOutlineUri;
            mBoxOutline.flip = (!mIsUp) ? BlockFlips[0] : BlockFlips[1];
            mBoxOutline.transform.localPosition = (mIsUp) ? TwoOffset[0] : TwoOffset[1];

            mBoxShadow.SetDimensions(120, 112);
            mBoxShadow.flip = (!mIsUp) ? BlockFlips[0] : BlockFlips[1];
            mBoxShadow.transform.localPosition = (!mIsUp) ? ShadowOffset2 : ShadowOffset4;
            if (mBlockType == BlockBoxType.NORMAL)
            {
                mBoxSprite.SetDimensions(82, 73);
                // With a prefab depth of 10 this puts the sprite at 13 and the glow at 14, above
                // the shadow and outline raised by the same 3.
                mBoxSprite.depth = mBoxDepth + 3;
                glow.depth = mBoxDepth + 3 + 1;
                mBoxShadow.depth = mBoxShdDepth+ 3;
                mBoxOutline.depth = mBoxOutDepth+ 3;
            }
            else if (mBlockType == BlockBoxType.INIT )
            {
                mBoxSprite.SetDimensions(78, 72);
                // Writing 4 into mBoxDepth makes later SetOverlayDepth and ClearAnimation calls
                // build on 4 instead of the prefab depth.
                mBoxSprite.depth = 4;
                mBoxDepth = 4;
            }
            else if (mBlockType == BlockBoxType.SHADOW || mBlockType == BlockBoxType.HINT)
            {
                mBoxSprite.SetDimensions(82, 73);
                mBoxSprite.depth = 4;
                mBoxDepth = 4;
            }
        }
        else
        {
            if (BlockGameMode.gameInt == BlockGameType.SQUARE)
            {

            }
            else if (BlockGameMode.gameInt == BlockGameType.HEXA)
            {
                // Hexa blocks get no flip or position offset, only names, sizes and depths.
                mBoxOutline.spriteName = HexaOutlineUri;
                mBoxSprite.spriteName = HexaUri[index];

                if (mBlockType == BlockBoxType.NORMAL)
                {
                    mBoxSprite.SetDimensions(92, 86);
                    mBoxSprite.depth = mBoxDepth + 3;
                    glow.depth = mBoxDepth + 3 + 1;
                    mBoxShadow.depth = mBoxShdDepth + 3;
                    mBoxOutline.depth = mBoxOutDepth + 3;
                }
                else if (mBlockType == BlockBoxType.INIT)
                {
                    mBoxSprite.SetDimensions(88, 82);
                    mBoxSprite.depth = 4;
                    mBoxDepth = 4;
                }
                else if (mBlockType == BlockBoxType.SHADOW || mBlockType == BlockBoxType.HINT)
                {
                    mBoxSprite.SetDimensions(92, 86);
                    mBoxSprite.depth = 4;
                    mBoxDepth = 4;
                }
            }
        }

        //빈공간.
        if (mBlockType == BlockBoxType.INIT )
        {
            // INIT blocks replace the coloured name chosen above with the empty-cell sprite of the
            // mode.
            if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
            {
                mBoxSprite.spriteName = BlockEmptyUri;
            }
            else if (BlockGameMode.gameInt == BlockGameType.HEXA)
            {
                mBoxSprite.spriteName = HexaEmptyUri;
            }
        }
        else if (mBlockType == BlockBoxType.SHADOW ||
                mBlockType == BlockBoxType.HINT )
        {
            // SHADOW and HINT blocks keep their colour but drop to 38% alpha.
            Color col = mBoxSprite.color;
            col.a = 0.38f;
            mBoxSprite.color = col;
        }
    }
    /// <summary>
    /// Does nothing for non-NORMAL blocks. Showing the outline also forces the shadow on and, in
    /// triangle mode, moves it to offsets 3/5 at width 120; hiding restores offsets 2/4 at width
    /// 116.
    /// </summary>
    public void SetOutline(bool isShow)
    {
        if (mBlockType != BlockBoxType.NORMAL)
        {
            return;
        }

        mBoxOutline.gameObject.SetActive(isShow);

        if (isShow)
        {
            mBoxShadow.gameObject.SetActive(true);
            if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
            {
                mBoxShadow.transform.localPosition = (!mIsUp) ? ShadowOffset3 : ShadowOffset5;
                mBoxShadow.width = 120;
            }
            else if (BlockGameMode.gameInt == BlockGameType.HEXA)
            {

            }
        }
        else
        {
            if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
            {
                mBoxShadow.transform.localPosition = (!mIsUp) ? ShadowOffset2 : ShadowOffset4;
                mBoxShadow.width = 116;
            }


            if (mWidgetRoot != null)
            {
                // The shadow stays hidden once the root reports mIsSet; with no root its
                // visibility is left as it was.
                mBoxShadow.gameObject.SetActive(!mWidgetRoot.mIsSet);
            }
        }
    }       
    public void SetOverlayDepth( bool isOverlay, int d )
    {
        // Outside overlay NORMAL blocks sit 4 above their cached depths and others at them.
        // Example: cached sprite depth 10, NORMAL gives 14; overlay with d = 20 gives 30.
        int initDepth = mBlockType == BlockBoxType.NORMAL ? 4 : 0;
        if ( mBoxSprite != null )
        {
            mBoxSprite.depth = isOverlay ? mBoxDepth + d : initDepth+ mBoxDepth;
            glow.alpha = 0.0f;
        }
        if (mBoxOutline != null)
        {
            mBoxOutline.depth = isOverlay ? mBoxOutDepth + d : initDepth+ mBoxOutDepth;
        }
        if (mBoxShadow != null)
        {
            mBoxShadow.depth = isOverlay ? mBoxShdDepth + d : initDepth+ mBoxShdDepth;
        }
    }

    public void ClearAnimation2(float delay)
    {
        // Killing with completion makes a running bounce finish first, so its OnComplete restores
        // the position before the new start is read.
        DOTween.Kill(mBoxSprite.gameObject, true);

        if (mBlockType != BlockBoxType.NORMAL)
            return;

        Transform trans = mBoxSprite.cachedTransform;
        Vector3 pos = trans.localPosition;
        // The sprite rises 36 units and comes back: two yoyo loops of 0.052 s each, then
        // OnComplete snaps it to the exact start position.
        Vector3 end = pos + new Vector3(0, 36, 0);

        mBoxSprite.alpha = 1.0f;
        Tweener tween = trans.DOLocalMove( end, 0.052f, false).SetLoops(2, LoopType.Yoyo);
        tween.SetTarget(mBoxSprite.gameObject);
        tween.OnComplete(() =>
        {
            mBoxSprite.cachedTransform.localPosition = pos;
        });
        tween.SetDelay(delay);
        tween.SetAutoKill();
        tween.PlayForward();

    }

    public void ClearAnimation(float delay)
    {
        // Earlier glow tweens are killed without completing, so their OnComplete does not run; the
        // alpha reset below covers that.
        DOTween.Kill(glow.gameObject, false);

        if (mBlockType != BlockBoxType.NORMAL)
            return;

        glow.depth = mBoxSprite.depth + 1;
        glow.alpha = 0.0f;

        Sequence sequence = DOTween.Sequence();
        sequence.SetTarget(glow.gameObject);

        sequence.OnComplete(() =>
        {
            glow.alpha = 0.0f;
        });
        // After the delay the glow fades to 0.68 over 0.12 s, then back to 0 over 0.28 s, 0.4 s in
        // all.
        sequence.Insert(0f, glow.DOSpriteFade(0.68f, .12f)).Append(glow.DOSpriteFade(0.0f, .28f)).SetDelay(delay);
        sequence.SetAutoKill();
        sequence.PlayForward();
    }

    public static BoxWidgetHandler Create(GameObject parent)
    {
        BoxWidgetHandler boxWidget = null;

        // HEXA mode spawns the hexa prefab; every other mode spawns the triangle prefab, both at
        // zero local position.
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            boxWidget = PrefabPoolExtensions.Spawn<BoxWidgetHandler>(parent, "addons/blockfun/HexaWidget", Vector3.zero);
        }
        else
        {
            boxWidget = PrefabPoolExtensions.Spawn<BoxWidgetHandler>(parent, "addons/blockfun/BoxWidget", Vector3.zero);
        }


        return boxWidget;
    }

    /// <summary>
    /// Whether the widget root currently sits under the drag root.
    /// </summary>

    public bool isStaying { get { return DragDropRoot.root == mWidgetRoot.transform.parent; } }


    /// <summary>
    /// Whether the drag operation can currently start.
    /// </summary>

    public bool interactable
    {
        // Without a collider the widget reports not interactable and the setter has no effect.
        get { return (mCollider != null) ? mCollider.enabled : false; }
        set { if (mCollider != null) mCollider.enabled = value; }
    }

    /// <summary>
    /// Offsets the drag by the touch movement made before the drag started.
    /// </summary>

    public bool smoothDragStart = true;

    /// <summary>
    /// -100 means no touch owns the drag; StartDragging claims the current touch ID, and OnDrag and
    /// OnDragEnd ignore any other touch.
    /// </summary>
    int mDragID = -100;


    [System.NonSerialized]
    protected GameObject mGo;
    [System.NonSerialized]
    protected BoxCollider mCollider;
    [System.NonSerialized]
    protected Transform mTrans;

    bool mIsDragging;
    bool mPressed;

    Transform mWidgetRootParent;
    Plane mPlane;
    /// <summary>
    /// Touch movement made before the drag began; subtracting it keeps the shape from jumping by
    /// the drag threshold.
    /// </summary>
    Vector2 mDragStartOffset;
    /// <summary>
    /// Last point where the touch ray met mPlane, in world space.
    /// </summary>
    Vector3 mLastPos;
   
    [System.NonSerialized]
    protected float mPixelAdjustment = 1f;

    protected virtual void OnEnable() { }

    /// <summary>
    /// Stop the drag operation.
    /// </summary>

    protected virtual void OnDisable()
    {
        // Disabling mid-drag releases the shape so it is not left under the drag root.
        if (mIsDragging)
        {
            StopDragging(UICamera.hoveredObject);
        }
    }
    void Start()
    {
        mGo = gameObject;
        mTrans = transform;

        mIsDragging = false;
        mPressed = false;
    }

    void OnPress(bool isPressed)
    {

        // NGUI reports the right and middle mouse buttons as touch IDs -2 and -3; they are ignored
        // here and in the drag handlers.
        if ( UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3 )
        {
            return;
        }


        if (isPressed)
        {
            // A second press before release is ignored.
            if (!mPressed)
            {
                mPressed = true;
                mDragID = -100;
                mLastPos = UICamera.lastHit.point;
                // Later drag rays are intersected with this plane, which passes through the hit
                // point and faces along the widget's back axis.
                mPlane = new Plane(mTrans.rotation * Vector3.back, mLastPos);

                // The whole shape is moved, not this single cell, so the parent's BoxWidgetRoot is
                // what gets registered and positioned.
                mWidgetRoot = GCOptimize.X_GetComponent<BoxWidgetRoot>(mTrans.parent);

				if(mWidgetRoot != null )
                {
                    BlockPuzzle puzzle = BlockPuzzle.main;
                    if (puzzle != null)
                    {
                        puzzle.mLastFixedShadowPoint = null;
                        puzzle.SetDragCurrentRoot(mWidgetRoot);
                    }

                    // Without a puzzle, or when SetDragCurrentRoot refuses this root, the press is
                    // cancelled, so no drag follows.
                    if(puzzle == null || puzzle.mCurrentRoot == null )
                    {
                        mWidgetRoot = null;
                        mPressed = false;
                        mWidgetRootParent = null;
                        return;
                    }

                    // Full scale is restored before the bounds are measured, so the offset below
                    // uses the shape's drag size.
                    mWidgetRoot.transform.localScale = Vector3.one;

                    Vector3 localLast = mWidgetRoot.transform.InverseTransformPoint(mLastPos);
                    Bounds bb = NGUIMath.CalculateRelativeWidgetBounds(mWidgetRoot.transform);

                    // Centres the shape horizontally on the finger and puts its bottom edge
                    // tapOffset above it, in the root's local units. Example: bounds min.y -40,
                    // finger y -50, tapOffset 30 gives diffPass.y -20, so the root moves up 20 and
                    // its bottom lands at -20.
                    Vector3 diffPass = bb.center - localLast;
                    diffPass.y = bb.min.y - localLast.y - GameDefine.tapOffset;   
                    Vector3 pass = mWidgetRoot.transform.localPosition;
                    mWidgetRoot.transform.localPosition = pass - diffPass;
                    
                    AudioSourceMgr.PlaySound( 508 ,false, -1.0f, -1.0f, 0.0f);

                    // The current parent is remembered so release can put the shape back; it is
                    // taken from under the drag root only when it is not already there.
                    if (!isStaying)
                    {
                        mWidgetRootParent = mWidgetRoot.transform.parent;

                        if (DragDropRoot.root != null)
                        {
                            mWidgetRoot.transform.parent = DragDropRoot.root;
                        }
                    }
                    // After reparenting, NGUI widgets must re-find their panel, which this
                    // triggers.
                    NGUITools.MarkParentAsChanged (mWidgetRoot.gameObject);
                }
		        else
		        {
			        FWDebugUtil.LogError( mTrans.parent.name );
		        } 
            }
        }
        else
        {
            if (mPressed)
            {
                mPressed = false;
                mDragID = -100;

                // Skipped while the root is still listed in draggedItems; OnDragDropRelease does
                // this restore and update in that case.
                if (!draggedItems.Contains(mWidgetRoot) &&  mWidgetRoot != null)
                {
                    if (mWidgetRootParent != null && isStaying)
                    {
                        mWidgetRoot.transform.parent = mWidgetRootParent;
                    }

                    BlockPuzzle puzzle = BlockPuzzle.main;
                    if (puzzle != null && puzzle.mCurrentRoot != null)
                    {
                        puzzle.UpdateCurrentRootValidPosition();
                    }
                
                    NGUITools.MarkParentAsChanged (mWidgetRoot.gameObject);
                }
            }
        }
        // Reached after both press and release unless one of the early returns above was taken.
        mIsDragging = false;
    }

    /// <summary>
    /// Start the drag event.
    /// </summary>

    protected virtual void OnDragStart()
    {
        if ( UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3 )
        {
            return;
        }

        // A drag begins only after a press that the puzzle accepted.
        if (!enabled || !mPressed) return;
        StartDragging();
    }

    public virtual void StartDragging()
    {
        if (smoothDragStart)
        {
            mDragStartOffset = UICamera.currentTouch.totalDelta;
        }

        // The first touch to start a drag keeps ownership until release.
        if (mDragID == -100)
        {
            mDragID = UICamera.currentTouchID;
        }
        if (!mIsDragging)
        {
            // OnDragDropStart runs once per drag even if StartDragging is called again.
            mIsDragging = true;
            OnDragDropStart();
        }
    }

    void OnDrag(Vector2 delta)
    {
        if ( UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3 )
        {
            return;
        }

        if (!enabled || mDragID != UICamera.currentTouchID) return;

        // Suppresses the click NGUI would otherwise send when this touch is released.
        UICamera.currentTouch.clickNotification = UICamera.ClickNotification.None;

        if (mIsDragging)
        {
            Vector2 currentPos = UICamera.currentTouch.pos;
            // Shifting the screen point back by mDragStartOffset lets the shape follow as if the
            // drag had begun at the press point.
            Ray ray = smoothDragStart ?
                UICamera.currentCamera.ScreenPointToRay((Vector3)currentPos - (Vector3)mDragStartOffset) :
                UICamera.currentCamera.ScreenPointToRay(currentPos);

            float dist = 0f;

            // A ray that misses the plane moves nothing this frame.
            if (mPlane.Raycast(ray, out dist))
            {
                Vector3 currentPosition = ray.GetPoint(dist);
                Vector3 diff = currentPosition - mLastPos;
                mLastPos = currentPosition;

                // Update the position

                bool isDrag = !(diff.x == 0f && diff.y == 0f);
                {
                    if (mWidgetRoot != null && isDrag)
                    {
                        Vector3 localLast = mWidgetRoot.transform.InverseTransformPoint(mLastPos);
                        Bounds bb = NGUIMath.CalculateRelativeWidgetBounds(mWidgetRoot.transform);

                        Vector3 diffPass = bb.center - localLast;
                        diffPass.y = bb.min.y - localLast.y - GameDefine.tapOffset;
                        Vector3 pass = mWidgetRoot.transform.localPosition;
                        mWidgetRoot.transform.localPosition = pass - diffPass;

                        BlockPuzzle puzzle = BlockPuzzle.main;
                        if (puzzle != null && puzzle.mCurrentRoot != null)
                        {
                            puzzle.CheckCurrentRootValidPosition();
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// End the drag event.
    /// </summary>

    protected virtual void OnDragEnd()
    {
        // Only the touch that owns the drag can end it.
        if (!enabled || mDragID != UICamera.currentTouchID) return;

        StopDragging(UICamera.hoveredObject);
    }

	public void StopDragging( GameObject go = null ) 
    {
        // Guards against releasing twice, as OnDragEnd, OnDisable and focus loss can all call
        // this.
        if (mIsDragging)
        {
            mIsDragging = false;
            OnDragDropRelease(go);
        }
    }


    /// <summary>
    /// Notification sent to the dragged object when the drag event starts.
    /// </summary>

    void OnDragDropStart()
    {
        // Add this item to the list of draggedItems
        if (!draggedItems.Contains(mWidgetRoot)) draggedItems.Add(mWidgetRoot);

        if (mWidgetRoot != null)
        {
            // SwitchCrash is turned off for the length of the drag and back on in
            // OnDragDropRelease.
            mWidgetRoot.SwitchCrash( false );

            NGUITools.MarkParentAsChanged (mWidgetRoot.gameObject);
        }
    }


    /// <summary>
    /// Notification sent to the dragged object when the drag event finishes or gets interrupted.
    /// </summary>

    void OnDragDropRelease(GameObject surface)
    {
        if ( mWidgetRoot != null )
        {
            // The saved parent is restored only while the shape still sits under the drag root.
            if (mWidgetRootParent != null && isStaying)
            {
                mWidgetRoot.transform.parent = mWidgetRootParent;
            }
            

            mWidgetRoot.SwitchCrash( true );


            BlockPuzzle puzzle = BlockPuzzle.main;
            if ( puzzle != null && puzzle.mCurrentRoot != null )
            {
                // The puzzle settles the shape's final position only while it still has a current
                // root.
                puzzle.UpdateCurrentRootValidPosition();
            }
            NGUITools.MarkParentAsChanged (mWidgetRoot.gameObject);
        }
        OnDragDropEnd();
    }

    /// <summary>
    /// Clean up properties after the drag operation has ended.
    /// </summary>

    void OnDragDropEnd()
    {
        // Ends the shape's membership in the shared list, letting a later release go through
        // OnPress's restore path.
        draggedItems.Remove(mWidgetRoot);
    }

    /// <summary>
    /// Static, so every handler sees the same set of dragged roots.
    /// </summary>
    public static List<BoxWidgetRoot> draggedItems = new List<BoxWidgetRoot>();


    protected void OnApplicationFocus(bool focus)
    {
        // Losing focus ends a drag as if released over nothing.
        if (!focus)
        {
            StopDragging(null);
        }
    }

}

/// <summary>
/// CompareTo reports whether an item is source, usable as a predicate once source is set; Unity's
/// == also makes a destroyed object equal null.
/// </summary>
public static class BoxWidgetRootFinder
{
    public static BoxWidgetRoot source;
    public static bool CompareTo(BoxWidgetRoot item)
    {
        return item == source;
    }
}
