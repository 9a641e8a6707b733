// Stand-in for NGUI's EventDelegate (NGUI is not here): one void() callback in a List<EventDelegate> such as
// UIButton.onClick or UIToggle.onChange, given in code or, as a prefab wires it, by a behaviour and the name of
// its method (mTarget, mMethodName); Execute runs a list in order (one-shot entries are dropped after their run).
using System;
using System.Collections.Generic;

[Serializable]
public partial class EventDelegate
{
    public delegate void Callback();

    public bool oneShot = false;

    [NonSerialized] Callback mCallback;
    [UnityEngine.SerializeField] UnityEngine.MonoBehaviour mTarget;
    [UnityEngine.SerializeField] string mMethodName;

    public EventDelegate() { }

    public EventDelegate(Callback call) { mCallback = call; }

    Callback callback
    {
        get
        {
            if (mCallback == null && (object)mTarget != null && !string.IsNullOrEmpty(mMethodName))
                mCallback = (Callback)Delegate.CreateDelegate(typeof(Callback), mTarget, mMethodName);
            return mCallback;
        }
    }

    // A callback bound to a disabled behaviour does not run, as in NGUI.
    public bool isEnabled
    {
        get
        {
            if (callback == null) return false;
            UnityEngine.Behaviour b = mCallback.Target as UnityEngine.Behaviour;
            return (object)b == null || b.enabled;
        }
    }

    public bool Execute()
    {
        if (callback == null) return false;
        mCallback();
        return true;
    }

    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        for (int i = 0; i < list.Count; )
        {
            EventDelegate del = list[i];
            if (del == null || !del.isEnabled) { ++i; continue; }
            del.Execute();
            // The callback may have edited the list: go on from where this entry now is.
            if (i >= list.Count || list[i] != del) continue;
            if (del.oneShot) { list.RemoveAt(i); continue; }
            ++i;
        }
    }
}
