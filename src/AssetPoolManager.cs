using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools of prefab instances by asset path. A spawned instance is put under its parent like
/// NGUITools.AddChild does (parent's layer, local position zero, rotation and scale those of the
/// prefab); a recycled one is deactivated and kept under the pool's own object for the next
/// spawn of the same path.
/// </summary>
public static class AssetPoolManager
{
    private static Transform mRoot = null;
    private static Dictionary<string, Stack<GameObject>> mFree = null;

    public static void Init()
    {
        if (mFree == null) { mFree = new Dictionary<string, Stack<GameObject>>(50, StringComparer.OrdinalIgnoreCase); }
        if (mRoot == null)
        {
            GameObject go = new GameObject("AssetPool");
            GameObject app = GameApp.GetGameObject();
            if (app != null) { go.transform.parent = app.transform; }
            mRoot = go.transform;
        }
    }

    public static GameObject Spawn(GameObject parent, string assetPath)
    {
        Init();
        GameObject prefab = PrefabManager.GetPrefab(assetPath);
        if (prefab == null) { return null; }

        GameObject go = null;
        Stack<GameObject> free;
        if (mFree.TryGetValue(assetPath, out free))
        {
            // Instances destroyed while in the pool are skipped.
            while (go == null && free.Count > 0) { go = free.Pop(); }
        }
        if (go == null)
        {
            go = (GameObject)UnityEngine.Object.Instantiate(prefab);
            go.name = prefab.name;
            go.AddComponent<AssetPoolItem>().assetPath = assetPath;
        }

        Transform t = go.transform;
        if (parent != null)
        {
            t.parent = parent.transform;
            go.layer = parent.layer;
        }
        else { t.parent = null; }
        t.localPosition = Vector3.zero;
        t.localRotation = prefab.transform.localRotation;
        t.localScale = prefab.transform.localScale;
        go.SetActive(true);
        return go;
    }

    /// <summary>
    /// Takes an instance back into its pool; an object the pool did not make is destroyed.
    /// </summary>
    public static void Recycle(GameObject go)
    {
        AssetPoolItem item = go.GetComponent<AssetPoolItem>();
        if (item == null || mFree == null || mRoot == null)
        {
            UnityEngine.Object.Destroy(go);
            return;
        }

        go.SetActive(false);
        go.transform.parent = mRoot;
        Stack<GameObject> free;
        if (!mFree.TryGetValue(item.assetPath, out free))
        {
            free = new Stack<GameObject>();
            mFree[item.assetPath] = free;
        }
        free.Push(go);
    }
}

/// <summary>
/// Marks an instance made by AssetPoolManager with the asset path it came from.
/// </summary>
public class AssetPoolItem : MonoBehaviour
{
    public string assetPath;
}

public static class PrefabPoolExtensions
{
    public static T Spawn<T>(this GameObject parent, string assetPath, Vector3 localPos = default(Vector3)) where T : Component
    {
        GameObject go = AssetPoolManager.Spawn(parent, assetPath);
        if (go == null) { return null; }
        go.transform.localPosition = localPos;
        T comp = go.GetComponent<T>();
        if (comp == null) { FWDebugUtil.LogError("PrefabPoolExtensions.Spawn : {0} has no {1}", assetPath, typeof(T).Name); }
        return comp;
    }

    public static GameObject SpawnGameObject(this GameObject parent, string assetPath)
    {
        return AssetPoolManager.Spawn(parent, assetPath);
    }

    public static void GreenRecycle(this GameObject go)
    {
        if (go == null) { return; }
        AssetPoolManager.Recycle(go);
    }
}
