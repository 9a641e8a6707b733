// Stand-in for NGUI's UIInput, UIProgressBar and UISlider (NGUI is not here; there is no keyboard text). An
// input keeps its value (cut to characterLimit), shows it on its label (the label's first text is the default
// text shown while empty), runs onChange when the value changes and onSubmit on Submit or Return while
// selected; Backspace deletes a character. A progress bar keeps a 0..1 value (snapped to numberOfSteps),
// shows it on its foreground widget (fillAmount of a Filled sprite, else the drawn region) and thumb, and runs
// onChange; a slider also takes its value from a press or drag on it.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class UIInput : MonoBehaviour
{
    public static UIInput current;

    public UILabel label;
    public int characterLimit = 0;
    public bool interactable = true;
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField] protected string mValue = "";
    [NonSerialized] protected string mDefaultText = "";
    [NonSerialized] protected bool mStarted = false;

    public string value
    {
        get { return mValue ?? ""; }
        set { Set(value, true); }
    }

    protected virtual void Start() { Init(); UpdateLabel(); }

    protected void Init()
    {
        if (mStarted) return;
        mStarted = true;
        if (label != null) mDefaultText = label.text;
    }

    public void Set(string text, bool notify)
    {
        Init();
        if (text == null) text = "";
        if (characterLimit > 0 && text.Length > characterLimit) text = text.Substring(0, characterLimit);
        if (text == (mValue ?? "")) return;
        mValue = text;
        UpdateLabel();
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    public void UpdateLabel()
    {
        if (label != null) label.text = string.IsNullOrEmpty(mValue) ? mDefaultText : mValue;
    }

    public void Submit()
    {
        if (current != null) return;
        current = this;
        try { EventDelegate.Execute(onSubmit); }
        finally { current = null; }
    }

    protected virtual void OnKey(KeyCode key)
    {
        if (!interactable || !enabled) return;
        if (key == KeyCode.Return || key == KeyCode.KeypadEnter) Submit();
        else if (key == KeyCode.Backspace && !string.IsNullOrEmpty(mValue)) value = mValue.Substring(0, mValue.Length - 1);
    }
}

public partial class UIProgressBar : MonoBehaviour
{
    public enum FillDirection { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

    public static UIProgressBar current;

    public Transform thumb;
    public int numberOfSteps = 0;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField] protected UIWidget mBG;
    [SerializeField] protected UIWidget mFG;
    [SerializeField] protected float mValue = 1f;
    [SerializeField] protected FillDirection mFill = FillDirection.LeftToRight;

    public bool isHorizontal { get { return mFill == FillDirection.LeftToRight || mFill == FillDirection.RightToLeft; } }
    public bool isInverted { get { return mFill == FillDirection.RightToLeft || mFill == FillDirection.TopToBottom; } }

    public float value
    {
        get { return (numberOfSteps > 1) ? Mathf.Round(mValue * (numberOfSteps - 1)) / (numberOfSteps - 1) : mValue; }
        set { Set(value, true); }
    }

    protected void Set(float val, bool notify)
    {
        val = Mathf.Clamp01(val);
        if (mValue == val) return;
        float before = value;
        mValue = val;
        if (before == value) return;
        ForceUpdate();
        if (notify && current == null)
        {
            current = this;
            try { EventDelegate.Execute(onChange); }
            finally { current = null; }
        }
    }

    protected virtual void Start() { ForceUpdate(); }

    public virtual void ForceUpdate()
    {
        float v = value;
        if (mFG != null)
        {
            UIBasicSprite sp = mFG as UIBasicSprite;
            if (sp != null && sp.type == UIBasicSprite.Type.Filled) sp.fillAmount = v;
            else if (isHorizontal) mFG.drawRegion = isInverted ? new Vector4(1f - v, 0f, 1f, 1f) : new Vector4(0f, 0f, v, 1f);
            else mFG.drawRegion = isInverted ? new Vector4(0f, 1f - v, 1f, 1f) : new Vector4(0f, 0f, 1f, v);
        }
        UIWidget w = (mBG != null) ? mBG : mFG;
        if (thumb != null && w != null)
        {
            Vector3[] c = w.worldCorners;
            Vector3 from = isHorizontal ? (c[0] + c[1]) * 0.5f : (c[0] + c[3]) * 0.5f;
            Vector3 to = isHorizontal ? (c[2] + c[3]) * 0.5f : (c[1] + c[2]) * 0.5f;
            thumb.position = isInverted ? Vector3.Lerp(to, from, v) : Vector3.Lerp(from, to, v);
        }
    }

    // The value at a screen point: where the ray through it meets the bar's plane, along the fill direction.
    public float ScreenToValue(Vector2 screenPos)
    {
        UIWidget w = (mBG != null) ? mBG : mFG;
        Camera cam = UICamera.currentCamera;
        if (w == null) return value;
        if (cam == null) cam = NGUITools.FindCameraForLayer(w.gameObject.layer);
        if (cam == null) return value;
        Transform t = w.cachedTransform;
        Plane plane = new Plane(t.rotation * Vector3.back, t.position);
        Ray ray = cam.ScreenPointToRay(screenPos);
        float dist;
        if (!plane.Raycast(ray, out dist)) return value;
        Vector3 lp = t.InverseTransformPoint(ray.GetPoint(dist));
        Vector3[] c = w.localCorners;
        float v = isHorizontal ? (lp.x - c[0].x) / (c[2].x - c[0].x) : (lp.y - c[0].y) / (c[1].y - c[0].y);
        v = Mathf.Clamp01(v);
        return isInverted ? 1f - v : v;
    }
}

public partial class UISlider : UIProgressBar
{
    protected override void Start()
    {
        base.Start();
        // Without a collider of its own the slider listens on its background and foreground.
        if (GetComponent<Collider>() != null) return;
        foreach (UIWidget w in new UIWidget[] { mBG, mFG })
        {
            if (w == null || w.gameObject == gameObject || w.GetComponent<Collider>() == null) continue;
            UIEventListener listener = UIEventListener.Get(w.gameObject);
            listener.onPress += delegate(GameObject go, bool isPressed) { OnPress(isPressed); };
            listener.onDrag += delegate(GameObject go, Vector2 delta) { OnDrag(delta); };
        }
    }

    protected virtual void OnPress(bool isPressed)
    {
        if (enabled && isPressed && UICamera.currentTouch != null) value = ScreenToValue(UICamera.currentTouch.pos);
    }

    protected virtual void OnDrag(Vector2 delta)
    {
        if (enabled && UICamera.currentTouch != null) value = ScreenToValue(UICamera.currentTouch.pos);
    }
}
