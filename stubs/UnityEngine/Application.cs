// Stand-in for UnityEngine's Application (the engine is not here): paths, platform, language, frame rate and the
// other settings are plain settable properties (the player sets them from its options); internetReachability is
// this machine's network state; Quit() asks the player to stop (EngineLoop.QuitRequested); OpenURL logs the
// address; logMessageReceived is raised by Debug.Log*.
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22,
        Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36,
        Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public partial class Application
    {
        static string s_DataPath, s_PersistentDataPath;

        // The game's data folder: "data" under the working folder unless set.
        public static string dataPath
        {
            get { return s_DataPath ?? (s_DataPath = UnityPath(Path.Combine(Directory.GetCurrentDirectory(), "data"))); }
            set { s_DataPath = UnityPath(value); }
        }

        // Saves, PlayerPrefs, downloads: a folder under the system's temporary folder unless set; made on first use.
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null) persistentDataPath = Path.Combine(Path.GetTempPath(), "game-persistent");
                return s_PersistentDataPath;
            }
            set { s_PersistentDataPath = UnityPath(value); Directory.CreateDirectory(s_PersistentDataPath); }
        }

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        // This machine's connection: a network interface other than loopback is up, or none.
        public static NetworkReachability internetReachability
        {
            get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable; }
        }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
        public static bool isPlaying { get; set; } = true;
        public static string version { get; set; } = "1.0";
        public static string companyName { get; set; } = "";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static event LogCallback logMessageReceived;

        public static void Quit() { EngineLoop.QuitRequested = true; }

        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers != null) handlers(condition, stackTrace, type);
        }

        // Unity's paths use '/' and have no trailing separator.
        static string UnityPath(string path)
        {
            return path == null ? null : Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/');
        }
    }
}
