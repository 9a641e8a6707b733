using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The prefabs the pool instantiates, loaded once by asset path through the asset system and
/// kept for the session.
/// </summary>
public static class PrefabManager
{
    private static Dictionary<string, GameObject> mPrefabs = null;

    public static void Init()
    {
        if (mPrefabs == null) { mPrefabs = new Dictionary<string, GameObject>(50, StringComparer.OrdinalIgnoreCase); }
    }

    public static GameObject GetPrefab(string assetPath)
    {
        Init();
        GameObject prefab;
        if (mPrefabs.TryGetValue(assetPath, out prefab) && prefab != null) { return prefab; }

        prefab = Waste.AssetBundleManager.Load<GameObject>(assetPath);
        if (prefab == null)
        {
            FWDebugUtil.LogError("PrefabManager : no prefab {0}", assetPath);
            return null;
        }
        mPrefabs[assetPath] = prefab;
        return prefab;
    }
}
