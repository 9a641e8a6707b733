// Stand-in for NGUI's UIRect and UIWidget (NGUI is not here; nothing is drawn): a widget is a rectangle of
// width x height around its pivot in its transform's plane, with depth, colour and alpha. Its corners give its
// place on screen (localCorners/worldCorners; NGUI's order: bottom-left, top-left, top-right, bottom-right).
// Alpha multiplies down the rect hierarchy (finalAlpha); keepAspectRatio derives one side from the other;
// autoResizeBoxCollider keeps the object's BoxCollider on the rectangle. A change marks the widget's panel to
// refresh its widget list at the end of the frame.
using UnityEngine;

public abstract partial class UIRect : MonoBehaviour
{
    public GameObject cachedGameObject { get { return gameObject; } }
    public Transform cachedTransform { get { return transform; } }

    public abstract float alpha { get; set; }

    // Own alpha times the alpha of the nearest rect above.
    public virtual float finalAlpha
    {
        get
        {
            UIRect p = parent;
            return (p != null) ? p.finalAlpha * alpha : alpha;
        }
    }

    // The nearest rect (widget or panel) on an ancestor.
    public UIRect parent
    {
        get
        {
            Transform t = cachedTransform.parent;
            return (t != null) ? NGUITools.FindInParents<UIRect>(t) : null;
        }
    }

    public UIRoot root { get { return NGUITools.FindInParents<UIRoot>(cachedTransform); } }

    public virtual void ParentHasChanged() { }
}

public partial class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum AspectRatioSource { Free, BasedOnWidth, BasedOnHeight }

    [SerializeField] protected Color mColor = Color.white;
    [SerializeField] protected Pivot mPivot = Pivot.Center;
    [SerializeField] protected int mWidth = 100;
    [SerializeField] protected int mHeight = 100;
    [SerializeField] protected int mDepth = 0;
    [SerializeField] protected AspectRatioSource mKeepAspectRatio = AspectRatioSource.Free;
    [SerializeField] protected Vector4 mDrawRegion = new Vector4(0f, 0f, 1f, 1f);

    public bool autoResizeBoxCollider = false;
    public float aspectRatio = 1f;

    public Color color
    {
        get { return mColor; }
        set { if (mColor != value) { mColor = value; MarkAsChanged(); } }
    }

    public override float alpha
    {
        get { return mColor.a; }
        set { if (mColor.a != value) { mColor.a = value; MarkAsChanged(); } }
    }

    public int depth
    {
        get { return mDepth; }
        set { if (mDepth != value) { mDepth = value; MarkAsChanged(); } }
    }

    // The order for hit tests and drawing across panels: the panel's depth first, then the widget's.
    public int raycastDepth
    {
        get { UIPanel p = panel; return (p != null) ? p.depth * 1000 + mDepth : mDepth; }
    }

    public Vector2 pivotOffset { get { return NGUIMath.GetPivotOffset(mPivot); } }

    public AspectRatioSource keepAspectRatio
    {
        get { return mKeepAspectRatio; }
        set
        {
            if (mKeepAspectRatio == value) return;
            if (mKeepAspectRatio == AspectRatioSource.Free && mHeight > 0) aspectRatio = (float)mWidth / mHeight;
            mKeepAspectRatio = value;
        }
    }

    public virtual int minWidth { get { return 2; } }
    public virtual int minHeight { get { return 2; } }

    // With BasedOnHeight the width follows the height and cannot be set itself (and the reverse).
    public int width
    {
        get { return mWidth; }
        set { if (mKeepAspectRatio != AspectRatioSource.BasedOnHeight) SetDimensions(value, mHeight); }
    }

    public int height
    {
        get { return mHeight; }
        set { if (mKeepAspectRatio != AspectRatioSource.BasedOnWidth) SetDimensions(mWidth, value); }
    }

    public void SetDimensions(int w, int h)
    {
        if (mKeepAspectRatio == AspectRatioSource.BasedOnWidth) h = Mathf.RoundToInt(w / aspectRatio);
        else if (mKeepAspectRatio == AspectRatioSource.BasedOnHeight) w = Mathf.RoundToInt(h * aspectRatio);
        w = Mathf.Max(w, minWidth);
        h = Mathf.Max(h, minHeight);
        if (w == mWidth && h == mHeight) return;
        mWidth = w;
        mHeight = h;
        if (mKeepAspectRatio == AspectRatioSource.Free) aspectRatio = (float)w / h;
        MarkAsChanged();
        if (autoResizeBoxCollider) ResizeCollider();
    }

    // The part of the rectangle that is drawn, as fractions (left, bottom, right, top).
    public Vector4 drawRegion
    {
        get { return mDrawRegion; }
        set { if (mDrawRegion != value) { mDrawRegion = value; MarkAsChanged(); } }
    }

    // The panel that draws the widget: the nearest one on the object or above it.
    public UIPanel panel { get { return UIPanel.Find(cachedTransform); } }

    public bool isVisible
    {
        get
        {
            if (!enabled || !cachedGameObject.activeInHierarchy || finalAlpha <= 0.001f) return false;
            UIPanel p = panel;
            return p == null || p.IsVisible(this);
        }
    }

    public Vector3[] localCorners
    {
        get
        {
            Vector2 po = pivotOffset;
            float x0 = -po.x * mWidth, y0 = -po.y * mHeight;
            float x1 = x0 + mWidth, y1 = y0 + mHeight;
            return new Vector3[] { new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f) };
        }
    }

    public Vector3[] worldCorners
    {
        get
        {
            Vector3[] c = localCorners;
            Transform t = cachedTransform;
            for (int i = 0; i < 4; ++i) c[i] = t.TransformPoint(c[i]);
            return c;
        }
    }

    public virtual void MarkAsChanged()
    {
        UIPanel p = panel;
        if (p != null) p.SetDirty();
    }

    public override void ParentHasChanged() { MarkAsChanged(); }

    // The BoxCollider on the object covers the rectangle; its z (the hit order the code sets) is kept.
    public void ResizeCollider()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return;
        Vector3[] c = localCorners;
        box.center = new Vector3((c[0].x + c[2].x) * 0.5f, (c[0].y + c[2].y) * 0.5f, box.center.z);
        box.size = new Vector3(mWidth, mHeight, 0f);
    }

    protected virtual void OnEnable() { MarkAsChanged(); }

    protected virtual void OnDisable()
    {
        UIPanel p = panel;
        if (p != null) p.SetDirty();
    }

    protected virtual void Start()
    {
        if (mKeepAspectRatio == AspectRatioSource.Free && mHeight > 0) aspectRatio = (float)mWidth / mHeight;
        if (autoResizeBoxCollider) ResizeCollider();
    }
}
