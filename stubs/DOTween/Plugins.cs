// Stand-in for DOTween's value plugins and their options (DOTween is not here): the arithmetic of
// floats, Vector3s, rotations (euler angles, shortest way) and punch/shake paths for TweenerCore.
using System;
using UnityEngine;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;

namespace DG.Tweening.Plugins
{
    public abstract partial class TweenPlugin<T1, T2, TPlugOptions> where TPlugOptions : struct
    {
        public abstract T2 ConvertToStartValue(TweenerCore<T1, T2, TPlugOptions> t, T1 value);
        public abstract T2 GetChange(TweenerCore<T1, T2, TPlugOptions> t);
        /// <summary>The length of the change, for speed-based tweens.</summary>
        public abstract double GetDistance(TweenerCore<T1, T2, TPlugOptions> t);
        /// <summary>The value at time fraction time (0..1, not yet eased) after loopsDone
        /// incremental loops.</summary>
        public abstract T1 Evaluate(TweenerCore<T1, T2, TPlugOptions> t, int loopsDone, float time);

        internal static float Snap(float v, bool snapping)
        {
            return snapping ? MathF.Round(v) : v;
        }

        internal static Vector3 Snap(Vector3 v, bool snapping)
        {
            return snapping ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;
        }
    }

    public partial class FloatPlugin : TweenPlugin<float, float, FloatOptions>
    {
        internal static readonly FloatPlugin Instance = new FloatPlugin();

        public override float ConvertToStartValue(TweenerCore<float, float, FloatOptions> t, float value) { return value; }
        public override float GetChange(TweenerCore<float, float, FloatOptions> t) { return t.endValue - t.startValue; }
        public override double GetDistance(TweenerCore<float, float, FloatOptions> t) { return Math.Abs(t.changeValue); }

        public override float Evaluate(TweenerCore<float, float, FloatOptions> t, int loopsDone, float time)
        {
            return Snap(t.startValue + t.changeValue * (loopsDone + t.EvaluateEase(time)), t.plugOptions.snapping);
        }
    }

    public partial class Vector3Plugin : TweenPlugin<Vector3, Vector3, VectorOptions>
    {
        internal static readonly Vector3Plugin Instance = new Vector3Plugin();

        public override Vector3 ConvertToStartValue(TweenerCore<Vector3, Vector3, VectorOptions> t, Vector3 value) { return value; }
        public override Vector3 GetChange(TweenerCore<Vector3, Vector3, VectorOptions> t) { return t.endValue - t.startValue; }
        public override double GetDistance(TweenerCore<Vector3, Vector3, VectorOptions> t) { return Length(t.changeValue); }

        public override Vector3 Evaluate(TweenerCore<Vector3, Vector3, VectorOptions> t, int loopsDone, float time)
        {
            return Snap(t.startValue + t.changeValue * (loopsDone + t.EvaluateEase(time)), t.plugOptions.snapping);
        }

        internal static double Length(Vector3 v)
        {
            return Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
        }
    }

    /// <summary>Rotation to euler angles, each axis turning the shortest way (never beyond 180°).</summary>
    public partial class QuaternionPlugin : TweenPlugin<Quaternion, Vector3, QuaternionOptions>
    {
        internal static readonly QuaternionPlugin Instance = new QuaternionPlugin();

        public override Vector3 ConvertToStartValue(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, Quaternion value) { return value.eulerAngles; }

        public override Vector3 GetChange(TweenerCore<Quaternion, Vector3, QuaternionOptions> t)
        {
            // Each axis always turns the shortest way: 350 to 10 gives 20, and 10 to 350 gives
            // -20. DOTween does this only in RotateMode.Fast, and this stub's empty
            // QuaternionOptions has no rotate mode to choose another way.
            Vector3 d = t.endValue - t.startValue;
            return new Vector3(Shortest(d.x), Shortest(d.y), Shortest(d.z));
        }

        static float Shortest(float degrees)
        {
            float d = degrees % 360;
            if (d > 180) d -= 360;
            else if (d < -180) d += 360;
            return d;
        }

        public override double GetDistance(TweenerCore<Quaternion, Vector3, QuaternionOptions> t) { return Vector3Plugin.Length(t.changeValue); }

        public override Quaternion Evaluate(TweenerCore<Quaternion, Vector3, QuaternionOptions> t, int loopsDone, float time)
        {
            return Quaternion.Euler(t.startValue + t.changeValue * (loopsDone + t.EvaluateEase(time)));
        }
    }

    /// <summary>A path of offsets from the start value (punch and shake): endValue holds the offsets,
    /// the options each leg's share of the time; each leg is eased on its own.</summary>
    public partial class Vector3ArrayPlugin : TweenPlugin<Vector3, Vector3[], Vector3ArrayOptions>
    {
        internal static readonly Vector3ArrayPlugin Instance = new Vector3ArrayPlugin();

        public override Vector3[] ConvertToStartValue(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t, Vector3 value) { return new[] { value }; }
        public override Vector3[] GetChange(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t) { return t.endValue; }

        public override double GetDistance(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t)
        {
            double d = 0;
            Vector3 last = new Vector3(0, 0, 0);
            foreach (Vector3 p in t.endValue)
            {
                d += Vector3Plugin.Length(p - last);
                last = p;
            }
            return d;
        }

        public override Vector3 Evaluate(TweenerCore<Vector3, Vector3[], Vector3ArrayOptions> t, int loopsDone, float time)
        {
            Vector3[] path = t.endValue;
            float[] shares = t.plugOptions.durations;
            int i = 0;
            float begin = 0;
            while (i < path.Length - 1 && time > begin + shares[i])
            {
                begin += shares[i];
                i++;
            }
            float f = shares[i] > 0 ? Math.Clamp((time - begin) / shares[i], 0, 1) : 1;
            Vector3 from = i == 0 ? new Vector3(0, 0, 0) : path[i - 1];
            return Snap(t.startValue[0] + from + (path[i] - from) * t.EvaluateEase(f), t.plugOptions.snapping);
        }
    }
}

namespace DG.Tweening.Plugins.Options
{
    public partial struct FloatOptions
    {
        public bool snapping;
    }

    public partial struct VectorOptions
    {
        /// <summary>
        /// DOTween's VectorOptions also carries an axis constraint. With only snapping here, every
        /// axis always moves.
        /// </summary>
        public bool snapping;
    }

    public partial struct QuaternionOptions
    {
    }

    public partial struct Vector3ArrayOptions
    {
        public float[] durations;
        public bool snapping;
    }
}
