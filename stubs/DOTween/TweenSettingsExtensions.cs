// Stand-in for DOTween's fluent tween settings (DOTween is not here): each returns the tween it was
// given. Loops, delay and speed-based are taken only before the tween starts and not once nested.

namespace DG.Tweening
{
    public static partial class TweenSettingsExtensions
    {
        static bool Settable(Tween t)
        {
            return t != null && t.active && !t.startupDone && t.sequenceParent == null;
        }

        public static T SetId<T>(this T t, object id) where T : Tween
        {
            if (t != null && t.active) t.id = id;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null && t.active) t.target = target;
            return t;
        }

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween
        {
            if (t != null && t.active) t.autoKill = autoKillOnCompletion;
            return t;
        }

        /// <summary>loops -1 plays forever; 0 counts as 1.</summary>
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            if (!Settable(t)) return t;
            t.loops = loops < 0 ? -1 : loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            return t.SetEase(ease, 1.70158f);
        }

        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            t.easeOvershootOrAmplitude = overshoot;
            t.easePeriod = 0;
            return t;
        }

        /// <summary>Waits delay seconds before the first loop; on a sequence, before the whole
        /// timeline.</summary>
        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (Settable(t)) t.delay = delay;
            return t;
        }

        /// <summary>The duration given becomes a speed: units (or degrees) a second.</summary>
        public static T SetSpeedBased<T>(this T t, bool isSpeedBased = true) where T : Tween
        {
            if (Settable(t) && !(t is Sequence)) t.isSpeedBased = isSpeedBased;
            return t;
        }

        /// <summary>true: the tween runs on unscaled time, ignoring Time.timeScale.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null && t.active) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null && t.active) t.onComplete = action;
            return t;
        }
    }
}
