// Stand-in for UnityEngine's AssetBundle, AssetBundleCreateRequest and AssetBundleRequest (the engine and its
// bundle format are not here): a bundle file is a zip archive whose entry names are the asset names (e.g.
// "GameUpdater.prefab", "updateScript", "assets/data/ui/a.prefab"); each entry becomes an asset by its extension
// as in Resources (AssetFiles.cs). Make one with any zip tool, e.g. `cd bundle-dir && zip -r ../game_update.bytes .`
// LoadFromFile's offset skips that many leading bytes of the file (a bundle stored inside another file; the
// archive ends where its own end record says); a non-zero crc must equal the CRC-32 of the archive's bytes.
// A path "<dir>!assets/<name>" (inside the Android package) means "<dir>/<name>": data/ stands for the package.
// LoadAsset finds an entry by its name or by its file name, with or without extension, ignoring case. The main
// asset (mainAsset) is the first entry's. As in the engine, a file cannot be loaded twice at once, the same
// asset is handed out again while the bundle is loaded, and Unload(true) also destroys the loaded assets.
// The async loads complete over the next frames (progress 0, 0.5, 1).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();

        string key;
        ZipArchive zip;
        List<ZipArchiveEntry> entries;
        readonly AssetCache cache = new AssetCache();

        AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return LoadFromFile(path, 0, 0);
        }

        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            string file = LocalPath(path);
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string key = Path.GetFullPath(file) + "@" + offset;
            lock (loaded)
            {
                if (loaded.Exists(b => b.key == key))
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            byte[] archive = offset <= (ulong)data.Length ? Slice(data, (int)offset) : null;
            if (archive != null && crc != 0 && (ImageFiles.Crc(0xFFFFFFFFu, archive, 0, archive.Length) ^ 0xFFFFFFFFu) != crc)
            {
                Debug.LogError("CRC Mismatch. Provided " + crc + " for " + path);
                return null;
            }
            ZipArchive zip = null;
            List<ZipArchiveEntry> entries = new List<ZipArchiveEntry>();
            try
            {
                if (archive != null)
                {
                    zip = new ZipArchive(new MemoryStream(archive, false), ZipArchiveMode.Read);
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (!e.FullName.EndsWith("/", StringComparison.Ordinal))
                            entries.Add(e);
                    }
                }
            }
            catch (InvalidDataException)
            {
                zip = null;
            }
            if (zip == null)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "' (not a zip archive at offset " + offset + ").");
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            bundle.name = Path.GetFileName(file);
            bundle.key = key;
            bundle.zip = zip;
            bundle.entries = entries;
            lock (loaded)
                loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset)
        {
            return new AssetBundleCreateRequest(path, crc, offset);
        }

        public string[] GetAllAssetNames()
        {
            CheckLoaded();
            return entries.ConvertAll(e => e.FullName).ToArray();
        }

        public Object mainAsset
        {
            get
            {
                CheckLoaded();
                return entries.Count > 0 ? AssetOf(entries[0]) : null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        public Object LoadAsset(string name, Type type)
        {
            CheckLoaded();
            foreach (ZipArchiveEntry e in entries)
            {
                if (Matches(e.FullName, name) && AssetFiles.Fits(AssetFiles.TypeOf(e.FullName), type))
                    return AssetOf(e);
            }
            return null;
        }

        public Object[] LoadAllAssets()
        {
            CheckLoaded();
            return entries.ConvertAll(AssetOf).ToArray();
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            CheckLoaded();
            return new AssetBundleRequest(this, () =>
            {
                Object a = LoadAsset(name, type);
                return a == null ? new Object[0] : new[] { a };
            });
        }

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            CheckLoaded();
            return new AssetBundleRequest(this, LoadAllAssets);
        }

        /// <summary>Closes the bundle (it compares equal to null after); with true, its loaded assets are
        /// destroyed too, else they stay.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (zip == null)
                return;
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in cache.Held())
                    DestroyImmediate(o, true);
            }
            lock (loaded)
                loaded.Remove(this);
            zip.Dispose();
            zip = null;
            DestroyImmediate(this);
        }

        internal bool IsOpen
        {
            get { return zip != null; }
        }

        Object AssetOf(ZipArchiveEntry e)
        {
            Object asset = cache.Get(e.FullName);
            if (asset != null)
                return asset;
            byte[] data;
            lock (zip)
            {
                using (Stream s = e.Open())
                using (MemoryStream m = new MemoryStream())
                {
                    s.CopyTo(m);
                    data = m.ToArray();
                }
            }
            asset = AssetFiles.Read(e.FullName, data, (n, t) => LoadAsset(n, t) ?? Resources.Load(n, t));
            cache.Put(e.FullName, asset);
            return asset;
        }

        void CheckLoaded()
        {
            if (zip == null)
                throw new InvalidOperationException("The AssetBundle '" + name + "' has been unloaded.");
        }

        /// <summary>An entry answers to its name or its file name, each with or without extension, any case.</summary>
        static bool Matches(string entry, string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            string file = Path.GetFileName(entry);
            return string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(file, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.ChangeExtension(entry, null), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"<dir>!assets/<name>" (a file inside the Android package) is "<dir>/<name>".</summary>
        internal static string LocalPath(string path)
        {
            int i = path.IndexOf("!assets/", StringComparison.Ordinal);
            return i < 0 ? path : path.Substring(0, i) + "/" + path.Substring(i + "!assets/".Length);
        }

        /// <summary>The zip archive starting at offset: up to the first end record that places its central
        /// directory right before itself, counted from offset; else the rest of the file.</summary>
        static byte[] Slice(byte[] d, int offset)
        {
            int end = d.Length;
            for (int p = offset; p + 22 <= d.Length; p++)
            {
                if (d[p] != 0x50 || d[p + 1] != 0x4B || d[p + 2] != 5 || d[p + 3] != 6)
                    continue;
                long cdSize = BitConverter.ToUInt32(d, p + 12), cdOffset = BitConverter.ToUInt32(d, p + 16);
                int comment = BitConverter.ToUInt16(d, p + 20);
                if (cdOffset + cdSize == p - offset && p + 22 + comment <= d.Length)
                {
                    end = p + 22 + comment;
                    break;
                }
            }
            byte[] slice = new byte[end - offset];
            Buffer.BlockCopy(d, offset, slice, 0, slice.Length);
            return slice;
        }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        readonly string path;
        readonly uint crc;
        readonly ulong offset;
        AssetBundle bundle;

        internal AssetBundleCreateRequest(string path, uint crc, ulong offset)
        {
            this.path = path;
            this.crc = crc;
            this.offset = offset;
        }

        /// <summary>The bundle (null if it failed); asking before it is done finishes the load at once.</summary>
        public AssetBundle assetBundle
        {
            get
            {
                LoadNow(Load);
                return bundle;
            }
        }

        protected internal override void OnFrame()
        {
            LoadOnSecondFrame(Load);
        }

        void Load()
        {
            bundle = AssetBundle.LoadFromFile(path, crc, offset);
        }
    }

    public partial class AssetBundleRequest : AsyncOperation
    {
        readonly AssetBundle bundle;
        readonly Func<Object[]> load;
        Object[] assets = new Object[0];

        internal AssetBundleRequest(AssetBundle bundle, Func<Object[]> load)
        {
            this.bundle = bundle;
            this.load = load;
        }

        /// <summary>The (first) asset loaded, or null; asking before it is done finishes the load at once.</summary>
        public Object asset
        {
            get
            {
                LoadNow(Load);
                return assets.Length > 0 ? assets[0] : null;
            }
        }

        public Object[] allAssets
        {
            get
            {
                LoadNow(Load);
                return assets;
            }
        }

        protected internal override void OnFrame()
        {
            LoadOnSecondFrame(Load);
        }

        void Load()
        {
            if (bundle.IsOpen)
                assets = load();
        }
    }
}
