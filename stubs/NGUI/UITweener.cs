// Stand-in for NGUI's UITweener and TweenScale (NGUI is not here): a tweener moves its factor from 0 to 1 over
// `duration` seconds after `delay` (on the unscaled clock when ignoreTimeScale) each Update while enabled, eased
// by `method`, once, looping or ping-ponging; a Once tween disables itself at the end and runs onFinished.
// TweenScale lerps its object's localScale from `from` to `to`.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class UITweener : MonoBehaviour
{
    public enum Method { Linear, EaseIn, EaseOut, EaseInOut, BounceIn, BounceOut }
    public enum Style { Once, Loop, PingPong }

    public static UITweener current;

    public Method method = Method.Linear;
    public Style style = Style.Once;
    public bool ignoreTimeScale = true;
    public float delay = 0f;
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();

    [NonSerialized] protected bool mStarted = false;
    [NonSerialized] protected float mStartTime = 0f;
    [NonSerialized] protected float mAmountPerDelta = 1f;
    [NonSerialized] protected float mFactor = 0f;

    // Factor change per second; its sign is the direction.
    public float amountPerDelta
    {
        get
        {
            float rate = (duration > 0f) ? 1f / duration : 1000f;
            return (mAmountPerDelta < 0f) ? -rate : rate;
        }
    }

    protected virtual void Update()
    {
        float delta = ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
        float time = ignoreTimeScale ? Time.unscaledTime : Time.time;
        if (!mStarted)
        {
            mStarted = true;
            mStartTime = time + delay;
        }
        if (time < mStartTime) return;

        mFactor += (duration > 0f) ? amountPerDelta * delta : (mAmountPerDelta < 0f ? -1f : 1f);
        if (style == Style.Loop)
        {
            if (mFactor > 1f) mFactor -= Mathf.Floor(mFactor);
        }
        else if (style == Style.PingPong)
        {
            if (mFactor > 1f) { mFactor = 1f - (mFactor - Mathf.Floor(mFactor)); mAmountPerDelta = -mAmountPerDelta; }
            else if (mFactor < 0f) { mFactor = -mFactor; mFactor -= Mathf.Floor(mFactor); mAmountPerDelta = -mAmountPerDelta; }
        }

        if (style == Style.Once && (duration <= 0f || mFactor > 1f || mFactor < 0f))
        {
            mFactor = Mathf.Clamp01(mFactor);
            Sample(mFactor, true);
            enabled = false;
            if (current != this)
            {
                UITweener before = current;
                current = this;
                try { EventDelegate.Execute(onFinished); }
                finally { current = before; }
            }
        }
        else Sample(mFactor, false);
    }

    public void Sample(float factor, bool isFinished)
    {
        float v = Mathf.Clamp01(factor);
        switch (method)
        {
            case Method.EaseIn: v = 1f - Mathf.Cos(v * Mathf.PI * 0.5f); break;
            case Method.EaseOut: v = Mathf.Sin(v * Mathf.PI * 0.5f); break;
            case Method.EaseInOut: v = 0.5f - 0.5f * Mathf.Cos(v * Mathf.PI); break;
            case Method.BounceIn: v = 1f - DG.Tweening.EaseManager.OutBounce(1f - v); break;
            case Method.BounceOut: v = DG.Tweening.EaseManager.OutBounce(v); break;
        }
        // Unlike NGUI, whose Sample also runs the eased value through the tweener's
        // animationCurve, this stub has no curve and passes the eased value to OnUpdate unchanged.
        OnUpdate(v, isFinished);
    }

    protected abstract void OnUpdate(float factor, bool isFinished);

    // The tweener of that type on the object (added when missing), restarted forward from 0, once.
    public static T Begin<T>(GameObject go, float duration) where T : UITweener
    {
        T comp = go.GetComponent<T>();
        if (comp == null) comp = go.AddComponent<T>();
        comp.mStarted = false;
        comp.duration = duration;
        comp.mFactor = 0f;
        comp.mAmountPerDelta = 1f;
        comp.style = Style.Once;
        comp.enabled = true;
        return comp;
    }
}

public partial class TweenScale : UITweener
{
    public Vector3 from = Vector3.one;
    public Vector3 to = Vector3.one;

    public Vector3 value { get { return transform.localScale; } set { transform.localScale = value; } }

    protected override void OnUpdate(float factor, bool isFinished) { value = from * (1f - factor) + to * factor; }

    public static TweenScale Begin(GameObject go, float duration, Vector3 scale)
    {
        TweenScale comp = Begin<TweenScale>(go, duration);
        comp.from = comp.value;
        comp.to = scale;
        if (duration <= 0f)
        {
            comp.Sample(1f, true);
            comp.enabled = false;
        }
        return comp;
    }
}
