// Stand-in for DOTween's Ease and its easing maths (DOTween is not here). Scripts pass ease names as
// strings, so the members carry DOTween's names. Maps a time fraction 0..1 to a value fraction.
using System;

namespace DG.Tweening
{
    /// <summary>
    /// Maps a time fraction 0..1 to an eased value fraction through Evaluate, which picks the curve
    /// named by Ease; unlike DOTween's Ease, this stub's enum has no INTERNAL_Zero or
    /// INTERNAL_Custom member.
    /// </summary>
    public enum Ease
    {
        Unset,
        Linear,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart,
        InQuint, OutQuint, InOutQuint,
        InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic,
        InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce,
        Flash, InFlash, OutFlash, InOutFlash
    }

    internal static partial class EaseManager
    {
        const float HalfPi = MathF.PI / 2, TwoPi = MathF.PI * 2;

        /// <summary>overshootOrAmplitude is the overshoot of the Back eases, the amplitude of the
        /// Elastic ones and the number of flashes of the Flash ones; period is the Elastic period (0:
        /// the usual 0.3) and, from -1 to 1, the ease inside each flash.</summary>
        internal static float Evaluate(Ease ease, float t, float overshootOrAmplitude, float period)
        {
            float s = overshootOrAmplitude;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1 - MathF.Cos(t * HalfPi);
                case Ease.OutSine: return MathF.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * (MathF.Cos(MathF.PI * t) - 1);
                case Ease.InQuad: return In(t, 2);
                case Ease.InOutQuad: return InOut(t, 2);
                case Ease.InCubic: return In(t, 3);
                case Ease.OutCubic: return Out(t, 3);
                case Ease.InOutCubic: return InOut(t, 3);
                case Ease.InQuart: return In(t, 4);
                case Ease.OutQuart: return Out(t, 4);
                case Ease.InOutQuart: return InOut(t, 4);
                case Ease.InQuint: return In(t, 5);
                case Ease.OutQuint: return Out(t, 5);
                case Ease.InOutQuint: return InOut(t, 5);
                case Ease.InExpo: return t <= 0 ? 0 : MathF.Pow(2, 10 * (t - 1));
                case Ease.OutExpo: return t >= 1 ? 1 : 1 - MathF.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t <= 0 || t >= 1) return t <= 0 ? 0 : 1;
                    return t < 0.5f ? 0.5f * MathF.Pow(2, 20 * t - 10) : 1 - 0.5f * MathF.Pow(2, 10 - 20 * t);
                case Ease.InCirc: return 1 - MathF.Sqrt(1 - t * t);
                case Ease.OutCirc: return MathF.Sqrt(1 - (t - 1) * (t - 1));
                case Ease.InOutCirc:
                    return t < 0.5f ? (1 - MathF.Sqrt(1 - 4 * t * t)) / 2 : (MathF.Sqrt(1 - (2 * t - 2) * (2 * t - 2)) + 1) / 2;
                case Ease.InElastic:
                case Ease.OutElastic:
                case Ease.InOutElastic: return Elastic(ease, t, s, period);
                case Ease.InBack: return t * t * ((s + 1) * t - s);
                case Ease.OutBack: { float u = t - 1; return u * u * ((s + 1) * u + s) + 1; }
                case Ease.InOutBack:
                {
                    float s2 = s * 1.525f, u = 2 * t;
                    if (u < 1) return u * u * ((s2 + 1) * u - s2) / 2;
                    u -= 2;
                    return (u * u * ((s2 + 1) * u + s2) + 2) / 2;
                }
                case Ease.InBounce: return 1 - OutBounce(1 - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1 - OutBounce(1 - 2 * t)) / 2 : (1 + OutBounce(2 * t - 1)) / 2;
                case Ease.Flash: return Flash(t, s, period);
                case Ease.InFlash: return Flash(In(t, 2), s, period);
                case Ease.OutFlash: return Flash(Out(t, 2), s, period);
                case Ease.InOutFlash: return Flash(InOut(t, 2), s, period);
                default: return Out(t, 2);   // OutQuad, and Unset (the default ease)
            }
        }

        static float In(float t, int p)
        {
            return MathF.Pow(t, p);
        }

        static float Out(float t, int p)
        {
            return 1 - MathF.Pow(1 - t, p);
        }

        static float InOut(float t, int p)
        {
            return t < 0.5f ? MathF.Pow(2, p - 1) * MathF.Pow(t, p) : 1 - MathF.Pow(2 - 2 * t, p) / 2;
        }

        // Also NGUI's UITweener bounce (the same curve).
        internal static float OutBounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1 / d) return n * t * t;
            if (t < 2 / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        }

        static float Elastic(Ease ease, float t, float a, float p)
        {
            if (t <= 0 || t >= 1) return t <= 0 ? 0 : 1;
            if (p == 0) p = ease == Ease.InOutElastic ? 0.45f : 0.3f;
            float s;
            if (a < 1)
            {
                a = 1;
                s = p / 4;
            }
            else s = p / TwoPi * MathF.Asin(1 / a);
            switch (ease)
            {
                case Ease.InElastic:
                {
                    float u = t - 1;
                    return -(a * MathF.Pow(2, 10 * u) * MathF.Sin((u - s) * TwoPi / p));
                }
                case Ease.OutElastic:
                    return a * MathF.Pow(2, -10 * t) * MathF.Sin((t - s) * TwoPi / p) + 1;
                default:
                {
                    float u = 2 * t - 1;
                    if (u < 0) return -0.5f * a * MathF.Pow(2, 10 * u) * MathF.Sin((u - s) * TwoPi / p);
                    return 0.5f * a * MathF.Pow(2, -10 * u) * MathF.Sin((u - s) * TwoPi / p) + 1;
                }
            }
        }

        // n flashes, each a leg between start and end: an odd count ends on the end value, an even one
        // back on the start. A period above 0 eases each leg out, below 0 eases it in.
        static float Flash(float t, float flashes, float period)
        {
            int n = Math.Max(1, (int)MathF.Round(flashes));
            float x = Math.Clamp(t, 0, 1) * n;
            int leg = Math.Min((int)x, n - 1);
            float f = x - leg;
            if (period > 0) f = 1 - MathF.Pow(1 - f, 1 + period);
            else if (period < 0) f = MathF.Pow(f, 1 - period);
            return leg % 2 == 0 ? f : 1 - f;
        }
    }
}
