// Stand-in for DOTween's Tween, Tweener and TweenerCore (DOTween is not here): one timeline with a
// start delay, loops (Restart, Yoyo, Incremental), an ease and OnComplete, moved by the TweenManager.
using System;
using DG.Tweening.Core;
using DG.Tweening.Core.Enums;
using DG.Tweening.Plugins;

namespace DG.Tweening
{
    public enum LoopType
    {
        Restart,
        Yoyo,
        Incremental
    }

    public abstract partial class Tween
    {
        public object id;
        public object target;
        internal double duration;               // one loop; a speed-based tweener holds its speed here until startup
        internal int loops = 1;                 // -1 loops forever
        internal LoopType loopType;
        internal double delay, delayElapsed;
        internal bool delayComplete;
        internal bool autoKill = true;
        internal bool isSpeedBased;
        internal bool isIndependentUpdate;
        internal Ease easeType;
        internal float easeOvershootOrAmplitude = 1.70158f;
        internal float easePeriod;
        internal TweenCallback onComplete;
        internal bool active = true, isPlaying = true, isComplete, startupDone;
        internal Sequence sequenceParent;       // set once the tween is nested
        internal double position;               // on the whole timeline, loops included

        internal double FullDuration
        {
            get { return loops < 0 ? double.PositiveInfinity : duration * loops; }
        }

        /// <summary>Takes the start values, the first time the tween moves.</summary>
        internal virtual void Startup()
        {
            startupDone = true;
        }

        /// <summary>Applies the state at time local (0..duration) of the loop with index loop.</summary>
        internal abstract void ApplyLoop(int loop, double local, UpdateMode mode);

        /// <summary>Puts nested tweens back at their start before a loop plays again.</summary>
        internal virtual void Rewind()
        {
        }

        internal float EvaluateEase(float t)
        {
            return EaseManager.Evaluate(easeType, t, easeOvershootOrAmplitude, easePeriod);
        }

        /// <summary>Tweens play on creation; this resumes one that is not complete.</summary>
        public void PlayForward()
        {
            if (active && !isComplete && sequenceParent == null) isPlaying = true;
        }

        /// <summary>Stops and drops the tween; with complete it first jumps to its end, firing the
        /// callbacks on the way and OnComplete. A nested tween is controlled by its sequence.</summary>
        public void Kill(bool complete = false)
        {
            if (!active || sequenceParent != null) return;
            if (complete) Complete(true);
            if (active) Despawn();
        }

        internal void Despawn()
        {
            active = false;
            isPlaying = false;
            TweenManager.Remove(this);
        }

        internal bool Complete(bool withCallbacks)
        {
            if (!active || loops < 0 || sequenceParent != null || isComplete) return false;
            return TweenManager.Guard(this, () =>
            {
                delayComplete = true;
                Goto(FullDuration, withCallbacks ? UpdateMode.Update : UpdateMode.Goto);
            });
        }

        internal void Advance(double dt)
        {
            if (!delayComplete)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
                delayComplete = true;
            }
            Goto(position + dt, UpdateMode.Update);
        }

        int LoopAt(double pos)
        {
            if (duration <= 0) return loops < 0 ? 0 : loops - 1;
            if (pos >= FullDuration) return loops - 1;
            return (int)Math.Floor(pos / duration);
        }

        /// <summary>Moves the timeline to time to, passing through the end of each loop crossed.</summary>
        internal void Goto(double to, UpdateMode mode)
        {
            if (!startupDone) Startup();
            double full = FullDuration;
            // The frame clock adds up float steps; a hair short of the end counts as the end.
            if (to > full - 1e-6) to = full;
            int from = LoopAt(position), loop = LoopAt(to);
            position = to;
            for (int k = from; k < loop; k++)
            {
                ApplyLoop(k, duration, mode);
                if (!active) return;
                if (loopType != LoopType.Yoyo) Rewind();
            }
            ApplyLoop(loop, to - loop * duration, mode);
            isComplete = to >= full;
            if (!isComplete || !active) return;
            if (sequenceParent != null)
            {
                if (mode == UpdateMode.Update) TweenManager.Fire(onComplete);
                return;
            }
            isPlaying = false;
            TweenManager.Fire(onComplete);
            if (autoKill && active) Despawn();
        }
    }

    public abstract partial class Tweener : Tween
    {
        protected Tweener()
        {
            easeType = Ease.OutQuad;
        }
    }
}

namespace DG.Tweening.Core
{
    /// <summary>A tweener of a value of type T1 read and written through getter and setter; the plugin
    /// does the arithmetic on the T2 start, end and change values.</summary>
    public partial class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue, endValue, changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;
        readonly TweenPlugin<T1, T2, TPlugOptions> plugin;

        internal TweenerCore(TweenPlugin<T1, T2, TPlugOptions> plugin, DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration)
        {
            this.plugin = plugin;
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
        }

        internal override void Startup()
        {
            base.Startup();
            startValue = plugin.ConvertToStartValue(this, getter());
            changeValue = plugin.GetChange(this);
            if (isSpeedBased)
            {
                // duration held the speed in units a second
                double distance = plugin.GetDistance(this);
                duration = duration > 0 ? distance / duration : 0;
            }
        }

        internal override void ApplyLoop(int loop, double local, UpdateMode mode)
        {
            // a nested tween whose target is gone is skipped; its sequence goes on
            if (TweenManager.IsDestroyed(target)) return;
            float t = duration > 0 ? (float)(local / duration) : 1f;
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) t = 1 - t;
            setter(plugin.Evaluate(this, loopType == LoopType.Incremental ? loop : 0, t));
        }
    }
}
