// Stand-in for UnityEngine's Time (the engine is not here): every value follows the simulated clock that
// EngineLoop.RunFrame advances (one frame step a frame; fixed steps of 0.02 s).
namespace UnityEngine
{
    public partial class Time
    {
        static double s_Time, s_UnscaledTime, s_FixedTime;
        static float s_DeltaTime, s_UnscaledDeltaTime;
        const float s_FixedDeltaTime = 0.02f;
        static int s_FrameCount;

        public static float time { get { return inFixedTimeStep ? (float)s_FixedTime : (float)s_Time; } }
        public static double timeAsDouble { get { return inFixedTimeStep ? s_FixedTime : s_Time; } }
        public static float deltaTime { get { return inFixedTimeStep ? s_FixedDeltaTime : s_DeltaTime; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Advance(float step)
        {
            s_UnscaledDeltaTime = step;
            s_UnscaledTime += step;
            s_DeltaTime = step;
            s_Time += s_DeltaTime;
            s_FrameCount++;
        }

        // True (and fixedTime advanced) while a fixed step is due at the current time.
        internal static bool NextFixedStep()
        {
            if (s_FixedTime + s_FixedDeltaTime > s_Time + 1e-7) return false;
            s_FixedTime += s_FixedDeltaTime;
            return true;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_FrameCount = 0;
            inFixedTimeStep = false;
        }
    }
}
