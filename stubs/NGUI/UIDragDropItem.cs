// Stand-in for NGUI's UIDragDropItem and the drag-and-drop example's DragDropRoot (NGUI is not here). A press
// on the item remembers the touch; the drag starts on OnDragStart (within the restriction; after
// pressAndHoldDelay for PressAndHold); with cloneOnDrag a copy is dragged instead. While dragged the item's
// collider is off (so the ray finds the surface beneath), it is moved under DragDropRoot.root when there is one,
// and follows the touch on screen; on OnDragEnd it is released onto the object under the touch and goes back
// under its own parent where it was dropped. The hooks OnDragDropStart/Move/Release/End are for subclasses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UIDragDropItem : MonoBehaviour
{
    public enum Restriction { None, Horizontal, Vertical, PressAndHold }

    public static List<UIDragDropItem> draggedItems = new List<UIDragDropItem>();

    public Restriction restriction = Restriction.None;
    public bool cloneOnDrag = false;
    public float pressAndHoldDelay = 1f;
    public bool interactable = true;

    [NonSerialized] protected Transform mTrans;
    [NonSerialized] protected Transform mParent;
    [NonSerialized] protected Collider mCollider;
    [NonSerialized] protected UIRoot mRoot;
    [NonSerialized] protected bool mPressed = false;
    [NonSerialized] protected bool mDragging = false;
    [NonSerialized] protected UICamera.MouseOrTouch mTouch;
    [NonSerialized] protected float mDragStartTime = 0f;

    protected virtual void Awake()
    {
        mTrans = transform;
        mCollider = GetComponent<Collider>();
    }

    protected virtual void OnDisable()
    {
        if (mDragging) StopDragging(UICamera.hoveredObject);
    }

    protected virtual void Start()
    {
        if (mTrans == null) Awake();
        mRoot = NGUITools.FindInParents<UIRoot>(mTrans.parent);
    }

    protected virtual void OnPress(bool isPressed)
    {
        if (!interactable || UICamera.currentTouchID == -2 || UICamera.currentTouchID == -3) return;
        if (isPressed)
        {
            if (mPressed) return;
            mTouch = UICamera.currentTouch;
            mDragStartTime = Time.unscaledTime + pressAndHoldDelay;
            mPressed = true;
        }
        else if (mPressed && mTouch == UICamera.currentTouch)
        {
            mPressed = false;
            if (!mDragging) mTouch = null;
        }
    }

    protected virtual void Update()
    {
        if (restriction == Restriction.PressAndHold && mPressed && !mDragging && mDragStartTime < Time.unscaledTime)
            StartDragging();
    }

    protected virtual void OnDragStart()
    {
        if (!interactable || !enabled || mTouch == null || mTouch != UICamera.currentTouch) return;
        if (restriction == Restriction.PressAndHold) return;
        Vector2 d = mTouch.totalDelta;
        if (restriction == Restriction.Horizontal && Mathf.Abs(d.x) < Mathf.Abs(d.y)) return;
        if (restriction == Restriction.Vertical && Mathf.Abs(d.x) > Mathf.Abs(d.y)) return;
        StartDragging();
    }

    public virtual void StartDragging()
    {
        if (!interactable || mDragging) return;
        if (mTrans == null) Awake();
        if (cloneOnDrag)
        {
            mPressed = false;
            GameObject clone = NGUITools.AddChild(mTrans.parent != null ? mTrans.parent.gameObject : null, gameObject);
            Transform ct = clone.transform;
            ct.localPosition = mTrans.localPosition;
            ct.localRotation = mTrans.localRotation;
            ct.localScale = mTrans.localScale;
            UIDragDropItem item = clone.GetComponent<UIDragDropItem>();
            if (item != null)
            {
                item.mTouch = mTouch;
                item.mPressed = true;
                item.cloneOnDrag = false;
                item.mRoot = mRoot;
                item.OnDragDropStart();
            }
            if (UICamera.currentTouch != null) UICamera.currentTouch.dragged = clone;
            mTouch = null;
        }
        else
        {
            mDragging = true;
            OnDragDropStart();
        }
    }

    protected virtual void OnDrag(Vector2 delta)
    {
        if (!interactable || !mDragging || !enabled || mTouch != UICamera.currentTouch) return;
        OnDragDropMove(delta);
    }

    protected virtual void OnDragEnd()
    {
        if (!interactable || !enabled || mTouch != UICamera.currentTouch) return;
        StopDragging(UICamera.hoveredObject);
    }

    public void StopDragging(GameObject go = null)
    {
        if (!mDragging) return;
        mDragging = false;
        OnDragDropRelease(go);
    }

    protected virtual void OnDragDropStart()
    {
        if (!draggedItems.Contains(this)) draggedItems.Add(this);
        mDragging = true;
        mParent = mTrans.parent;
        if (mCollider != null) mCollider.enabled = false;
        if (DragDropRoot.root != null) mTrans.parent = DragDropRoot.root;
        NGUITools.MarkParentAsChanged(gameObject);
    }

    // Moves the item by the touch's movement on screen, in the plane it lies in.
    protected virtual void OnDragDropMove(Vector2 delta)
    {
        Camera cam = UICamera.currentCamera;
        if (cam == null) cam = NGUITools.FindCameraForLayer(gameObject.layer);
        if (cam == null)
        {
            float adj = (mRoot != null) ? mRoot.pixelSizeAdjustment : 1f;
            mTrans.localPosition += (Vector3)(delta * adj);
            return;
        }
        Vector3 sp = cam.WorldToScreenPoint(mTrans.position);
        mTrans.position = cam.ScreenToWorldPoint(sp + (Vector3)delta);
    }

    protected virtual void OnDragDropRelease(GameObject surface)
    {
        if (mCollider != null) mCollider.enabled = true;
        if (mParent != null && mTrans.parent != mParent) mTrans.parent = mParent;
        NGUITools.MarkParentAsChanged(gameObject);
        OnDragDropEnd();
    }

    protected virtual void OnDragDropEnd()
    {
        draggedItems.Remove(this);
        mParent = null;
        mTouch = mPressed ? mTouch : null;
    }

    public static bool IsDragged(GameObject go)
    {
        foreach (UIDragDropItem item in draggedItems) if (item.gameObject == go) return true;
        return false;
    }
}

// The transform dragged items are carried under (the one on the last enabled DragDropRoot).
public partial class DragDropRoot : MonoBehaviour
{
    public static Transform root;

    void OnEnable() { root = transform; }

    void OnDisable() { if (root == transform) root = null; }
}
