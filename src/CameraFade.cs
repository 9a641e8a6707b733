using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Fades the screen through a full-screen black widget above the UI: StartAlphaFade tweens its
/// alpha and then calls back. A new fade replaces one still running, without its callback.
/// </summary>
public static class CameraFade
{
    private const int OverlayDepth = 10000;
    private static UIWidget mOverlay = null;

    public static void StartAlphaFade(float targetAlpha, float duration, float delay, float ease, TweenCallback onDone)
    {
        UIWidget overlay = GetOverlay();
        DOTween.Kill(overlay, false);
        overlay.gameObject.SetActive(true);
        overlay.SetDimensions(Screen.width, Screen.height);

        // The ease comes from Lua as a number: the index of the DOTween ease.
        Tweener t = DOTween.To(() => overlay.alpha, a => overlay.alpha = a, targetAlpha, duration);
        t.SetTarget(overlay).SetDelay(delay).SetEase((Ease)(int)ease).OnComplete(() =>
        {
            // Fully transparent, the overlay is put away so that it shows in no widget list.
            if (overlay.alpha <= 0f) { overlay.gameObject.SetActive(false); }
            if (onDone != null) { onDone(); }
        });
    }

    private static UIWidget GetOverlay()
    {
        if (mOverlay != null) { return mOverlay; }

        GameObject go = new GameObject("CameraFade");
        if (M5UI2DParent.ParentCanvas != null) { go.transform.parent = M5UI2DParent.ParentCanvas.transform; }
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;

        mOverlay = go.AddComponent<UIWidget>();
        mOverlay.depth = OverlayDepth;
        mOverlay.color = new Color(0f, 0f, 0f, 0f);
        return mOverlay;
    }
}
