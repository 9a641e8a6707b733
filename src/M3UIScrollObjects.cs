/*
 * Moves a single column of child widgets with the drag of the parent M3UIScrollView and lays them
 * out on demand. Init must run first: it caches this transform's starting position and hooks
 * OnDragScroll, which shifts the whole object by each drag delta and then raises
 * onDragWithinBounds. RepositionNow rebuilds the cached child list and stacks the children with
 * padding, while ResetPosition and ScrollPosition jump back to the start or to a fixed offset from
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Lays out the child widgets in a single column and moves them along with the drag of the parent scroll view.
/// Children tagged "HideWithIn" are left out of the layout.
/// </summary>

public class M3UIScrollObjects : MonoBehaviour
{
    public bool sorted = false;
    public bool hideInactive = true;
    public Vector2 padding = Vector2.zero;
    public Direction direction = Direction.Down;

    List<Transform> mChildren = new List<Transform>();
    M3UIScrollView mScroll;
    Vector3 mBasedOnPos;
    Transform mTrans;

    public delegate void OnDragWithinBounds();
    public OnDragWithinBounds onDragWithinBounds;

    public enum Direction
    {
        Down,
        Up
    }

    public static int SortByName(Transform a, Transform b) { return string.Compare(a.name, b.name); }

    /// <summary>
    /// Built only while the cache is empty, so later child changes show only after RepositionNow
    /// clears it, and an empty result is rebuilt on every read. Children tagged HideWithIn are
    /// skipped, and inactive ones too while hideInactive is set.
    /// </summary>
    public List<Transform> children
    {
        get
        {
            if (mChildren.Count == 0)
            {
                Transform myTrans = transform;
                mChildren.Clear();
                for (int i = 0; i < myTrans.childCount; ++i)
                {
                    Transform t = myTrans.GetChild(i);
                    if (t.tag == "HideWithIn")
                    {
                        continue;
                    }
                    if (t && t.gameObject)
                    {
                        if (!hideInactive || NGUITools.GetActive(t.gameObject)) { mChildren.Add(t); }
                    }
                }
                if (sorted) { mChildren.Sort(SortByName); }
            }
            return mChildren;
        }
    }

    /// <summary>
    /// Start position minus current position: how far drags have moved this object, with the sign
    /// flipped, and zero right after Init or ResetPosition.
    /// </summary>
    public Vector3 basedOnPos
    {
        get { return mBasedOnPos - mTrans.localPosition; }
    }

    public void Init()
    {
        mTrans = GCOptimize.X_GetComponent<Transform>(this);
        mBasedOnPos = mTrans.localPosition;
        mScroll = NGUITools.FindInParents<M3UIScrollView>(gameObject);
        if (mScroll != null)
        {
            mScroll.ForcePreAwake();
            mScroll.onDragScroll = OnDragScroll;
        }
    }

    void OnDragScroll(Vector3 delta)
    {
        mTrans.localPosition += delta;
        if (onDragWithinBounds != null)
        {
            onDragWithinBounds();
        }
    }

    #region Draggable Control
    /// reset distance to zero.
    public void ResetPosition(bool inst)
    {
        // With inst set, the scroll view is asked to pull the content back inside its bounds right
        // after the jump.
        mTrans.localPosition = mBasedOnPos; 
        if (inst && mScroll != null)
        {
            mScroll.RestrictWithinBounds(true);
        }
    }

    /// <summary>
    /// Needs Init to have found the scroll view.
    /// </summary>
    public void SetDragSvGap(float svGapVal)
    {
        mScroll.momentumAmount = svGapVal;
    }

    public void ScrollPosition(bool inst, int yRel)
    {
        // yRel is an offset on y from the start position; 100 puts the object 100 units above
        // where Init found it.
        mTrans.localPosition = mBasedOnPos + new Vector3(0,yRel,0);
        if (inst && mScroll != null)
        {
            mScroll.RestrictWithinBounds(true);
        }
    }
    #endregion

    /// <summary>
    /// Two passes: the first measures each child's widget bounds, scaled by its localScale, gathers
    /// column and row bounds and fits any BoxCollider to the child; the second places each child
    /// from those bounds.
    /// </summary>
    static void RepositionVariableSize(List<Transform> children, Vector2 padding, Direction direction)
    {
        float x = 0f;
        float y = 0f;
        // Column is fixed at 1, so each row holds one child and rows is one more than the child
        // count.
        int Column = 1;
        int rows = Column > 0 ? children.Count / Column + 1 : 1;
        int cols = Column > 0 ? Column : children.Count;
        Bounds[,] bounds = new Bounds[rows, cols];
        Bounds[] boundsCol = new Bounds[cols];
        Bounds[] boundsRow = new Bounds[rows];
        int col = 0;
        int row = 0;
        for (int i = 0, imax = children.Count; i < imax; ++i) {
            Transform t = children[i];
            Bounds b = NGUIMath.CalculateRelativeWidgetBounds(t);
            Vector3 scale = t.localScale;
            b.min = Vector3.Scale(b.min, scale);
            b.max = Vector3.Scale(b.max, scale);
            bounds[row, col] = b;
            boundsCol[col].Encapsulate(b);
            boundsRow[row].Encapsulate(b);
            if (++col >= Column && Column > 0) {
                col = 0;
                row++;
            }
            BoxCollider boxCollider = t.GetComponent<Collider>() as BoxCollider;
            if (boxCollider != null)  {
                // The collider keeps the child's height and depth, is centred on the widget bounds
                // at z -1.75, and is a fixed 400 wide.
                Vector3 bc = b.center;   bc.z = -1.75f;
                boxCollider.center = bc; /// in-center surfaceGrid relative this item's pivot
                boxCollider.size = new Vector3(400, b.size.y, b.size.z); /// able to drag via BoxX size 
            }
        }

        col = 0;
        row = 0;
        for (int i = 0, imax = children.Count; i < imax; ++i) {
            Transform t = children[i];
            Bounds b = bounds[row, col];
            Bounds colBounds = boundsCol[col];
            Bounds rowBounds = boundsRow[row];
            Vector3 pos = t.localPosition;
            pos.x = x + b.extents.x - b.center.x;
            pos.x += b.min.x - colBounds.min.x + padding.x;

            // Down stacks rows below 0 and Up above it. Example with Down, padding.y 5 and two
            // children 100 high centred on their pivots: the first goes to y -55 with its top at
            // -5, y grows to 110, and the second goes to -165, leaving a gap of 10.
            if (direction == Direction.Down) {
                pos.y = -y - b.extents.y - b.center.y;
                pos.y += (b.max.y - b.min.y - rowBounds.max.y + rowBounds.min.y) * 0.5f - padding.y;
            } else {
                pos.y = y + b.extents.y - b.center.y;
                pos.y -= (b.max.y - b.min.y - rowBounds.max.y + rowBounds.min.y) * 0.5f - padding.y;
            }

            x += (colBounds.max.x - colBounds.min.x) + padding.x * 2f;
            t.localPosition = pos;

            if (++col >= Column && Column > 0) {
                col = 0;
                row++;
                x = 0f;
                y += rowBounds.size.y + padding.y * 2f;
            }
        }
    }

    /// <summary>
    /// You can call this function to reposition objects at points of time rather than doing so each Update().
    /// </summary>
    public void RepositionNow()
    {
        // Clearing first makes children rebuild, so added, removed or reactivated children are
        // picked up.
        mChildren.Clear();
        List<Transform> ch = children;
        if (ch.Count > 0) RepositionVariableSize(ch, padding, direction);
    }
}
