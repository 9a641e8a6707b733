using System;
using UnityEngine;

/// <summary>
/// Watches the process memory from the app object. When the memory load reaches the runtime's
/// high-load mark, it posts an unload of unused assets and collects garbage, at most once per
/// check interval.
/// </summary>
public class LowMemoryManager : MonoBehaviour
{
    private const float CheckInterval = 5f;
    private float mNextCheck = 0f;

    public static void Load(GameObject host)
    {
        if (host.GetComponent<LowMemoryManager>() != null) { return; }
        host.AddComponent<LowMemoryManager>();
    }

    private void Update()
    {
        float now = Time.realtimeSinceStartup;
        if (now < mNextCheck) { return; }
        mNextCheck = now + CheckInterval;

        GCMemoryInfo info = GC.GetGCMemoryInfo();
        if (info.HighMemoryLoadThresholdBytes <= 0 || info.MemoryLoadBytes < info.HighMemoryLoadThresholdBytes) { return; }
        OnLowMemory(info.MemoryLoadBytes);
    }

    private static void OnLowMemory(long loadBytes)
    {
        FWDebugUtil.LogNote("[LowMemoryManager] low memory, load {0} MB", loadBytes >> 20);
        if (Waste.AssetBundleWorker.mInstance != null) { Waste.AssetBundleManager.UnloadUnusedAssets(); }
        GC.Collect();
    }
}
