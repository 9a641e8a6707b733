// Stand-in for UnityEngine.SceneManagement's SceneManager, Scene and LoadSceneMode (the engine and the game's
// scenes are not here): every scene is an empty placeholder known by its name (the start scene is "Start").
// Loading one (Single) destroys the scene's root objects except those
// marked DontDestroyOnLoad and makes it the active scene; Additive adds it beside the others. LoadScene takes
// effect on the next frame; LoadSceneAsync's progress goes 0.3, 0.6, 0.9 over the next frames, waits at 0.9
// while allowSceneActivation is false, then the scene is activated and the operation done.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public partial struct Scene
    {
        internal SceneManager.SceneData m_Data;

        public string name
        {
            get { return m_Data != null ? m_Data.name : null; }
        }

        public bool isLoaded
        {
            get { return m_Data != null && m_Data.loaded; }
        }
    }

    public static partial class SceneManager
    {
        internal sealed partial class SceneData
        {
            public string name;
            public bool loaded;
        }

        static readonly List<SceneData> loadedScenes = new List<SceneData>();
        internal static SceneData active;

        static SceneManager()
        {
            active = new SceneData { name = "Start", loaded = true };
            loadedScenes.Add(active);
        }

        /// <summary>Loads the scene at the next frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (CheckName(sceneName))
                new SceneOperation(sceneName, mode, true);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return CheckName(sceneName) ? new SceneOperation(sceneName, mode, false) : null;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            SceneData data = loadedScenes.Find(s => s.name == sceneName);
            return UnloadSceneAsync(new Scene { m_Data = data });
        }

        /// <summary>Unloads a loaded scene over the next frames; the last loaded scene cannot be unloaded.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || loadedScenes.Count < 2)
            {
                Debug.LogError("Scene '" + scene.name + "' is not loaded or is the last loaded scene, and cannot be unloaded.");
                return null;
            }
            return new SceneOperation(scene.m_Data);
        }

        static bool CheckName(string sceneName)
        {
            if (!string.IsNullOrEmpty(sceneName))
                return true;
            Debug.LogError("Cannot load a scene without a name.");
            return false;
        }

        static void Activate(string sceneName, LoadSceneMode mode)
        {
            SceneData scene = new SceneData { name = sceneName, loaded = true };
            if (mode == LoadSceneMode.Single)
            {
                DestroySceneRoots();
                foreach (SceneData s in loadedScenes)
                    s.loaded = false;
                loadedScenes.Clear();
                active = scene;
            }
            loadedScenes.Add(scene);
        }

        static void Unload(SceneData scene)
        {
            if (!scene.loaded || loadedScenes.Count < 2)
                return;
            if (scene == active)
            {
                DestroySceneRoots();
                active = loadedScenes.Find(s => s != scene);
            }
            scene.loaded = false;
            loadedScenes.Remove(scene);
        }

        static void DestroySceneRoots()
        {
            foreach (GameObject go in EngineLoop.GetRootGameObjects())
            {
                if (!go.m_DontDestroyOnLoad)
                    Object.DestroyImmediate(go);
            }
        }

        sealed partial class SceneOperation : AsyncOperation
        {
            readonly string sceneName;
            readonly LoadSceneMode mode;
            readonly bool nextFrame;
            readonly SceneData unload;
            static readonly float[] Steps = { 0.3f, 0.6f, 0.9f };
            readonly int startFrame = Time.frameCount;
            int frames;

            public SceneOperation(string sceneName, LoadSceneMode mode, bool nextFrame)
            {
                this.sceneName = sceneName;
                this.mode = mode;
                this.nextFrame = nextFrame;
            }

            public SceneOperation(SceneData unload)
            {
                this.unload = unload;
            }

            protected internal override void OnFrame()
            {
                if (nextFrame)
                {
                    if (Time.frameCount > startFrame)
                        Finish();
                    return;
                }
                if (frames < Steps.Length)
                {
                    SetProgress(Steps[frames++]);
                    return;
                }
                if (unload != null || allowSceneActivation)
                    Finish();
            }

            void Finish()
            {
                try
                {
                    if (unload != null)
                        Unload(unload);
                    else
                        Activate(sceneName, mode);
                }
                finally
                {
                    Complete();
                }
            }
        }
    }
}
