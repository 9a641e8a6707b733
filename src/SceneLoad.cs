using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads the game's scenes on top of the start scene, which holds the app object: one game scene
/// at a time (mScene0), and loading another unloads it first. An async load reports progress
/// from 0 to 1 across frames; a sync load, like the engine's LoadScene, completes at the next
/// frame. Both run on the app object. Preload keeps assets loaded for GetPreloadAsset; they are
/// named with their extension ("ui/panel.prefab"), and loaded by their asset name ("ui/panel").
/// </summary>
public static class SceneLoad
{
    public static string mScene0 = null;

    private class PreloadInfo
    {
        public Waste.Request request;
        public UnityEngine.Object asset;
    }

    private static Dictionary<string, PreloadInfo> mPreloads = new Dictionary<string, PreloadInfo>(20, StringComparer.OrdinalIgnoreCase);
    private static bool mLoading = false;
    private static float mProgress = 0f;
    private static AsyncOperation mOperation = null;

    public static bool IsLoading
    {
        get { return mLoading; }
    }

    public static float progress
    {
        get
        {
            if (mLoading && mOperation != null) { return mOperation.progress; }
            return mProgress;
        }
    }

    public static void Load(string scene, bool async)
    {
        if (mLoading)
        {
            FWDebugUtil.LogError("SceneLoad.Load : {0} while another scene is loading", scene);
            return;
        }
        GameApp app = GameApp.mInstance;
        if (app == null)
        {
            FWDebugUtil.LogError("SceneLoad.Load : no app object for {0}", scene);
            return;
        }
        mLoading = true;
        mProgress = 0f;
        app.StartCoroutine(LoadRoutine(scene, async));
    }

    private static IEnumerator LoadRoutine(string scene, bool async)
    {
        FWDebugUtil.Log("SceneLoad.Load : {0}, async={1}", scene, async);
        if (mScene0 != null) { yield return UnloadRoutine(); }

        if (async)
        {
            mOperation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            while (mOperation != null && !mOperation.isDone) { yield return null; }
            mOperation = null;
        }
        else
        {
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
            yield return null;
        }

        mScene0 = scene;
        mProgress = 1f;
        mLoading = false;
        FWDebugUtil.Log("SceneLoad.Load : {0} done", scene);
    }

    /// <summary>
    /// Unloads the game scene that Load loaded, if any.
    /// </summary>
    public static IEnumerator UnloadRoutine()
    {
        string scene = mScene0;
        if (scene == null) { yield break; }

        AsyncOperation op = SceneManager.UnloadSceneAsync(scene);
        while (op != null && !op.isDone) { yield return null; }
        mScene0 = null;
    }

    public static void Preload(string file)
    {
        if (string.IsNullOrEmpty(file) || mPreloads.ContainsKey(file)) { return; }

        string ext = Path.GetExtension(file);
        string name = file.Substring(0, file.Length - ext.Length);
        Waste.Request req = Waste.AssetBundleManager.LoadAsync(name, typeof(UnityEngine.Object));
        mPreloads[file] = new PreloadInfo { request = req };
    }

    public static void PreloadClear()
    {
        foreach (var kv in mPreloads)
        {
            if (kv.Value.request != null) { kv.Value.request.Release(); }
        }
        mPreloads.Clear();
    }

    /// <summary>
    /// The preloaded asset name + ext once its load is done; null before that or when it was not
    /// preloaded.
    /// </summary>
    public static T GetPreloadAsset<T>(string name, string ext) where T : UnityEngine.Object
    {
        PreloadInfo info;
        if (!mPreloads.TryGetValue(name + ext, out info)) { return null; }

        Waste.Request req = info.request;
        if (req != null)
        {
            if (!req.isDone) { return null; }
            info.asset = req.asset;
            info.request = null;
            req.Release();
        }
        return info.asset as T;
    }
}
