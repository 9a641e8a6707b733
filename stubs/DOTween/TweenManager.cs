// Stand-in for DOTween's tween manager (DOTween is not here): keeps the playing tweens and moves them
// once a frame from the engine loop's BeforeFrame, with the engine's scaled or unscaled delta time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Core
{
    internal static partial class TweenManager
    {
        static readonly List<Tween> active = new List<Tween>();

        // Subscribes once; called again on every new tween, so a cleared event gets it back.
        internal static void Hook()
        {
            EngineLoop.BeforeFrame -= Update;
            EngineLoop.BeforeFrame += Update;
        }

        internal static void SetCapacity(int capacity)
        {
            if (active.Capacity < capacity) active.Capacity = capacity;
        }

        internal static T Add<T>(T t) where T : Tween
        {
            Hook();
            active.Add(t);
            return t;
        }

        internal static void Remove(Tween t)
        {
            active.Remove(t);
        }

        /// <summary>The top-level tweens whose id or target equals targetOrId, in creation order.</summary>
        internal static List<Tween> Find(object targetOrId)
        {
            var found = new List<Tween>();
            if (targetOrId == null) return found;
            foreach (Tween t in active)
            {
                if (t.active && (Equals(t.id, targetOrId) || Equals(t.target, targetOrId))) found.Add(t);
            }
            return found;
        }

        internal static bool IsDestroyed(object target)
        {
            return target is UnityEngine.Object o && o == null;
        }

        static void Update()
        {
            if (active.Count == 0) return;
            float dt = Time.deltaTime, unscaled = Time.unscaledDeltaTime;
            // Tweens made during this pass start moving next frame.
            foreach (Tween t in active.ToArray())
            {
                if (!t.active || !t.isPlaying) continue;
                Guard(t, () => t.Advance(t.isIndependentUpdate ? unscaled : dt));
            }
        }

        /// <summary>Runs a step of t. A destroyed target kills t; so does, in safe mode, an error in a
        /// getter or setter, instead of breaking the frame.</summary>
        internal static bool Guard(Tween t, Action step)
        {
            if (IsDestroyed(t.target))
            {
                t.Despawn();
                return false;
            }
            if (!DOTween.useSafeMode)
            {
                step();
                return true;
            }
            try
            {
                step();
                return true;
            }
            catch (Exception e)
            {
                if (DOTween.logBehaviour == LogBehaviour.Verbose)
                    Debug.LogWarning("DOTween: a tween was killed after an error in its target or setter: " + e.Message);
                t.Despawn();
                return false;
            }
        }

        /// <summary>Calls a tween callback; in safe mode an exception in it is logged and play goes on.</summary>
        internal static void Fire(TweenCallback callback)
        {
            if (callback == null) return;
            if (!DOTween.useSafeMode)
            {
                callback();
                return;
            }
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debug.LogError("DOTween: an error in a tween callback: " + e);
            }
        }
    }
}

namespace DG.Tweening.Core.Enums
{
    // Why a timeline moves: a frame update fires every callback passed on the way; a Goto (Complete
    // without callbacks) fires only the top-level tween's own OnComplete.
    public enum UpdateMode
    {
        Update,
        Goto
    }
}
