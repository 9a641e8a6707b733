// Stand-in for UnityEngine's Screen and SleepTimeout (the engine is not here): there is no display, so the
// screen is what the player sets (width, height and dpi are settable; a portrait 1080x1920 phone at 440 dpi
// until then). Cameras, Input and NGUI read their size from here.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static float dpi { get; set; } = 440f;

        /// <summary>Kept as set (SleepTimeout.NeverSleep or seconds); no display dims here.</summary>
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static partial class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}
