// Stand-in for NGUI's UIPanel and UIRoot (NGUI is not here; nothing is drawn). A panel owns the widgets below it
// up to the next panel (`widgets`, in depth order, refreshed at the end of a frame in which one changed, or at
// once by Refresh), has an alpha that its widgets multiply in, a depth and sorting order, and a clip rectangle
// (baseClipRegion moved by clipOffset) that hides widgets and hits outside it. UIRoot scales its object so that
// one unit below it is one virtual pixel of activeHeight for an orthographic camera of size 1, as NGUI does.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UIPanel : UIRect
{
    public enum Clipping { None, TextureMask, SoftClip, ConstrainButDontClip }

    // Enabled panels by depth.
    public static List<UIPanel> list = new List<UIPanel>();

    [SerializeField] protected float mAlpha = 1f;
    [SerializeField] protected Clipping mClipping = Clipping.None;
    [SerializeField] protected Vector4 mClipRange = new Vector4(0f, 0f, 300f, 200f);
    [SerializeField] protected Vector2 mClipSoftness = new Vector2(4f, 4f);
    [SerializeField] protected Vector2 mClipOffset = Vector2.zero;
    [SerializeField] protected int mDepth = 0;

    [NonSerialized] List<UIWidget> mWidgets = new List<UIWidget>();
    [NonSerialized] bool mRebuild = true;

    public override float alpha
    {
        get { return mAlpha; }
        set { float a = Mathf.Clamp01(value); if (mAlpha != a) { mAlpha = a; SetDirty(); } }
    }

    public int depth
    {
        get { return mDepth; }
        set { if (mDepth != value) { mDepth = value; list.Sort(CompareFunc); SetDirty(); } }
    }

    public Clipping clipping
    {
        get { return mClipping; }
        set { if (mClipping != value) { mClipping = value; SetDirty(); } }
    }

    public bool hasClipping { get { return mClipping == Clipping.SoftClip || mClipping == Clipping.TextureMask; } }

    public Vector2 clipSoftness
    {
        get { return mClipSoftness; }
        set { if (mClipSoftness != value) { mClipSoftness = value; SetDirty(); } }
    }

    // The clip rectangle in the panel's space; without clipping, the part of the screen the panel's camera shows.
    public Vector4 finalClipRegion
    {
        get
        {
            if (mClipping != Clipping.None)
                return new Vector4(mClipRange.x + mClipOffset.x, mClipRange.y + mClipOffset.y, mClipRange.z, mClipRange.w);
            Camera cam = NGUITools.FindCameraForLayer(cachedGameObject.layer);
            if (cam != null)
            {
                Transform t = cachedTransform;
                float z = cam.WorldToScreenPoint(t.position).z;
                Vector3 a = t.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(0f, 0f, z)));
                Vector3 b = t.InverseTransformPoint(cam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, z)));
                return new Vector4((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            }
            UIRoot rt = root;
            float adj = (rt != null) ? rt.pixelSizeAdjustment : 1f;
            return new Vector4(0f, 0f, Screen.width * adj, Screen.height * adj);
        }
    }

    // The next panel up the hierarchy.
    public UIPanel parentPanel
    {
        get { Transform t = cachedTransform.parent; return (t != null) ? Find(t) : null; }
    }

    // Whether a world point is inside the clip rectangles of this panel and the panels above it.
    public bool IsVisible(Vector3 worldPos)
    {
        for (UIPanel p = this; p != null; p = p.parentPanel)
        {
            if (!p.hasClipping) continue;
            Vector3 lp = p.cachedTransform.InverseTransformPoint(worldPos);
            Vector4 r = p.finalClipRegion;
            if (Mathf.Abs(lp.x - r.x) > r.z * 0.5f || Mathf.Abs(lp.y - r.y) > r.w * 0.5f) return false;
        }
        return true;
    }

    // Whether some of the widget's rectangle is inside the clip rectangles of this panel and those above it.
    public bool IsVisible(UIWidget w)
    {
        Vector3[] corners = null;
        for (UIPanel p = this; p != null; p = p.parentPanel)
        {
            if (!p.hasClipping) continue;
            if (corners == null) corners = w.worldCorners;
            Vector4 r = p.finalClipRegion;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 c in corners)
            {
                Vector3 lp = p.cachedTransform.InverseTransformPoint(c);
                min = Vector2.Min(min, lp);
                max = Vector2.Max(max, lp);
            }
            if (max.x < r.x - r.z * 0.5f || min.x > r.x + r.z * 0.5f || max.y < r.y - r.w * 0.5f || min.y > r.y + r.w * 0.5f)
                return false;
        }
        return true;
    }

    public void SetDirty() { mRebuild = true; }

    // Re-collects the widgets this panel draws, in depth order, and marks them drawn.
    public void Refresh()
    {
        mRebuild = false;
        mWidgets.Clear();
        foreach (UIWidget w in cachedGameObject.GetComponentsInChildren<UIWidget>())
            if (w.enabled && w.panel == this) mWidgets.Add(w);
        mWidgets.Sort((a, b) => a.depth.CompareTo(b.depth));
    }

    public static int CompareFunc(UIPanel a, UIPanel b)
    {
        if (a == b) return 0;
        if (a.mDepth != b.mDepth) return a.mDepth.CompareTo(b.mDepth);
        return a.GetInstanceID().CompareTo(b.GetInstanceID());
    }

    // The panel drawing this transform: the nearest one on it or above it.
    public static UIPanel Find(Transform trans) { return Find(trans, false); }

    public static UIPanel Find(Transform trans, bool createIfMissing)
    {
        UIPanel panel = NGUITools.FindInParents<UIPanel>(trans);
        if (panel == null && createIfMissing && trans != null)
        {
            Transform top = trans;
            while (top.parent != null) top = top.parent;
            panel = top.gameObject.AddComponent<UIPanel>();
        }
        return panel;
    }

    protected virtual void OnEnable()
    {
        if (!list.Contains(this)) list.Add(this);
        list.Sort(CompareFunc);
        mRebuild = true;
    }

    protected virtual void OnDisable() { list.Remove(this); }

    protected virtual void LateUpdate()
    {
        if (mRebuild) Refresh();
    }
}

public partial class UIRoot : MonoBehaviour
{
    public enum Scaling { Flexible, Constrained, ConstrainedOnMobiles }

    public static List<UIRoot> list = new List<UIRoot>();

    public Scaling scalingStyle = Scaling.Flexible;
    public int manualWidth = 1280;
    public int manualHeight = 720;
    public int minimumHeight = 320;
    public int maximumHeight = 1536;
    public bool fitWidth = false;
    public bool fitHeight = true;

    public Scaling activeScaling
    {
        get
        {
            if (scalingStyle != Scaling.ConstrainedOnMobiles) return scalingStyle;
            return Application.isMobilePlatform ? Scaling.Constrained : Scaling.Flexible;
        }
    }

    // The screen height in virtual pixels: the real height within the limits (Flexible), or the height that
    // fits the manual size to the screen (Constrained).
    public int activeHeight
    {
        get
        {
            int h = Mathf.Max(2, Screen.height);
            if (activeScaling == Scaling.Flexible) return Mathf.Clamp(h, minimumHeight, maximumHeight);
            float screenAspect = Screen.width / (float)h;
            float manualAspect = manualWidth / (float)Mathf.Max(1, manualHeight);
            if (fitWidth && fitHeight) return (screenAspect < manualAspect) ? Mathf.RoundToInt(manualWidth / screenAspect) : manualHeight;
            if (fitWidth) return Mathf.RoundToInt(manualWidth / screenAspect);
            return manualHeight;
        }
    }

    // Virtual pixels per screen pixel.
    public float pixelSizeAdjustment { get { return GetPixelSizeAdjustment(Screen.height); } }

    public float GetPixelSizeAdjustment(int height)
    {
        height = Mathf.Max(2, height);
        return (float)activeHeight / height;
    }

    public void UpdateScale()
    {
        float size = 2f / activeHeight;
        Vector3 ls = transform.localScale;
        if (Mathf.Abs(ls.x - size) > 1e-7f || Mathf.Abs(ls.y - size) > 1e-7f || Mathf.Abs(ls.z - size) > 1e-7f)
            transform.localScale = new Vector3(size, size, size);
    }

    protected virtual void Awake() { UpdateScale(); }

    protected virtual void OnEnable() { if (!list.Contains(this)) list.Add(this); }

    protected virtual void OnDisable() { list.Remove(this); }

    protected virtual void Start() { UpdateScale(); }

    protected virtual void Update() { UpdateScale(); }
}
