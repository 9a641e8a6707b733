// Stand-in for NGUI's UICamera, the event dispatcher (NGUI is not here). Each frame the first enabled UICamera
// reads the engine stand-in's Input (fingers by fingerId; mouse buttons 0/1/2 as touch ids -1/-2/-3, skipped
// while finger 0 is down because the engine simulates the mouse with it), casts a ray through each UI camera
// (highest camera depth first) into the colliders it sees, and sends NGUI's messages with SendMessage to the
// object hit: the nearest collider wins, widget depth breaks ties, and hits outside a clipping panel or on an
// invisible widget are ignored. Per touch: OnPress(true) and selection (OnSelect) on press; OnDragStart once it
// moves past the drag threshold or onto another object, then OnDrag(delta) to the dragged object with
// OnDragOver/OnDragOut to the objects passed; on release OnDragOut and OnDragEnd, then OnPress(false), then
// OnClick (+ OnDoubleClick within 0.35 s) if released on the pressed object and clicks are still wanted
// (clickNotification), or OnDrop(dragged) to the object under the release point. The mouse without buttons
// sends OnHover; a still hover or press sends OnTooltip after tooltipDelay; navigation keys go to the selected
// object as OnKey. While a message is sent, currentTouch, currentTouchID, currentCamera, lastHit and
// hoveredObject describe the touch. The ray starts at the camera's near plane, so a UI camera at the widgets'
// depth needs a negative nearClipPlane (NGUI's UI cameras use -10).
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public partial class UICamera : MonoBehaviour
{
    public enum ClickNotification { None, Always, BasedOnDelta }

    public partial class MouseOrTouch
    {
        public Vector2 pos;             // position this frame (screen pixels)
        public Vector2 lastPos;         // position the frame before
        public Vector2 delta;           // movement this frame
        public Vector2 totalDelta;      // movement since the press
        public Camera pressedCam;
        public GameObject last;         // object under the touch when last processed
        public GameObject current;      // object under the touch now
        public GameObject pressed;      // object that got OnPress(true)
        public GameObject dragged;      // object that gets the drag events
        public float pressTime;
        public ClickNotification clickNotification = ClickNotification.Always;
        public bool touchBegan = true;
        public bool pressStarted = false;
        public bool dragStarted = false;
    }

    // Enabled UI cameras, highest camera depth first.
    public static BetterList<UICamera> list = new BetterList<UICamera>();

    public static MouseOrTouch currentTouch = null;
    public static int currentTouchID = -100;
    public static Camera currentCamera = null;
    public static RaycastHit lastHit;
    public static GameObject hoveredObject;
    public static GameObject genericEventHandler;
    public static float tooltipDelay = 1f;

    public bool useMouse = true;
    public bool useTouch = true;
    public bool useKeyboard = true;
    public bool allowMultiTouch = true;
    public int eventReceiverMask = -1;
    public float mouseDragThreshold = 4f;
    public float mouseClickThreshold = 10f;
    public float touchDragThreshold = 40f;
    public float touchClickThreshold = 40f;
    public float rangeDistance = -1f;

    static readonly Dictionary<int, MouseOrTouch> mTouches = new Dictionary<int, MouseOrTouch>();
    static readonly MouseOrTouch[] mMouse = { new MouseOrTouch(), new MouseOrTouch(), new MouseOrTouch() };
    static GameObject mSelected, mHover, mTooltip, mTipTarget, mLastClick;
    static float mTipSince, mLastClickTime;
    static Vector2 mLastMousePos;
    static readonly KeyCode[] mNavKeys = {
        KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Escape, KeyCode.Tab, KeyCode.Backspace, KeyCode.Delete,
        KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow };

    public Camera cachedCamera { get { return GetComponent<Camera>(); } }

    // The camera that processes input for all UI cameras.
    public static UICamera eventHandler { get { return list.size > 0 ? list.buffer[0] : null; } }

    public static Camera mainCamera { get { UICamera h = eventHandler; return (h != null) ? h.cachedCamera : null; } }

    // Changing the selection sends OnSelect(false) to the old object and OnSelect(true) to the new one.
    public static GameObject selectedObject
    {
        get { return mSelected; }
        set
        {
            if (mSelected == value) return;
            GameObject old = mSelected;
            mSelected = value;
            if (old != null) Notify(old, "OnSelect", false);
            if (mSelected == value && value != null) Notify(value, "OnSelect", true);
        }
    }

    public static bool IsHighlighted(GameObject go) { return go != null && mHover == go; }

    public static MouseOrTouch GetTouch(int id) { return GetTouch(id, false); }

    public static MouseOrTouch GetTouch(int id, bool createIfMissing)
    {
        if (id < 0) return (id >= -3) ? mMouse[-id - 1] : null;
        MouseOrTouch t;
        if (!mTouches.TryGetValue(id, out t) && createIfMissing)
        {
            t = new MouseOrTouch();
            t.pressTime = Time.unscaledTime;
            mTouches.Add(id, t);
        }
        return t;
    }

    public static void RemoveTouch(int id) { mTouches.Remove(id); }

    // Sends a message to an active object, and a copy to the generic event handler.
    public static void Notify(GameObject go, string funcName, object obj)
    {
        if (!NGUITools.GetActive(go)) return;
        go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
        if (genericEventHandler != null && genericEventHandler != go && NGUITools.GetActive(genericEventHandler))
            genericEventHandler.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
    }

    // The object under a screen point, over all UI cameras; sets lastHit and currentCamera when something is hit.
    public static GameObject Raycast(Vector2 screenPos)
    {
        for (int i = 0; i < list.size; ++i)
        {
            UICamera uc = list.buffer[i];
            if (!NGUITools.GetActive(uc)) continue;
            Camera cam = uc.cachedCamera;
            if (cam == null || !cam.enabled || !cam.pixelRect.Contains(screenPos)) continue;
            Ray ray = cam.ScreenPointToRay(screenPos);
            float dist = (uc.rangeDistance > 0f) ? uc.rangeDistance : float.PositiveInfinity;
            RaycastHit[] hits = Physics.RaycastAll(ray, dist, cam.cullingMask & uc.eventReceiverMask);
            bool found = false;
            RaycastHit best = default(RaycastHit);
            int bestDepth = 0;
            foreach (RaycastHit hit in hits)
            {
                GameObject go = hit.collider.gameObject;
                if (!CanReceive(go, hit.point)) continue;
                int d = RaycastDepth(go);
                float eps = 1e-4f * Mathf.Max(1f, hit.distance);
                if (!found || hit.distance < best.distance - eps || (Mathf.Abs(hit.distance - best.distance) <= eps && d > bestDepth))
                {
                    found = true;
                    best = hit;
                    bestDepth = d;
                }
            }
            if (found)
            {
                lastHit = best;
                currentCamera = cam;
                return best.collider.gameObject;
            }
        }
        return null;
    }

    // A visible widget on the object (or, without one, a rect above it that is not fully transparent) and a
    // point inside every clipping panel above it.
    static bool CanReceive(GameObject go, Vector3 point)
    {
        UIWidget w = go.GetComponent<UIWidget>();
        if (w != null)
        {
            if (!w.isVisible) return false;
        }
        else
        {
            UIRect rect = NGUITools.FindInParents<UIRect>(go);
            if (rect != null && rect.finalAlpha < 0.001f) return false;
        }
        UIPanel panel = UIPanel.Find(go.transform);
        return panel == null || panel.IsVisible(point);
    }

    // The widget's depth, or without a widget on the object, the highest depth of the widgets below it.
    static int RaycastDepth(GameObject go)
    {
        UIWidget w = go.GetComponent<UIWidget>();
        if (w != null) return w.raycastDepth;
        int depth = int.MinValue;
        foreach (UIWidget cw in go.GetComponentsInChildren<UIWidget>())
            if (cw.enabled) depth = Mathf.Max(depth, cw.raycastDepth);
        return depth == int.MinValue ? 0 : depth;
    }

    static int CompareFunc(UICamera a, UICamera b)
    {
        Camera ca = a.cachedCamera, cb = b.cachedCamera;
        float da = (ca != null) ? ca.depth : 0f, db = (cb != null) ? cb.depth : 0f;
        return db.CompareTo(da);
    }

    protected virtual void OnEnable()
    {
        if (!list.Contains(this)) list.Add(this);
        list.Sort(CompareFunc);
    }

    protected virtual void OnDisable()
    {
        list.Remove(this);
        if (list.size == 0)
        {
            mTouches.Clear();
            for (int i = 0; i < mMouse.Length; ++i) mMouse[i] = new MouseOrTouch();
            mSelected = mHover = mTooltip = mTipTarget = mLastClick = null;
            hoveredObject = null;
            currentTouch = null;
            currentTouchID = -100;
        }
    }

    protected virtual void Update()
    {
        if (eventHandler != this) return;
        if (useTouch) ProcessTouches();
        if (useMouse) ProcessMouse();
        if (useKeyboard) ProcessKeys();
        ProcessTooltip();
    }

    void ProcessTouches()
    {
        for (int i = 0; i < Input.touchCount; ++i)
        {
            Touch touch = Input.GetTouch(i);
            int id = touch.fingerId;
            MouseOrTouch t = GetTouch(id, true);
            bool pressed = touch.phase == TouchPhase.Began || t.touchBegan;
            bool unpressed = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
            t.touchBegan = false;
            t.lastPos = pressed ? touch.position : t.pos;
            t.pos = touch.position;
            t.delta = t.pos - t.lastPos;
            ProcessTouch(t, id, pressed, unpressed, false);
            if (unpressed) RemoveTouch(id);
            if (!allowMultiTouch) break;
        }
    }

    void ProcessMouse()
    {
        bool fingerIsMouse = false;
        if (Input.simulateMouseWithTouches)
            for (int i = 0; i < Input.touchCount; ++i) if (Input.GetTouch(i).fingerId == 0) fingerIsMouse = true;
        Vector2 pos = Input.mousePosition;
        bool moved = pos != mLastMousePos;
        mLastMousePos = pos;
        bool anyButton = false;
        for (int b = 0; b < 3; ++b)
        {
            bool down = Input.GetMouseButtonDown(b), up = Input.GetMouseButtonUp(b), held = Input.GetMouseButton(b);
            if (!down && !up && !held) continue;
            anyButton = true;
            if (b == 0 && fingerIsMouse) continue;
            MouseOrTouch t = mMouse[b];
            bool pressed = down || (held && !t.pressStarted);
            t.lastPos = pressed ? pos : t.pos;
            t.pos = pos;
            t.delta = t.pos - t.lastPos;
            ProcessTouch(t, -1 - b, pressed, up, true);
        }
        if (!anyButton && moved && !fingerIsMouse) SetHover(Raycast(pos));
    }

    static void SetHover(GameObject go)
    {
        hoveredObject = go;
        if (mHover == go) return;
        GameObject old = mHover;
        mHover = go;
        if (old != null) Notify(old, "OnHover", false);
        if (go != null) Notify(go, "OnHover", true);
    }

    void ProcessKeys()
    {
        if (mSelected == null) return;
        foreach (KeyCode key in mNavKeys)
            if (Input.GetKeyDown(key)) Notify(mSelected, "OnKey", key);
    }

    // One object at a time shows a tooltip: the one pressed and held still, else the one the mouse rests on.
    void ProcessTooltip()
    {
        GameObject target = null;
        foreach (MouseOrTouch t in mTouches.Values)
            if (t.pressStarted && !t.dragStarted && t.pressed != null) { target = t.pressed; break; }
        if (target == null && mMouse[0].pressStarted && !mMouse[0].dragStarted) target = mMouse[0].pressed;
        if (target == null && !mMouse[0].pressStarted) target = mHover;
        float now = Time.unscaledTime;
        if (target != mTipTarget)
        {
            if (mTooltip != null) { GameObject old = mTooltip; mTooltip = null; Notify(old, "OnTooltip", false); }
            mTipTarget = target;
            mTipSince = now;
        }
        else if (target != null && mTooltip == null && now - mTipSince >= tooltipDelay)
        {
            mTooltip = target;
            Notify(target, "OnTooltip", true);
        }
    }

    void ProcessTouch(MouseOrTouch t, int id, bool pressed, bool unpressed, bool isMouse)
    {
        currentTouch = t;
        currentTouchID = id;
        currentCamera = cachedCamera;
        t.current = Raycast(t.pos);
        hoveredObject = t.current;
        if (pressed) ProcessPress(t);
        else if (t.pressStarted) ProcessMove(t, isMouse);
        if (unpressed && t.pressStarted) ProcessRelease(t, isMouse, id);
        currentTouch = null;
        currentTouchID = -100;
    }

    static void ProcessPress(MouseOrTouch t)
    {
        t.pressStarted = true;
        t.dragStarted = false;
        t.pressed = t.current;
        t.dragged = t.current;
        t.last = t.current;
        t.clickNotification = ClickNotification.Always;
        t.totalDelta = Vector2.zero;
        t.delta = Vector2.zero;
        t.pressTime = Time.unscaledTime;
        t.pressedCam = currentCamera;
        // A press hides the tooltip; holding still shows it again after tooltipDelay.
        if (mTooltip != null) { GameObject tip = mTooltip; mTooltip = null; Notify(tip, "OnTooltip", false); }
        mTipSince = t.pressTime;
        Notify(t.pressed, "OnPress", true);
        selectedObject = t.pressed;
    }

    void ProcessMove(MouseOrTouch t, bool isMouse)
    {
        t.totalDelta += t.delta;
        float drag = isMouse ? mouseDragThreshold : touchDragThreshold;
        float click = isMouse ? mouseClickThreshold : touchClickThreshold;
        bool started = false;
        if (!t.dragStarted && (t.last != t.current || t.totalDelta.sqrMagnitude > drag * drag))
        {
            t.dragStarted = true;
            started = true;
            // The first OnDrag carries all the movement since the press.
            t.delta = t.totalDelta;
        }
        if (t.dragStarted)
        {
            if (t.pressedCam != null) currentCamera = t.pressedCam;
            if (started)
            {
                Notify(t.dragged, "OnDragStart", null);
                Notify(t.current, "OnDragOver", t.dragged);
            }
            else if (t.last != t.current)
            {
                Notify(t.last, "OnDragOut", t.dragged);
                Notify(t.current, "OnDragOver", t.dragged);
            }
            if (started || t.delta != Vector2.zero) Notify(t.dragged, "OnDrag", t.delta);
            t.last = t.current;
        }
        if (t.clickNotification == ClickNotification.BasedOnDelta && t.totalDelta.sqrMagnitude > click * click)
            t.clickNotification = ClickNotification.None;
    }

    void ProcessRelease(MouseOrTouch t, bool isMouse, int id)
    {
        t.pressStarted = false;
        if (t.dragStarted)
        {
            if (t.pressedCam != null) currentCamera = t.pressedCam;
            Notify(t.last, "OnDragOut", t.dragged);
            Notify(t.dragged, "OnDragEnd", null);
        }
        Notify(t.pressed, "OnPress", false);
        if (isMouse && id == -1) SetHover(t.current);
        float drag = isMouse ? mouseDragThreshold : touchDragThreshold;
        if (t.dragged == t.current || (t.clickNotification != ClickNotification.None && t.totalDelta.sqrMagnitude < drag * drag))
        {
            if (t.clickNotification != ClickNotification.None && t.pressed == t.current && t.pressed != null)
            {
                float now = Time.unscaledTime;
                Notify(t.pressed, "OnClick", null);
                if (mLastClick == t.pressed && now - mLastClickTime < 0.35f) Notify(t.pressed, "OnDoubleClick", null);
                mLastClick = t.pressed;
                mLastClickTime = now;
            }
        }
        else if (t.dragStarted)
        {
            Notify(t.current, "OnDrop", t.dragged);
        }
        t.dragStarted = false;
        t.pressed = null;
        t.dragged = null;
        t.last = null;
    }
}
