using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sits on a layout container and fits the container's widget to the whole screen in UI units:
/// rawWidth x rawHeight, the screen's pixels times pixelSize (UI units per pixel under the UIRoot).
/// After each fit it calls the owners that lay themselves out from it, first the AddOnStretched
/// callbacks, then the AddOnAfterStretched ones. It fits on Start, and again whenever the screen
/// size changes unless runOnlyOnce is set. A callback added after a fit is called at once.
/// </summary>
public class StretchedSticker : MonoBehaviour
{
    public bool runOnlyOnce = true;

    [NonSerialized]
    public int rawWidth = 2;
    [NonSerialized]
    public int rawHeight = 2;
    [NonSerialized]
    public float pixelSize = 1f;

    private class Callback
    {
        internal Action action;
        internal bool runOnlyOnce;
    }

    private List<Callback> mOnStretched = new List<Callback>();
    private List<Callback> mOnAfterStretched = new List<Callback>();
    private bool mIsStretched = false;
    private int mScreenWidth;
    private int mScreenHeight;

    /// <summary>
    /// A callback with runOnlyOnce is dropped after its first call.
    /// </summary>
    public void AddOnStretched(Action callback, bool runOnlyOnce)
    {
        AddCallback(mOnStretched, callback, runOnlyOnce);
    }

    public void AddOnAfterStretched(Action callback, bool runOnlyOnce)
    {
        AddCallback(mOnAfterStretched, callback, runOnlyOnce);
    }

    private void AddCallback(List<Callback> list, Action callback, bool runOnlyOnce)
    {
        if (mIsStretched)
        {
            callback();
            if (runOnlyOnce)
                return;
        }
        list.Add(new Callback() { action = callback, runOnlyOnce = runOnlyOnce });
    }

    private void Start()
    {
        Stretch();
    }

    private void Update()
    {
        if (!runOnlyOnce && (Screen.width != mScreenWidth || Screen.height != mScreenHeight))
        {
            Stretch();
        }
    }

    private void Stretch()
    {
        mScreenWidth = Screen.width;
        mScreenHeight = Screen.height;

        UIRoot root = NGUITools.FindInParents<UIRoot>(gameObject);
        pixelSize = root != null ? root.pixelSizeAdjustment : 1f;
        rawWidth = Mathf.RoundToInt(mScreenWidth * pixelSize);
        rawHeight = Mathf.RoundToInt(mScreenHeight * pixelSize);

        UIWidget widget = GetComponent<UIWidget>();
        if (widget != null)
        {
            widget.width = rawWidth;
            widget.height = rawHeight;
        }
        mIsStretched = true;

        RunCallbacks(mOnStretched);
        RunCallbacks(mOnAfterStretched);
    }

    private static void RunCallbacks(List<Callback> list)
    {
        Callback[] calls = list.ToArray();
        list.RemoveAll(item => item.runOnlyOnce);
        for (int i = 0; i < calls.Length; i++)
        {
            calls[i].action();
        }
    }
}
