// Stand-in for the engine's asset importers (the engine is not here): what a file in data/ (Resources) or in a
// bundle becomes, by its extension: .prefab a GameObject template (PrefabLoader.cs), .png/.jpg/.jpeg a blank
// Texture2D of the image's size, .wav/.ogg/.mp3 an AudioClip of the file's length (0 when unknown), any other
// (.txt, .bytes, .json, none ...) a TextAsset of its bytes. The asset is named after the file, without extension.
// A loaded asset is kept and handed out again (AssetCache) until Resources.UnloadUnusedAssets finds nothing
// else holding it, or it is unloaded or destroyed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal static partial class AssetFiles
    {
        /// <summary>The asset type a file of that name loads as.</summary>
        public static Type TypeOf(string fileName)
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".prefab": return typeof(GameObject);
                case ".png": case ".jpg": case ".jpeg": return typeof(Texture2D);
                case ".wav": case ".ogg": case ".mp3": return typeof(AudioClip);
                default: return typeof(TextAsset);
            }
        }

        /// <summary>Makes the asset of a file's bytes; fileName gives the type and the name.</summary>
        public static Object Read(string fileName, byte[] data, PrefabLoader.AssetResolver assets)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            Type type = TypeOf(fileName);
            if (type == typeof(GameObject))
                return PrefabLoader.Load(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'), name, assets);
            if (type == typeof(Texture2D))
            {
                int w, h;
                if (!ImageFiles.TryReadSize(data, out w, out h))
                    throw new FormatException(fileName + " is not a PNG or JPEG image");
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = name;
                return tex;
            }
            if (type == typeof(AudioClip))
                return AudioClip.FromFile(name, data);
            return new TextAsset(name, data);
        }

        /// <summary>True when an asset of assetType can be handed out for a request of `wanted`.</summary>
        public static bool Fits(Type assetType, Type wanted)
        {
            return wanted == null || wanted.IsAssignableFrom(assetType);
        }
    }

    /// <summary>Loaded assets by key (file path or bundle entry). Held strongly until UnloadUnusedAssets, which
    /// keeps only those something else still holds.</summary>
    internal sealed partial class AssetCache
    {
        static readonly List<WeakReference<AssetCache>> caches = new List<WeakReference<AssetCache>>();
        readonly Dictionary<string, Object> held = new Dictionary<string, Object>();
        readonly Dictionary<string, WeakReference<Object>> known = new Dictionary<string, WeakReference<Object>>();

        public AssetCache()
        {
            lock (caches)
                caches.Add(new WeakReference<AssetCache>(this));
        }

        public Object Get(string key)
        {
            lock (this)
            {
                Object o;
                WeakReference<Object> w;
                if (held.TryGetValue(key, out o) && o)
                    return o;
                if (known.TryGetValue(key, out w) && w.TryGetTarget(out o) && o)
                {
                    held[key] = o;
                    return o;
                }
                held.Remove(key);
                known.Remove(key);
                return null;
            }
        }

        public void Put(string key, Object asset)
        {
            lock (this)
            {
                held[key] = asset;
                known[key] = new WeakReference<Object>(asset);
            }
        }

        public IEnumerable<Object> Held()
        {
            lock (this)
                return new List<Object>(held.Values);
        }

        /// <summary>Drops an asset from every cache (Resources.UnloadAsset).</summary>
        public static void Forget(Object asset)
        {
            foreach (AssetCache c in Live())
            {
                lock (c)
                {
                    foreach (KeyValuePair<string, Object> kv in new List<KeyValuePair<string, Object>>(c.held))
                    {
                        if (ReferenceEquals(kv.Value, asset))
                        {
                            c.held.Remove(kv.Key);
                            c.known.Remove(kv.Key);
                        }
                    }
                }
            }
        }

        /// <summary>Lets go of every asset, collects, and keeps the ones still reachable from elsewhere.</summary>
        public static void ReleaseUnused()
        {
            List<AssetCache> live = Live();
            foreach (AssetCache c in live)
            {
                lock (c)
                    c.held.Clear();
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            foreach (AssetCache c in live)
            {
                lock (c)
                {
                    foreach (string key in new List<string>(c.known.Keys))
                    {
                        Object o;
                        if (c.known[key].TryGetTarget(out o) && o)
                            c.held[key] = o;
                        else
                            c.known.Remove(key);
                    }
                }
            }
        }

        static List<AssetCache> Live()
        {
            List<AssetCache> live = new List<AssetCache>();
            lock (caches)
            {
                caches.RemoveAll(w => { AssetCache c; if (!w.TryGetTarget(out c)) return true; live.Add(c); return false; });
            }
            return live;
        }
    }
}
