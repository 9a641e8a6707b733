// Stand-in for DOTween's Sequence (DOTween is not here): a timeline of nested tweens, intervals and
// callbacks that plays as one tween, with its own delay, loops, ease and OnComplete.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Enums;

namespace DG.Tweening
{
    public partial class Sequence : Tween
    {
        sealed partial class Item
        {
            internal double at;
            internal Tween tween;               // null for a callback
            internal TweenCallback callback;
            internal double applied = -1;       // last time handed to the nested tween
        }

        readonly List<Item> items = new List<Item>();
        double lastPos = -1;                    // last position applied in the current loop

        internal Sequence()
        {
            easeType = Ease.Linear;
        }

        public Sequence Append(Tween t)
        {
            return Insert((float)duration, t);
        }

        /// <summary>Nests t at atPosition (plus its own delay); from then on the sequence drives it. An
        /// endless nested tween plays one loop.</summary>
        public Sequence Insert(float atPosition, Tween t)
        {
            if (t == null || t == this || !t.active || t.sequenceParent != null) return this;
            TweenManager.Remove(t);
            t.sequenceParent = this;
            if (t.loops < 0) t.loops = 1;
            double at = atPosition + t.delay;
            t.delay = 0;
            t.delayComplete = true;
            items.Add(new Item { at = at, tween = t });
            duration = Math.Max(duration, at + t.FullDuration);
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            if (callback != null) items.Add(new Item { at = duration, callback = callback });
            return this;
        }

        internal override void ApplyLoop(int loop, double local, UpdateMode mode)
        {
            double t = duration > 0 ? local / duration : 1;
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) t = 1 - t;
            MoveTo(duration * (easeType == Ease.Linear ? t : EvaluateEase((float)t)), mode);
        }

        // Forward, items are visited in order (a later tween on the same value takes its start from
        // the earlier one's end); backward, in reverse. Callbacks fire when the position passes them.
        void MoveTo(double p, UpdateMode mode)
        {
            double from = lastPos;
            lastPos = p;
            bool fire = mode == UpdateMode.Update;
            if (p >= from)
            {
                for (int i = 0; i < items.Count && active; i++)
                {
                    Item it = items[i];
                    if (it.tween == null)
                    {
                        if (fire && from < it.at && it.at <= p) TweenManager.Fire(it.callback);
                    }
                    else if (p >= it.at) Place(it, p, mode);
                }
            }
            else
            {
                for (int i = items.Count - 1; i >= 0 && active; i--)
                {
                    Item it = items[i];
                    if (it.tween == null)
                    {
                        if (fire && p <= it.at && it.at < from) TweenManager.Fire(it.callback);
                    }
                    else if (it.tween.startupDone) Place(it, p, mode);
                }
            }
        }

        static void Place(Item it, double p, UpdateMode mode)
        {
            double local = Math.Min(Math.Max(p - it.at, 0), it.tween.FullDuration);
            if (local == it.applied) return;
            it.applied = local;
            it.tween.Goto(local, mode);
        }

        internal override void Rewind()
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                Item it = items[i];
                if (it.tween == null || !it.tween.startupDone || it.applied == 0) continue;
                it.applied = 0;
                it.tween.Goto(0, UpdateMode.Goto);
            }
            lastPos = -1;
        }
    }
}
