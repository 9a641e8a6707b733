// Stand-in for UnityEngine's Mathf and Random (the engine is not here): float maths as Unity defines it
// (RoundToInt rounds halves to even, as Math.Round does); Random draws from one shared generator.
using System;

namespace UnityEngine
{
    public partial struct Mathf
    {
        public const float PI = (float)Math.PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int value) { return Math.Abs(value); }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }

        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static float Round(float f) { return (float)Math.Round(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }
    }

    public static partial class Random
    {
        /// <summary>
        /// The generator is System.Random, so its sequences differ from Unity's Random, and this
        /// stub offers no way to reseed it as Unity's InitState and state do.
        /// </summary>
        static System.Random s_Random = new System.Random();

        // [min, max) for ints (the other way round when min > max); [min, max] for floats.
        public static int Range(int min, int max)
        {
            if (min < max) return min + (int)(s_Random.NextDouble() * ((long)max - min));
            if (min > max) return max + 1 + (int)(s_Random.NextDouble() * ((long)min - max));
            return min;
        }

        public static float Range(float min, float max) { return min + (max - min) * value; }

        public static float value { get { return s_Random.Next(0, 16777217) / 16777216f; } }
    }
}
