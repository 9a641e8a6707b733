// Stand-in for DOTween's Transform shortcuts (DOTween is not here): each makes a tweener on the
// transform's local position, scale or rotation, with the transform as its target.
using System;
using UnityEngine;
using DG.Tweening.Core;
using DG.Tweening.Plugins;
using DG.Tweening.Plugins.Options;

namespace DG.Tweening
{
    public enum RotateMode
    {
        Fast
    }

    public static partial class ShortcutExtensions
    {
        static readonly System.Random random = new System.Random();

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            var t = new TweenerCore<Vector3, Vector3, VectorOptions>(Vector3Plugin.Instance, () => target.localPosition, x => target.localPosition = x, endValue, duration);
            t.plugOptions.snapping = snapping;
            t.target = target;
            return TweenManager.Add(t);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            var t = new TweenerCore<Vector3, Vector3, VectorOptions>(Vector3Plugin.Instance, () => target.localScale, x => target.localScale = x, endValue, duration);
            t.target = target;
            return TweenManager.Add(t);
        }

        /// <summary>Turns to the local euler angles endValue, each axis the shortest way.</summary>
        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var t = new TweenerCore<Quaternion, Vector3, QuaternionOptions>(QuaternionPlugin.Instance, () => target.localRotation, x => target.localRotation = x, endValue, duration);
            t.target = target;
            return TweenManager.Add(t);
        }

        /// <summary>Swings the local rotation by punch (euler degrees) and back, (vibrato x duration)
        /// legs at least 2, each swing smaller; the swings back reach elasticity (0..1) of the swing
        /// out, on the other side. Ends at the start rotation.</summary>
        public static TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            int legs = Math.Max(2, (int)(vibrato * duration));
            var path = new Vector3[legs];
            for (int i = 0; i < legs - 1; i++)
            {
                float strength = (legs - 1 - i) / (float)(legs - 1);
                path[i] = punch * (i % 2 == 0 ? strength : -strength * Math.Clamp(elasticity, 0, 1));
            }
            path[legs - 1] = new Vector3(0, 0, 0);
            return Path(target, () => target.localEulerAngles, x => target.localRotation = Quaternion.Euler(x), path, duration, false);
        }

        /// <summary>Shakes the local position in (vibrato x duration) legs, at least 2, each towards a
        /// random point: the direction turns about half round from the last one, give or take
        /// randomness degrees, scaled per axis by strength and, with fadeOut, shrinking to nothing.
        /// Ends at the start position.</summary>
        public static TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90, bool snapping = false, bool fadeOut = true)
        {
            int legs = Math.Max(2, (int)(vibrato * duration));
            var path = new Vector3[legs];
            double angle = random.NextDouble() * 360;
            for (int i = 0; i < legs - 1; i++)
            {
                if (i > 0) angle += 180 + (random.NextDouble() * 2 - 1) * randomness;
                float scale = fadeOut ? (legs - 1 - i) / (float)(legs - 1) : 1;
                double rad = angle * Math.PI / 180;
                path[i] = new Vector3((float)Math.Cos(rad) * strength.x, (float)Math.Sin(rad) * strength.y,
                    (float)(random.NextDouble() * 2 - 1) * strength.z) * scale;
            }
            path[legs - 1] = new Vector3(0, 0, 0);
            return Path(target, () => target.localPosition, x => target.localPosition = x, path, duration, snapping);
        }

        static TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> Path(Transform target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3[] path, float duration, bool snapping)
        {
            var t = new TweenerCore<Vector3, Vector3[], Vector3ArrayOptions>(Vector3ArrayPlugin.Instance, getter, setter, path, duration);
            t.plugOptions.durations = new float[path.Length];
            for (int i = 0; i < path.Length; i++) t.plugOptions.durations[i] = 1f / path.Length;
            t.plugOptions.snapping = snapping;
            t.target = target;
            return TweenManager.Add(t);
        }
    }
}
