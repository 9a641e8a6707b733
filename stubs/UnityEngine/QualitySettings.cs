// Stand-in for UnityEngine's QualitySettings (the engine is not here): the settings the code writes are kept;
// nothing is rendered, so they change nothing else (frame pacing follows Application.targetFrameRate).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
