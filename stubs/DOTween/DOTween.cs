// Stand-in for DOTween's static entry point (DOTween is not here): settings, creation of free tweens
// and sequences, and Kill/Complete by target or id. Tweens are not pooled; a killed tween is dropped.
using DG.Tweening.Core;
using DG.Tweening.Plugins;
using DG.Tweening.Plugins.Options;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum LogBehaviour
    {
        Verbose,
        ErrorsOnly
    }

    public static partial class DOTween
    {
        // Safe mode: a tween whose target is destroyed or whose setter throws is killed instead of
        // breaking the frame, and an exception in a callback is logged and the tween goes on.
        public static bool useSafeMode = true;
        public static LogBehaviour logBehaviour = LogBehaviour.ErrorsOnly;

        // recycleAllByDefault is accepted but has no effect: this stand-in never reuses tweens.
        public static void Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null)
        {
            if (useSafeMode.HasValue) DOTween.useSafeMode = useSafeMode.Value;
            if (logBehaviour.HasValue) DOTween.logBehaviour = logBehaviour.Value;
            TweenManager.Hook();
        }

        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            TweenManager.SetCapacity(tweenersCapacity + sequencesCapacity);
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return TweenManager.Add(new TweenerCore<float, float, FloatOptions>(FloatPlugin.Instance, getter, setter, endValue, duration));
        }

        public static Sequence Sequence()
        {
            return TweenManager.Add(new Sequence());
        }

        /// <summary>Kills every playing tween whose id or target equals targetOrId (completing it first
        /// when complete is true). Returns how many were killed.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Find(targetOrId))
            {
                if (!t.active) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }

        /// <summary>Sends every tween whose id or target equals targetOrId to its end, firing its
        /// OnComplete; withCallbacks also fires the callbacks a sequence passes on the way.
        /// Endless loops are left alone. Returns how many were completed.</summary>
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Find(targetOrId))
            {
                if (t.Complete(withCallbacks)) n++;
            }
            return n;
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}
