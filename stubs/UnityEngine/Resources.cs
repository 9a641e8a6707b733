// Stand-in for UnityEngine's Resources and ResourceRequest (the engine is not here): Resources.Load(path) reads
// Application.dataPath + "/Resources/<path>.<ext>" (or the file <path> itself, without extension) and makes the
// asset of it by its extension (AssetFiles.cs: .prefab a GameObject template, .txt/.bytes/.json/... a TextAsset,
// images and sounds blank placeholders); with a type, only a file of an asset of that type answers. The same
// asset is handed out again while it is loaded. LoadAsync and UnloadUnusedAssets complete over the next frames.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly AssetCache cache = new AssetCache();

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string file = FindFile(path, systemTypeInstance);
            if (file == null)
                return null;
            Object asset = cache.Get(file);
            if (asset == null)
            {
                asset = AssetFiles.Read(file, File.ReadAllBytes(file), Load);
                cache.Put(file, asset);
            }
            return asset;
        }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            return new ResourceRequest(path, type);
        }

        /// <summary>Releases the loaded assets nothing else holds (the next Load reads their file again);
        /// done on the next frame.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new UnloadUnusedRequest();
        }

        /// <summary>Forgets a loaded asset (the next Load reads its file again). As in the engine, GameObjects and
        /// components cannot be unloaded this way.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component)
            {
                Debug.LogError("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components / AssetBundles or GameManagers");
                return;
            }
            if (assetToUnload != null)
                AssetCache.Forget(assetToUnload);
        }

        /// <summary>The file for a Resources path: "<path>.<ext>" (a .prefab first, then by name) or "<path>",
        /// the first whose asset fits the type.</summary>
        static string FindFile(string path, Type type)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string full = Path.Combine(Application.dataPath, "Resources", path.Replace('\\', '/'));
            string folder = Path.GetDirectoryName(full);
            string baseName = Path.GetFileName(full);
            if (!Directory.Exists(folder) || baseName.Length == 0)
                return null;
            List<string> found = new List<string>();
            foreach (string f in Directory.GetFiles(folder, baseName + ".*"))
            {
                if (Path.GetFileNameWithoutExtension(f) == baseName && !f.EndsWith(".meta", StringComparison.Ordinal))
                    found.Add(f);
            }
            found.Sort((a, b) =>
            {
                bool pa = a.EndsWith(".prefab", StringComparison.Ordinal), pb = b.EndsWith(".prefab", StringComparison.Ordinal);
                return pa != pb ? (pa ? -1 : 1) : string.CompareOrdinal(a, b);
            });
            if (File.Exists(full))
                found.Add(full);
            foreach (string f in found)
            {
                if (AssetFiles.Fits(AssetFiles.TypeOf(f), type))
                    return f;
            }
            return null;
        }

        sealed partial class UnloadUnusedRequest : AsyncOperation
        {
            protected internal override void OnFrame()
            {
                AssetCache.ReleaseUnused();
                Complete();
            }
        }
    }

    public partial class ResourceRequest : AsyncOperation
    {
        readonly string path;
        readonly Type type;
        Object loaded;

        internal ResourceRequest(string path, Type type)
        {
            this.path = path;
            this.type = type;
        }

        /// <summary>The loaded asset (null if none); asking before it is done finishes the load at once.</summary>
        public Object asset
        {
            get
            {
                LoadNow(Load);
                return loaded;
            }
        }

        protected internal override void OnFrame()
        {
            LoadOnSecondFrame(Load);
        }

        void Load()
        {
            loaded = Resources.Load(path, type);
        }
    }
}
