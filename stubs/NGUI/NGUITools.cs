// Stand-in for NGUI's NGUITools and NGUIMath (NGUI is not here): child creation, activation (activating an
// object also wakes its children when none of them is active, as NGUI does), layers, parent search, the camera
// that draws a layer, and widget bounds computed from the widgets' corners; SpringLerp is the frame-rate
// independent spring factor the scroll springs use.
using UnityEngine;

public static partial class NGUITools
{
    // A copy of the prefab under the parent, at the parent's origin with unit scale, on the parent's layer.
    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        if (prefab == null) return null;
        GameObject go = (parent != null)
            ? Object.Instantiate(prefab, parent.transform, false)
            : Object.Instantiate(prefab);
        if (go != null)
        {
            go.name = prefab.name;
            if (parent != null)
            {
                Transform t = go.transform;
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                go.layer = parent.layer;
            }
        }
        return go;
    }

    public static T FindInParents<T>(GameObject go) where T : Component
    {
        return (go == null) ? null : FindInParents<T>(go.transform);
    }

    // The nearest T on the object or its ancestors, active or not.
    public static T FindInParents<T>(Transform trans) where T : Component
    {
        for (Transform t = trans; t != null; t = t.parent)
        {
            T comp = t.GetComponent<T>();
            if (comp != null) return comp;
        }
        return null;
    }

    public static bool GetActive(Behaviour mb)
    {
        return mb != null && mb.enabled && mb.gameObject.activeInHierarchy;
    }

    public static bool GetActive(GameObject go)
    {
        return go != null && go.activeInHierarchy;
    }

    public static void SetActive(GameObject go, bool state) { SetActive(go, state, true); }

    public static void SetActive(GameObject go, bool state, bool compatibilityMode)
    {
        if (go == null) return;
        if (state) Activate(go.transform, compatibilityMode);
        else SetActiveSelf(go, false);
    }

    static void Activate(Transform t, bool compatibilityMode)
    {
        SetActiveSelf(t.gameObject, true);
        if (!compatibilityMode) return;
        for (int i = 0; i < t.childCount; ++i)
            if (t.GetChild(i).gameObject.activeSelf) return;
        for (int i = 0; i < t.childCount; ++i) Activate(t.GetChild(i), true);
    }

    public static void SetActiveSelf(GameObject go, bool state)
    {
        if (go != null && go.activeSelf != state) go.SetActive(state);
    }

    public static void SetLayer(GameObject go, int layer)
    {
        if (go == null) return;
        go.layer = layer;
        Transform t = go.transform;
        for (int i = 0; i < t.childCount; ++i) SetLayer(t.GetChild(i).gameObject, layer);
    }

    // After a reparent: every rect below re-finds its panel and is redrawn.
    public static void MarkParentAsChanged(GameObject go)
    {
        if (go == null) return;
        foreach (UIRect rect in go.GetComponentsInChildren<UIRect>()) rect.ParentHasChanged();
    }

    // Brings the panels that draw `root` up to date now instead of at the end of the frame.
    public static void ImmediatelyCreateDrawCalls(GameObject root)
    {
        if (!GetActive(root)) return;
        UIPanel panel = FindInParents<UIPanel>(root);
        if (panel != null) panel.Refresh();
        foreach (UIPanel p in root.GetComponentsInChildren<UIPanel>()) if (p != panel) p.Refresh();
    }

    // The UI camera whose culling mask holds the layer, else any camera that draws it.
    public static Camera FindCameraForLayer(int layer)
    {
        int mask = 1 << layer;
        for (int i = 0; i < UICamera.list.size; ++i)
        {
            Camera cam = UICamera.list.buffer[i].cachedCamera;
            if (cam != null && (cam.cullingMask & mask) != 0) return cam;
        }
        Camera main = Camera.main;
        if (main != null && (main.cullingMask & mask) != 0) return main;
        foreach (Camera cam in Object.FindObjectsOfType<Camera>())
            if (cam.enabled && (cam.cullingMask & mask) != 0) return cam;
        return null;
    }
}

public static partial class NGUIMath
{
    // Bounds of the active widgets under trans, in trans's local space.
    public static Bounds CalculateRelativeWidgetBounds(Transform trans) { return CalculateRelativeWidgetBounds(trans, trans, false); }

    public static Bounds CalculateRelativeWidgetBounds(Transform relativeTo, Transform content, bool considerInactive = false)
    {
        if (content == null || relativeTo == null) return new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        Bounds b = new Bounds(Vector3.zero, Vector3.zero);
        foreach (UIWidget w in content.GetComponentsInChildren<UIWidget>(considerInactive))
        {
            if (!considerInactive && !w.enabled) continue;
            foreach (Vector3 corner in w.worldCorners)
            {
                Vector3 p = relativeTo.InverseTransformPoint(corner);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }
        return b;
    }

    // Bounds of the active widgets under trans, in world space.
    public static Bounds CalculateAbsoluteWidgetBounds(Transform trans)
    {
        if (trans == null) return new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        Bounds b = new Bounds(trans.position, Vector3.zero);
        foreach (UIWidget w in trans.GetComponentsInChildren<UIWidget>())
        {
            if (!w.enabled) continue;
            foreach (Vector3 corner in w.worldCorners)
            {
                if (!any) { b = new Bounds(corner, Vector3.zero); any = true; }
                else b.Encapsulate(corner);
            }
        }
        return b;
    }

    // The share of the way a spring of this strength covers in deltaTime: each millisecond closes
    // strength/1000 of the remaining distance, so the result does not depend on the frame rate.
    public static float SpringLerp(float strength, float deltaTime)
    {
        if (deltaTime > 1f) deltaTime = 1f;
        int ms = Mathf.RoundToInt(deltaTime * 1000f);
        float step = Mathf.Clamp01(0.001f * strength);
        return 1f - Mathf.Pow(1f - step, ms);
    }

    // Pivot as a fraction of the rectangle from its bottom-left corner.
    public static Vector2 GetPivotOffset(UIWidget.Pivot pv)
    {
        Vector2 v = Vector2.zero;
        if (pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Bottom) v.x = 0.5f;
        else if (pv == UIWidget.Pivot.TopRight || pv == UIWidget.Pivot.Right || pv == UIWidget.Pivot.BottomRight) v.x = 1f;
        if (pv == UIWidget.Pivot.Left || pv == UIWidget.Pivot.Center || pv == UIWidget.Pivot.Right) v.y = 0.5f;
        else if (pv == UIWidget.Pivot.TopLeft || pv == UIWidget.Pivot.Top || pv == UIWidget.Pivot.TopRight) v.y = 1f;
        return v;
    }
}
