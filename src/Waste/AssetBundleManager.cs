/*
 * Builds and serves a case-insensitive index of loadable assets. The index draws on loose bundle
 * files, bundle names listed in a Resources config, package archives opened through PkgFunctions,
 * and a Resources fallback for names it does not know. Init creates the update, version and cache
 * directories and runs Xpq3ContextStruct.Load, which fills allAssetInfos and the sorted
 * mResAssetInfos snapshot; Free closes handles and clears that state, and the initialized flag
 * makes a repeated Init or Free do nothing until the other has run. Loads run either synchronously
 * through LoadAuto and LoadSync, or as pooled Request objects posted to AssetBundleWorker and
 * stepped by DoUpdateRequests, which holds all stepping while Resources.UnloadUnusedAssets runs.
 * Each index entry keeps its loaded object in a GCHandle, weak by default and strong once marked
 * for caching, and Commit keeps the first live object so later loads reuse it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Waste.PkgTools;

namespace Waste
{
    public partial class AssetBundleManager
	{
        /// <summary>
        /// Holds one index build. Load replaces allAssetInfos, fills it from bundles and then from
        /// packages, and builds the sorted snapshot, while sbLog and sbError collect per-file
        /// messages that Xpq3ContextStructInit prints once Load returns.
        /// </summary>
        public class Xpq3ContextStruct
        {
		    /// <summary>
		    /// Base path for bundle names read from the ab_idx list; each trimmed name is appended
		    /// as it stands, with no separator added.
		    /// </summary>
		    private String streamingAssetsPath = Application.dataPath + "!assets/";

		    /// <summary>
		    /// 4000 is only a starting capacity; the builders grow as messages are appended, and
		    /// nothing here clears them, so one context holds the messages of a single Load.
		    /// </summary>
		    public StringBuilder sbError = new StringBuilder(4000);
		    public StringBuilder sbLog = new StringBuilder(4000);

		    /// <summary>
		    /// Order matters here: bundles are indexed before packages and both skip names already
		    /// present, so a name found in a bundle hides the same name in any package. The
		    /// dictionary is rebuilt from scratch on each call, so entries added earlier by the
		    /// Resources fallback are dropped.
		    /// </summary>
		    public void Load()
		    {
                AssetBundleManager.allAssetInfos = new Dictionary<String, AssetBundleManager.Xpq3AssetInfo>(
                    AssetBundleManager.cMaxFileCount, StringComparer.OrdinalIgnoreCase);

			    LoadAssetBundles();
			    LoadPackages();

                int c = AssetBundleManager.allAssetInfos.Count;
                if (c == 0)
                    return;

                // Reaching the capacity is only logged; entries past cMaxFileCount are still kept
                // and the dictionary simply grows.
                if (c >= AssetBundleManager.cMaxFileCount)
                    FWDebugUtil.LogError("cMaxFileCount overflow : {0} < {1}", AssetBundleManager.cMaxFileCount, AssetBundleManager.allAssetInfos.Count);                

                c = AssetBundleManager.allAssetInfos.Count;
                int ri = 0;
                // This is a snapshot of the entries that exist at load time. Entries added later
                // by AssetToAddResources never appear here, so GetFiles cannot see them (Exists
                // reads allAssetInfos and does).
                AssetBundleManager.mResAssetInfos = new AssetBundleManager.Xpq3AssetInfo[c];
                foreach (var kv in AssetBundleManager.allAssetInfos)
                {
                    AssetBundleManager.Xpq3AssetInfo info = kv.Value;
                    AssetBundleManager.mResAssetInfos[ri++] = info;
                }
                // Sorting with the same ordinal, case-insensitive rule that GetFiles uses is what
                // lets GetFiles binary search for a folder prefix; with a different comparer its
                // lower-bound search would stop in the wrong place.
                Array.Sort(AssetBundleManager.mResAssetInfos, new AssetNameComparer());                
		    }

            /// <summary>
            /// Reads a text asset from Resources by name; when the asset is missing the shared
            /// EmptyFiles array comes back, so the callers' loops run zero times.
            /// </summary>
            private static String[] LoadConfigLines(String file)
            {
                TextAsset ta = Resources.Load<TextAsset>(file);
                if (ta == null)
                    return AssetBundleManager.EmptyFiles;

                // Lines split on '\n' and '\r', and empty lines are dropped, so an index saved with
                // CRLF line ends or a final line break gives the same names. The ab_idx loop also
                // trims its own entries.
                return ta.text.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }

            /// <summary>
            /// Opens package archives from the update directory first, then those named in
            /// xpq3_idx, and registers their entries in that order. Because LoadPkg skips names
            /// already indexed, an entry in an update package hides the same name in a listed one,
            /// and either is hidden by a bundle entry.
            /// </summary>
            private void LoadPackages()
            { 
                List<AssetBundleManager.PackageInfo> pkgInfos = new List<AssetBundleManager.PackageInfo>(30);

                // packages in update
                PkgFunctions.initPkgSystem(Application.dataPath);
                // The package system is initialised before the first open call. The order of names
                // from Directory.GetFiles is not fixed, so which update package wins for a name
                // held by several is left to the file system.
                String [] files = Directory.GetFiles(AssetBundleUri.m_dir_update, "*.xpq3");
                foreach (String file in files)
                {
                    AssetBundleManager.PackageInfo pkg = AssetBundleManager.OpenPkg(file);
                    if (pkg != null)
                    {
                        pkgInfos.Add(pkg);
                        sbLog.Append("\nload xpq3 : ");
                        sbLog.Append(file);
                    }
                    else
                    {
                        // A failed open is only recorded; that archive is left out of pkgInfos, so
                        // the positions of all packages opened after it shift down by one.
                        sbError.Append("fail xpq3 : " + file);
                    }
                }

                // packages in apk
                String[] xpack_idx = LoadConfigLines("xpq3_idx");
                foreach (String file in xpack_idx)
                {
                    AssetBundleManager.PackageInfo pkg = AssetBundleManager.OpenPkgInAssets(file);
                    if (pkg != null)
                    {
                        pkgInfos.Add(pkg);
                        sbLog.Append("\nload inner xpq3 : ");
                        sbLog.Append(file);
                        sbLog.Append("@");
                        sbLog.Append(pkg.fileUri);
                    }
                    else
                    {
                        sbError.Append("\nfail inner xpq3 : ");
                        sbError.Append(file);
                    }
                }

                // The loop index becomes each entry's sourceData, so it has to match the package's
                // position in the packageInfos array built right after. For example, the third
                // package opened is index 2, and its entries later read packageInfos[2].
                for (int i = 0; i < pkgInfos.Count; i++)
                {
                    AssetBundleManager.PackageInfo pkg = pkgInfos[i];
                    AssetBundleManager.LoadPkg(AssetBundleManager.allAssetInfos, pkg, i);
                }

                AssetBundleManager.packageInfos = pkgInfos.ToArray();
            }

            /// <summary>
            /// Unloads bundles from an earlier build with Unload(false), which drops each bundle
            /// while leaving assets already loaded from it alive. It then loads the
            /// update-directory bundles and the ab_idx list, and indexes the asset names found
            /// inside each bundle that opens.
            /// </summary>
            private void LoadAssetBundles()
            {
                if (AssetBundleManager.assetBundleInfos != null)
                {
                    for (int i = 0; i < AssetBundleManager.assetBundleInfos.Length; i++)
                    {
                        AssetBundleManager.AssetBundleInfo info = AssetBundleManager.assetBundleInfos[i];
                        if (info.bundle != null)
                            info.bundle.Unload(false);
                    }
                    AssetBundleManager.assetBundleInfos = null;
                }

                List<AssetBundleManager.AssetBundleInfo> bundleInfo = new List<AssetBundleManager.AssetBundleInfo>(50);

                // Only files ending in .bytes count as bundles here, and names in ignoreBundles
                // are skipped, compared ignoring case; ab_idx entries go through the same ignore
                // check below.
                foreach (String file in Directory.GetFiles(AssetBundleUri.m_dir_update, "*.bytes"))
                {
                    String loadPath = Path.GetFileName(file);
                    if (CheckIgnoreBundle(loadPath))
                        continue;                    

				    bundleInfo.Add(new AssetBundleManager.AssetBundleInfo()
                    {
                        name = loadPath,
                        uri = file,
                    });
                }
                // ab_idx

                String[] bundle_idx = LoadConfigLines("ab_idx");
                // An ab_idx name already found in the update directory is skipped, so the update
                // copy replaces the built-in one. That match is an exact, case-sensitive compare
                // of file names, unlike the ignore check.
                for (int i = 0; i < bundle_idx.Length; i++)
                {
                    Boolean exists = false;
                    var bundleName = bundle_idx[i].Trim();

                    for (int j = 0; j < bundleInfo.Count; j++)
                    {
                        if (bundleInfo[j].name == bundleName)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (exists)
                        continue;

                    if (CheckIgnoreBundle(bundleName))
                        continue;                    

                    String loadPath = streamingAssetsPath + bundleName;
                    bundleInfo.Add(new AssetBundleManager.AssetBundleInfo()
                    {
                        name = bundleName,
                        uri = loadPath,
                    });
                }

                if (bundleInfo.Count == 0)
                    return;

                // Length of the data prefix, 12 for "assets/data/", used to cut it off the front
                // of matching asset names.
                Int32 prefix = AssetBundleManager.GxASSETS_XPQ3PATH.Length;
                int pi = 0;
                // pi advances only when a bundle loads. A failed bundle is removed in place, so
                // the next one slides into the same slot, and each indexed entry's sourceData
                // still equals its bundle's final position in assetBundleInfos.
                while (pi < bundleInfo.Count)
                {
                    AssetBundleManager.AssetBundleInfo info = bundleInfo[pi];
                    AssetBundle bundle = AssetBundle.LoadFromFile(info.uri);
                    if (bundle == null)
                    {
                        bundleInfo.RemoveAt(pi);
                        sbError.Append("\nfail ab : ");
                        sbError.Append(info.uri);
                        continue;
                    }
                    info.bundle = bundle;
                    String[] assetNames = bundle.GetAllAssetNames();
                    info.assetNames = assetNames;

                    Int32 c = assetNames.Length;
                    for (int i = 0; i < c; i++)
                    {
                        Boolean m_prefix = false;
                        String assetName = assetNames[i];
                        // Names under the data prefix are stored without the prefix and without
                        // their extension; other names are stored whole. For example,
                        // "assets/data/ui/icon.png" is 23 characters with a 4-character ".png", so
                        // Substring(12, 23 - 12 - 4) keeps "ui/icon".
                        if (assetName.StartsWith(AssetBundleManager.GxASSETS_XPQ3PATH, StringComparison.OrdinalIgnoreCase))
                        {
                            Int32 ext_c = AssetBundleManager.GetFileExtLength(assetName);
                            assetName = assetName.Substring(prefix, assetName.Length - prefix - ext_c);
                            m_prefix = true;
                        }
                        // The first bundle that holds a name keeps it, and update-directory
                        // bundles come first in the list, so they win over ab_idx bundles.
                        if (AssetBundleManager.allAssetInfos.ContainsKey(assetName))
                            continue;

                        AssetBundleManager.Xpq3AssetInfo xpInfo = new AssetBundleManager.Xpq3AssetInfo();
                        AssetBundleManager.allAssetInfos[assetName] = xpInfo;
                        xpInfo.name = assetName;
                        xpInfo.sourceType = (Byte)AssetBundleManager.SourceType.AssetBundle;
                        // sourceData is a byte, so this cast keeps only the low 8 bits of the
                        // bundle position; fileData is the index into this bundle's assetNames,
                        // used later to load by the full, unshortened name.
                        xpInfo.sourceData = (Byte)pi;
                        xpInfo.fileData = i;
                        // Value 2 is the same bit as AssetState.InResources; here it is set only
                        // for keys that were shortened from a prefixed name.
                        if (m_prefix)
                            xpInfo.flag |= 2;
                    }

                    ++pi;

                    sbLog.Append("\nload ab : ");
                    sbLog.Append(info.uri);
                }

                AssetBundleManager.assetBundleInfos = bundleInfo.ToArray();
            }

            /// <summary>
            /// Orders entries by name, ignoring case, for the snapshot that GetFiles searches; it
            /// reads x.name and y.name directly, so both entries need a name set.
            /// </summary>
            public class AssetNameComparer : IComparer<AssetBundleManager.Xpq3AssetInfo>
            {
                public Int32 Compare(AssetBundleManager.Xpq3AssetInfo x, AssetBundleManager.Xpq3AssetInfo y)
                {
                    return String.Compare(x.name, y.name, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

		/// <summary>
		/// Size of the header LoadTexture reads before the pixel data: two 16-bit sizes followed by
		/// four single bytes.
		/// </summary>
		private const Int32 TextureDataOffset = 8;
        /// <summary>
        /// Starting capacity for the index; Load only logs an error when the entry count reaches
        /// it.
        /// </summary>
        private const Int32 cMaxFileCount = 35000;
        /// <summary>
        /// Prefix cut from bundle asset names during indexing, matched ignoring case.
        /// </summary>
        internal const String GxASSETS_XPQ3PATH = "assets/data/";

        /// <summary>
        /// Bits kept in Xpq3AssetInfo.flag. Fail makes LoadAsync, LoadAuto and GetAsset hand back
        /// no object without loading again; Cache switches the entry's handle from weak to strong.
        /// </summary>
        [Flags]
        public enum AssetState : byte
        {
            Fail = 1,
            InResources = 1 << 1,
            Cache = 1 << 2,
        }

        /// <summary>
        /// Chooses how an entry's sourceData and fileData are read. Resources uses neither;
        /// AssetBundle uses them as indexes into assetBundleInfos and that bundle's assetNames;
        /// Package uses them as the packageInfos index and the file id passed to PkgFunctions.
        /// </summary>
        public enum SourceType : byte
        {
            Resources,
            AssetBundle,
            Package,
        }

		/// <summary>
		/// Stored in Xpq3AssetInfo.assetType, which is filled from the upper four bits of a package
		/// entry's type byte, or set to Common by VerifyLoadType when it is still None.
		/// </summary>
		public enum LoadType : byte
		{
			None,
			Common,
			Fbx,
			FbxRef,
			MaterialRef,
			PrefabRef,
		}

        /// <summary>
        /// 请求完成，带回来数据
        /// </summary>
        public class RequestDone : Request
        {
            /// <summary>
            /// Result handed over at creation: asset casts it to a Unity object and gives null for
            /// a value of any other type, while data returns it as it is.
            /// </summary>
            public object obj;

            public override bool isDone
            {
                get
                {
                    return true;
                }
            }

            public override UnityEngine.Object asset
            {
                get
                {
                    return (obj as UnityEngine.Object);
                }
            }

            public override object data
            {
                get
                {
                    return obj;
                }
            }

            /// <summary>
            /// obj is cleared before the request goes back to its pool, so the pooled request no
            /// longer refers to the value it carried.
            /// </summary>
            protected override void OnDispose()
            {
                Clear();
                obj = null;
                AssetBundleManager.PutRequest(this);
            }

            /// <summary>
            /// Used when the result is known without loading: an object already held by the entry,
            /// null for a failed entry, or null for a package file type LoadPackageAsync does not
            /// handle. RefCount starts at 1 through GetRequest.
            /// </summary>
            public static AssetBundleManager.RequestDone New(AssetBundleManager.Xpq3AssetInfo assetInfo, object dataObj)
            {
                var req = AssetBundleManager.GetRequest<AssetBundleManager.RequestDone>(assetInfo);
                req.obj = dataObj;
                return req;
            }
        }

        /// <summary>
        /// Node of the value cache. While in use, prev and next link it into a list ordered by last
        /// access; while free, only next is used, as the link in the free list. frame holds
        /// Time.frameCount from its latest GetValueCache call.
        /// </summary>
        public class ObjectValueCache
        {
            public ObjectValueCache next;
            public ObjectValueCache prev;
            public UnityEngine.Object asset;
            public String name;
            public object data;
            public int frame;
        }

        /// <summary>
        /// Set by UnloadUnusedAssets and cleared by DoUpdateRequests only after the unload
        /// operation reports done.
        /// </summary>
        private static Boolean postUnloadUnusedAssets = false;
        private static AsyncOperation unloadUnusedAssets = null;

        /// <summary>
        /// Keys are names of package bundles opened by LoadPackage or LoadAssetBundleInPkgAsync and
        /// not yet unloaded; the value is only a marker.
        /// </summary>
        public static Dictionary<String, Int32> assetBundlesLoaded = new Dictionary<string, int>(20);

        /// <summary>
        /// Maps a Unity object to its node, so GetValueCache finds an existing node in one lookup
        /// instead of walking the list.
        /// </summary>
        private static Dictionary<UnityEngine.Object, ObjectValueCache> objectValueCache = new Dictionary<UnityEngine.Object, ObjectValueCache>(100);
        private static ObjectValueCache objectValueCacheFree = null;
        private static ObjectValueCache objectValueCacheHead = null;
        private static ObjectValueCache objectValueCacheTail = null;

        private static Int32 objectValueCacheFrame = 0;

        /// <summary>
        /// Outer key is the prefix, inner key the file, and the value the joined string, kept so
        /// repeated CacheConcat calls reuse one string.
        /// </summary>
        private static Dictionary<String, Dictionary<String, String>> cacheConcatTexts2 = new Dictionary<String, Dictionary<String, String>>(20);

        /// <summary>
        /// A static class per type argument gives each request type its own pool with a starting
        /// size of 20; an object comes back from the pool only when GetRequest and PutRequest use
        /// the same T.
        /// </summary>
        internal static class RequestCache<T>
            where T : Request, new()
        {
            public static CacheList<T> cache = new CacheList<T>(20);
        }

        /// <summary>
		/// worder回来的纯data
		/// </summary>
        private class RawAsset_Request : AssetBundleWorker.DataRequest
        {
            /// <summary>
            /// A negative size means the package read failed and result stays unset. Otherwise the
            /// native buffer moves into a RawAsset_Data, and rawPtr and size are zeroed so the
            /// request no longer refers to it; the RawAsset_Data releases it in OnDispose.
            /// </summary>
            public override void OnMain()
            {
                if (this.size < 0)
                    return;

                this.result = new RawAsset_Data()
                {
                    mFile = this.assetInfo.name,
                    mData = this.rawPtr,
                    mSize = this.size,
                };
                this.rawPtr = IntPtr.Zero;
                this.size = 0;
            }

            protected override void OnDispose()
            {
                Clear();
                AssetBundleManager.PutRequest(this);
            }
        }


        /// <summary>
        /// worker回来的纯data
        /// </summary>
        private class Texture2D_Request : AssetBundleWorker.DataRequest
        {
            public Int32 sizeX;
            public IntPtr dataX = IntPtr.Zero;

            /// <summary>
            /// Releases dataX in addition to what the base Free releases, and zeroes it so a second
            /// call skips it.
            /// </summary>
            internal override void Free()
            {
                base.Free();
                if (this.dataX != IntPtr.Zero)
                {
                    NativeMemory.Free(this.dataX);
                    this.dataX = IntPtr.Zero;
                    this.sizeX = 0;
                }
            }

            public override unsafe void OnWork()
            {
                base.OnWork();
                if (AssetBundleManager.isSurpportETC2)
                    return;

                if (this.size < 0)
                    return;
            }

            /// <summary>
            /// dataX is used when set; otherwise the texture is built from the raw buffer read by
            /// the worker. Both paths go through LoadTexture, which reads the eight-byte header and
            /// copies the rest into a new texture.
            /// </summary>
            public override void OnMain()
            {
                if (this.size < 0)
                    return;

                if (this.dataX != IntPtr.Zero)
                {
                    this.result = AssetBundleManager.LoadTexture(this.assetInfo.name, this.dataX, this.sizeX);
                }
                else
                {
                    this.result = AssetBundleManager.LoadTexture(this.assetInfo.name, this.rawPtr, this.size);
                }
            }

            protected override void OnDispose()
            {
                Clear();
                AssetBundleManager.PutRequest(this);
            }
        }

        /// <summary>
        /// One opened archive: handle from PkgFunctions, fileUri the path later given to
        /// AssetBundle loading, and offset, which is added to each entry offset to find where that
        /// entry's bundle starts in the file.
        /// </summary>
        public class PackageInfo
        {
            public IntPtr handle;
            public String fileUri;
            public Int32 offset;

            /// <summary>
            /// Zeroing the handle after closing makes a second Close do nothing.
            /// </summary>
            public void Close()
            {
                if (this.handle != IntPtr.Zero)
                {
                    PkgFunctions.closePkg(this.handle);
                    this.handle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// One index entry. sourceType with sourceData and fileData says where to load from; flag
        /// holds AssetState bits; assetHandle holds the loaded object, weakly unless the Cache bit
        /// is set.
        /// </summary>
        public class Xpq3AssetInfo
        {
            public string name;
            public Byte flag;
            public Byte assetType;
            public Byte sourceType;
            public Byte sourceData;
            public Byte fileType;
            public Int32 fileData;
            public GCHandle assetHandle;

            /// <summary>
            /// Frees the GCHandle when the entry itself is collected; a Normal handle would
            /// otherwise keep its target alive.
            /// </summary>
            ~Xpq3AssetInfo()
            {
                Close();
            }

            /// <summary>
            /// Frees the handle when its target is gone, either collected through a weak handle or
            /// a destroyed Unity object, so the next lookup loads again instead of returning a dead
            /// object.
            /// </summary>
            public void validate()
            {
                if (!this.assetHandle.IsAllocated)
                    return;

                object o = AssetBundleManager.GetValidAsset(this.assetHandle.Target);
                if (o == null)
                {
                    this.assetHandle.Free();
                }
            }

            public Boolean failed
            {
                get
                {
                    return (this.flag & (Byte)AssetState.Fail) > 0;
                }
            }

            public void MarkFail()
            {
                this.flag |= (Byte)AssetState.Fail;
            }

            /// <summary>
            /// Changing the Cache bit re-creates any live handle with the matching kind: Normal
            /// when caching, Weak otherwise. Setting the value the bit already has returns early,
            /// so the handle is left untouched.
            /// </summary>
            public Boolean cacheState
            {
                get
                {
                    return (this.flag & (Byte)AssetState.Cache) > 0;
                }

                set
                {
                    if (value)
                    {
                        if ((this.flag & (Byte)AssetState.Cache) > 0)
                            return;
                        this.flag |= (Byte)AssetState.Cache;
                    }
                    else
                    {
                        if ((this.flag & (Byte)AssetState.Cache) == 0)
                            return;

                        this.flag &= (Byte)~AssetState.Cache;
                    }

                    if (this.assetHandle.IsAllocated)
                    {
                        object o = this.assetHandle.Target;
                        this.assetHandle.Free();

                        // A weak handle whose object has been collected is freed and not
                        // re-created.
                        if (o == null)
                            return;

                        AllocateHandle(o, this.cacheState);
                    }
                }
            }

            /// <summary>
            /// Both callers free any existing handle before calling this. A Weak handle lets the
            /// object be collected once nothing else refers to it; a Normal one keeps it alive
            /// until freed.
            /// </summary>
            public void AllocateHandle(object obj, Boolean isCache)
            {
                if (isCache)
                {
                    this.assetHandle = GCHandle.Alloc(obj, GCHandleType.Normal);
                }
                else
                {
                    this.assetHandle = GCHandle.Alloc(obj, GCHandleType.Weak);
                }
            }

            public void Close()
            {
                if (this.assetHandle.IsAllocated)
                    this.assetHandle.Free();
            }

            /// <summary>
            /// Fills in Common only when the type is still None; the argument p is not read.
            /// </summary>
            public void VerifyLoadType(object p)
            {
                if (this.assetType != (Byte)AssetBundleManager.LoadType.None)
                    return;
                this.assetType = (Byte)LoadType.Common;
            }

            /// <summary>
            /// Keeps one object per entry: if a live object is already held, it is returned and p
            /// is dropped, so two loads finishing for the same name hand both callers the first
            /// result. A null p marks the entry failed, after which lookups report it as finished
            /// with no object.
            /// </summary>
            public object Commit(object p)
            {
                // 资源加载错误时，P会为Null，且不更新
                if (this.assetHandle.IsAllocated)
                {
                    object o = AssetBundleManager.GetValidAsset(this.assetHandle.Target);
                    if (o != null)
                    {
                        return o;
                    }
                    else
                    {
                        this.assetHandle.Free();
                    }
                }
                if (p == null)
                {
                    FWDebugUtil.LogError("Asset Error : Commit null {0}", this.name);
                    MarkFail();
                    return null;
                }
                AllocateHandle(p, this.cacheState);
                return p;
            }
        }

        /// <summary>
        /// uri is the path loaded; name is the file name matched by ab_idx and UnloadAssetBundle;
        /// bundle is null after UnloadAssetBundle or DoFree; assetNames holds the full names that
        /// entries reach through fileData.
        /// </summary>
        private class AssetBundleInfo
        {
            public string uri;
            public string name;
            public AssetBundle bundle;
            public string[] assetNames;
        }

        /// <summary>
        /// Zero-length array shared by several lookups as their empty result; having no elements,
        /// it cannot be changed by callers.
        /// </summary>
        private static string[] EmptyFiles = new string[0];

        private static Boolean initialized = false;
        /// <summary>
        /// Created by Load; it is null before Init and after Free, and LoadAuto returns null while
        /// it is null.
        /// </summary>
        private static Dictionary<string, Xpq3AssetInfo> allAssetInfos = null;
        /// <summary>
        /// Exists and GetFiles treat null here as nothing loaded and return an empty result.
        /// </summary>
        private static Xpq3AssetInfo[] mResAssetInfos = null;
        private static AssetBundleInfo[] assetBundleInfos = null;
        public static PackageInfo[] packageInfos = null;

        /// <summary>
        /// While true, waiting requests in UpdateBundleRequest are loaded synchronously in one
        /// step, and each new DoLoadAsync call that starts a load adds one to forceSyncCount.
        /// </summary>
        public static Boolean forceSync = false;
        public static Int32 forceSyncCount = 0;
        /// <summary>
        /// Incremented by DoLoadAsync and by LoadSync, and again when UpdateBundleRequest finishes
        /// a request, so one asynchronous load can add more than one.
        /// </summary>
        public static Int32 loadCount = 0;

        public static String updateGameBundleName = "game_update.bytes";
        public static String updateGCloudBundleName = "gcloud_update.bytes";
        
        /// <summary>
        /// Static fields initialise in the order they are written, so this array holds the two
        /// bundle names as first set; assigning new names to those fields later leaves it
        /// unchanged.
        /// </summary>
        public static String[] ignoreBundles = new String[] { AssetBundleManager.updateGameBundleName, AssetBundleManager.updateGCloudBundleName };

		#region utils
        /// <summary>
        /// Pool of PrefabRefRequest objects, taken in AddAssetRefRequest and returned in
        /// UpdateAssetRefRequest.
        /// </summary>
        private static CacheList<PrefabRefRequest> cacheAssetRefRequests = new CacheList<PrefabRefRequest>(20);
        /// <summary>
        /// Pending PrefabRefRequest objects, each waiting for its child requests before its source
        /// request is committed.
        /// </summary>
        private static List<PrefabRefRequest> assetRefRequests = new List<PrefabRefRequest>(50);

        /// <summary>
        /// Evaluated once when the class is first used; Texture2D_Request.OnWork returns right
        /// after the base work when it is true.
        /// </summary>
        public static bool isSurpportETC2 = SystemInfo.SupportsTextureFormat(TextureFormat.ETC2_RGBA8);

        /// <summary>
        /// Takes a pooled request of type T, points it at the entry and sets one reference, which
        /// the caller owns.
        /// </summary>
        private static T GetRequest<T>(AssetBundleManager.Xpq3AssetInfo assetInfo) where T : Request, new()
        {
            T req = AssetBundleManager.RequestCache<T>.cache.Get();
            req.assetInfo = assetInfo;
            req.RefCount = 1;
            return req;
        }

        /// <summary>
        /// Returns a request to the pool for its own type; callers clear the request first, as the
        /// OnDispose overrides do.
        /// </summary>
        public static void PutRequest<T>(T p) where T : Request, new()
        {
            AssetBundleManager.RequestCache<T>.cache.Put(p);
        }

        /// <summary>
        /// The state passed in chooses the first step UpdateBundleRequest takes: ResourcesWait,
        /// AssetFileWait or BundleWait.
        /// </summary>
        internal static AssetBundleWorker.BundleRequest GetBundleRequest(
            AssetBundleManager.Xpq3AssetInfo assetInfo, AssetBundleWorker.BundleRequest.State s)
        {
            var req = AssetBundleManager.GetRequest<AssetBundleWorker.BundleRequest>(assetInfo);
            req.state = s;
            return req;
        }

        /// <summary>
        /// Only posts the request; DoUpdateRequests starts the unload once no requests are active,
        /// and calling this again before then changes nothing.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
            postUnloadUnusedAssets = true;
            FWDebugUtil.LogNote("[AssetBundleManager]UnloadUnusedAssets post");
        }

        /// <summary>
        /// When the asset has child requests to wait for, the request is parked in assetRefRequests
        /// and marked not done until UpdateAssetRefRequest finishes it. Otherwise it leaves the
        /// active set and its asset is committed to the entry at once.
        /// </summary>
        private static void PostProcessBundleRequest(AssetBundleWorker.BundleRequest req)
        {
            if (AssetBundleManager.AddAssetRefRequest(req))
            {
                req.assetIsDone = false;
            }
            else
            {
                var assetInfo = req.assetInfo;
                AssetBundleWorker.mInstance.activeRequests.Remove(assetInfo);
                req.assetObj = assetInfo.Commit(req.assetObj);
            }
        }

        public static bool unloadUnusedAssetsPosted
        {
            get
            {
                return AssetBundleManager.postUnloadUnusedAssets;
            }
        }

        public static Int32 requestCount
        {
            get
            {
                return AssetBundleWorker.mInstance.activeRequests.Count;
            }
        }

        /// <summary>
        /// objType is not used here; the later Resources.LoadAsync call always asks for
        /// UnityEngine.Object.
        /// </summary>
        private static Request LoadResourceAsync(AssetBundleManager.Xpq3AssetInfo assetInfo, Type objType)
		{
            var req = AssetBundleManager.GetBundleRequest(assetInfo, AssetBundleWorker.BundleRequest.State.ResourcesWait);
            AssetBundleWorker.PostBundleRequest(req);

            return req;
		}

		private static Request LoadAssetBundleAsync(AssetBundleManager.Xpq3AssetInfo assetInfo)
		{
            var req = AssetBundleManager.GetBundleRequest(assetInfo, AssetBundleWorker.BundleRequest.State.AssetFileWait);
            AssetBundleWorker.PostBundleRequest(req);

			return req;
		}

        /// <summary>
        /// Returns the byte count from getFileContent, which callers treat as failed when negative;
        /// raw then refers to a package buffer that is released through PkgFunctions.destroyBuffer,
        /// as LoadText does.
        /// </summary>
        public static Int32 LoadPackageRawAsync(Xpq3AssetInfo assetInfo, out IntPtr raw)
        {
            PackageInfo pkgInfo = AssetBundleManager.packageInfos[assetInfo.sourceData];
            return PkgFunctions.getFileContent(pkgInfo.handle, assetInfo.fileData, out raw);
        }

        /// <summary>
        /// Picks a request by the entry's file type: data requests for Raw and Texture2D entries, a
        /// bundle request for AssetBundle entries, and a finished RequestDone with no result for
        /// any other type.
        /// </summary>
        private static Request LoadPackageAsync(AssetBundleManager.Xpq3AssetInfo assetInfo)
        {
            Request req = null;

            PackageInfo pkgInfo = AssetBundleManager.packageInfos[assetInfo.sourceData];
            switch ((Xpq3FileType)assetInfo.fileType)
            {
                case Xpq3FileType.Raw:
                    {
                        var req1 = AssetBundleManager.GetRequest<AssetBundleManager.RawAsset_Request>(assetInfo);
                        AssetBundleWorker.PostDataRequest(req1);
                        req = req1;
                    }
                    break;
                
                case Xpq3FileType.Texture2D:
                    {
                        var req1 = AssetBundleManager.GetRequest<AssetBundleManager.Texture2D_Request>(assetInfo);
                        AssetBundleWorker.PostDataRequest(req1);
                        req = req1;
                    }
                    break;

                case Xpq3FileType.AssetBundle:
                    {
                        var req1 = AssetBundleManager.GetBundleRequest(assetInfo, AssetBundleWorker.BundleRequest.State.BundleWait);
                        // An offset of zero or less means the entry cannot be read. The request is
                        // marked done without being queued, so it finishes with no asset.
                        int offset = PkgFunctions.getRawFileInfo(pkgInfo.handle, assetInfo.fileData);
                        if (offset <= 0)
                            req1.assetIsDone = true;
                        else
                            AssetBundleWorker.PostBundleRequest(req1);
                        req = req1;
                    }                                                            
                    break;

                default:
                    {
                        req = AssetBundleManager.RequestDone.New(assetInfo, null);
                    }
                    break;
            }

            return req;
        }

        /// <summary>
        /// A request already in flight for the entry is shared by adding a reference rather than
        /// starting a second load. An unknown source type is logged and null is returned.
        /// </summary>
        private static Request DoLoadAsync(AssetBundleManager.Xpq3AssetInfo assetInfo, Type objType)
		{
            {
                var r = AssetBundleWorker.FindRequest(assetInfo);
                if (r != null)
                {
                    r.AddRef();
                    return r;
                }
            }

            if (forceSync)
                ++forceSyncCount;

            if (AssetBundleManager.unloadUnusedAssets != null)
            {
                FWDebugUtil.Log("Inner UnloadUnusedAssets LoadAsync {0}", assetInfo.name);
            }

            ++loadCount;            
            Request resultRequest = null;
            switch ((AssetBundleManager.SourceType)assetInfo.sourceType)
            { 
                case AssetBundleManager.SourceType.Resources:
                    resultRequest = LoadResourceAsync(assetInfo, objType);
                    break;
                case AssetBundleManager.SourceType.AssetBundle:
                    resultRequest = LoadAssetBundleAsync(assetInfo);
                    break;
                case AssetBundleManager.SourceType.Package:
                    resultRequest = LoadPackageAsync(assetInfo);
                    break;
                default:
                    FWDebugUtil.LogError("AssetBundleManager.Load : bad source type {0} ", (AssetBundleManager.SourceType)assetInfo.sourceType);
                    break;
            }

            return resultRequest;
		}

        #endregion

        #region API

        /// <summary>
        /// A name not in the index is registered as a Resources entry before loading, so an unknown
        /// asset is tried through Resources. A failed entry, or one whose object is still live,
        /// comes back as a finished RequestDone carrying that object, or null when failed.
        /// </summary>
        public static Request LoadAsync(String file, Type objType) 
        {
            object obj;
            AssetBundleManager.Xpq3AssetInfo assetInfo = null;
            if (!allAssetInfos.TryGetValue(file, out assetInfo))
            {
                assetInfo = AssetToAddResources(file);
            }
            else if (CheckXpq3AssetInfo(assetInfo, out obj))
            {
                return AssetBundleManager.RequestDone.New(assetInfo, obj);
            }

            return DoLoadAsync(assetInfo, objType);
        }

        /// <summary>
        /// 等待结果
        /// </summary>
        public static Request LoadAsyncBoost(String file)
        {
            // Finishes a bundle request at once on the calling thread instead of waiting for
            // UpdateBundleRequest; a RequestDone or a data request comes back unchanged.
            Request req = LoadAsync(file, typeof(UnityEngine.Object));

            AssetBundleWorker.BundleRequest bundleReq = req as AssetBundleWorker.BundleRequest;
            if (bundleReq == null)
                return req;

            // Package Raw and Texture2D entries come back as they are, without the synchronous
            // load below.
            switch ((SourceType)bundleReq.assetInfo.sourceType)
            {
                case SourceType.Package:
                    {
                        switch ((Xpq3FileType)bundleReq.assetInfo.fileType)
                        {
                            case Xpq3FileType.Raw:
                            case Xpq3FileType.Texture2D:
                                {
                                    return req;
                                }
                        }
                    }
                    break;
            }

            using (new AssetBundleWorker.Xpq3ReqTimer(bundleReq.assetInfo.name, 
                "LoadAsyncBoost: LoadSync"))
            {
                // Setting the state to None means no later UpdateBundleRequest step matches this
                // request, should it still be queued.
                UnityEngine.Object o = AssetBundleManager.LoadSync(bundleReq.assetInfo, typeof(UnityEngine.Object)) as UnityEngine.Object;
                bundleReq.LoadAsset(o);
                bundleReq.assetIsDone = true;

                bundleReq.state = AssetBundleWorker.BundleRequest.State.None;
            }

            // A new request is most often at the end of the queue, so the last slot is checked
            // first; Remove searches the whole list only otherwise.
            List<AssetBundleWorker.BundleRequest> reqList = AssetBundleWorker.mInstance.bundleRequests;
            Int32 c = reqList.Count;
            if (c > 0)
            {
                if (reqList[c - 1] == bundleReq)
                {
                    reqList.RemoveAt(c - 1);
                }
                else
                {
                    reqList.Remove(bundleReq);
                }
            }
            // Post-processing is done here because the request no longer reaches
            // UpdateBundleRequest's finishing step.
            AssetBundleManager.PostProcessBundleRequest(bundleReq);

            return req;
        }

        /// <summary>
		/// WorkThread调用
		/// </summary>
        public static void DoUpdateRequests()
        {
            // The unload waits until no request is active; once started, each call returns early
            // until the operation is done, so no request is stepped while it runs. Clearing the
            // value cache first drops its references to Unity objects before the unload starts.
            while (AssetBundleManager.postUnloadUnusedAssets)
            {                
                if (AssetBundleManager.unloadUnusedAssets == null)
                {
                    if (AssetBundleWorker.mInstance.activeRequests.Count > 0)
                        break;

                    AssetBundleManager.ClearCacheValue();
                    AssetBundleManager.unloadUnusedAssets = Resources.UnloadUnusedAssets();
                    FWDebugUtil.Log("Resources.UnloadUnusedAssets, wait");
                }

                if (!AssetBundleManager.unloadUnusedAssets.isDone)
                    return;

                AssetBundleManager.unloadUnusedAssets = null;
                AssetBundleManager.postUnloadUnusedAssets = false;
                FWDebugUtil.Log("Resources.UnloadUnusedAssets, done");
            }

            // An exception in any step is logged and skips the remaining steps for this call; the
            // next call runs them again.
            try
            {
                AssetBundleManager.UpdateBundleRequest();
                AssetBundleManager.UpdateAssetRefRequest();
                UpdateValueCache();
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("AssetBundleManager.UpdateRequests error : {0}", e.ToString());
            }            
        }

        /// <summary>
        /// Completes a bundle request synchronously inside a timing wrapper; the caller's finishing
        /// step then removes it from the queue.
        /// </summary>
        private static void LoadRequestSync(AssetBundleWorker.BundleRequest req, AssetBundleManager.Xpq3AssetInfo assetInfo, string opName)
        {
            using (new AssetBundleWorker.Xpq3ReqTimer(assetInfo.name, opName))
            {
                UnityEngine.Object o = AssetBundleManager.LoadSync(assetInfo, typeof(UnityEngine.Object)) as UnityEngine.Object;
                req.LoadAsset(o);
                req.assetIsDone = true;
            }
        }

        /// <summary>
        /// Returns null when the entry's offset is zero or less. Otherwise the bundle is opened
        /// asynchronously from the archive file, starting at the entry offset plus the archive
        /// offset; for example, entry offset 4096 in an archive with offset 512 starts at byte
        /// 4608.
        /// </summary>
        private static UnityEngine.AssetBundleCreateRequest LoadAssetBundleInPkgAsync(AssetBundleManager.Xpq3AssetInfo assetInfo)
        {
            PackageInfo pkgInfo = AssetBundleManager.packageInfos[assetInfo.sourceData];
            int offset = PkgFunctions.getRawFileInfo(pkgInfo.handle, assetInfo.fileData);
            if (offset <= 0)
                return null;

            // The archive offset is added to the entry offset to give where the bundle starts,
            // counted from the start of the archive file.
            offset += pkgInfo.offset;
            AssetBundleCreateRequest abReq = AssetBundle.LoadFromFileAsync(pkgInfo.fileUri, 0, (ulong)offset);
            // The entry is marked open as soon as loading starts; the BundleLoad step removes the
            // mark after unloading the bundle.
            AssetBundleManager.OnAssetBundleLoad(assetInfo);

            return abReq;
        }

        /// <summary>
		/// 由WorkerThread调用
		/// </summary>
        private static void UpdateBundleRequest()
        {
            AssetBundleWorker w = AssetBundleWorker.mInstance;
            List<AssetBundleWorker.BundleRequest> reqList = w.bundleRequests;
            if (reqList.Count <= 0)
                return;

            Int32 beg = 0;
            // At most k steps run per call: 100 while the app has not started, 10 after. beg moves
            // only past a request that is still waiting; a finished one is removed, so the next
            // slides into the same index.
            Int32 k = AssetBundleManager.anyLoading ? 100 : 10;
            for (Int32 c = reqList.Count, n = 0; n < k && beg < c; n++)
            {                
                AssetBundleWorker.BundleRequest req = reqList[beg];
                AssetBundleManager.Xpq3AssetInfo assetInfo = req.assetInfo;
                switch (req.state)
                {
                    case AssetBundleWorker.BundleRequest.State.ResourcesWait:
                        if (AssetBundleManager.forceSync)
                        {
                            AssetBundleManager.LoadRequestSync(req, assetInfo, "[Boost sync]BundleRequest.State.ResourcesWait");
                        }
                        else
                        {
                            using (new AssetBundleWorker.Xpq3ReqTimer(assetInfo.name, "BundleRequest.State.ResourcesWait"))
                            {
                                ResourceRequest rreq = Resources.LoadAsync(assetInfo.name, typeof(UnityEngine.Object));
                                req.assetReq = rreq;
                                req.state = AssetBundleWorker.BundleRequest.State.ResourcesLoad;
                                // continue skips the finishing check and advances n while beg
                                // stays put, so the same request is looked at again straight away,
                                // now in its load state, and can finish within this call.
                                if (rreq.isDone)
                                    continue;
                            }
                        }
                        break;

                    case AssetBundleWorker.BundleRequest.State.ResourcesLoad:
                        if (req.assetReq.isDone)
                        {
                            req.LoadAsset(((ResourceRequest)req.assetReq).asset);
                            req.assetIsDone = true;
                        }
                        break;

                    case AssetBundleWorker.BundleRequest.State.BundleWait:
                        if (AssetBundleManager.forceSync)
                        {
                            AssetBundleManager.LoadRequestSync(req, assetInfo, "[Boost sync]BundleRequest.State.BundleWait");
                        }
                        else
                        {
                            using (new AssetBundleWorker.Xpq3ReqTimer(assetInfo.name, "BundleRequest.State.BundleWait"))
                            {
                                AssetBundleCreateRequest abReq = AssetBundleManager.LoadAssetBundleInPkgAsync(assetInfo);
                                req.bundleReq = abReq;
                                req.state = AssetBundleWorker.BundleRequest.State.BundleCreate;
                                // Same immediate re-check as for Resources loads, so a bundle that
                                // opened at once moves on within this call.
                                if (abReq.isDone)
                                    continue;
                            }
                        }
                        break;

                    case AssetBundleWorker.BundleRequest.State.BundleCreate:
                        if (req.bundleReq.isDone)
                        {
                            // A bundle that failed to open ends the request with no asset.
                            AssetBundle ab = req.bundleReq.assetBundle;
                            if (ab == null)
                            {
                                req.assetIsDone = true;
                                break;
                            }

                            using (new AssetBundleWorker.Xpq3ReqTimer(assetInfo.name, "BundleRequest.State.BundleCreate"))
                            {
                                AssetBundleRequest abReq = ab.LoadAllAssetsAsync();
                                req.assetReq = abReq;
                                req.state = AssetBundleWorker.BundleRequest.State.BundleLoad;
                                if (abReq.isDone)
                                    continue;
                            }
                        }
                        break;

                    // Only the first asset of the bundle is used. The bundle is then unloaded with
                    // Unload(false), which keeps the loaded assets alive, and its mark is removed
                    // from assetBundlesLoaded.
                    case AssetBundleWorker.BundleRequest.State.BundleLoad:
                        {
                            AsyncOperation r = req.assetReq;
                            if (r.isDone)
                            {
                                req.assetIsDone = true;
                                AssetBundleRequest abReq = r as AssetBundleRequest;
                                UnityEngine.Object[] objs = abReq.allAssets;
                                req.LoadAsset((objs != null && objs.Length > 0) ? objs[0] : null);

                                AssetBundle bundle = req.bundleReq.assetBundle;
                                if (bundle)
                                {
                                    bundle.Unload(false);
                                    AssetBundleManager.OnAssetBundleUnload(assetInfo);
                                }
                            }
                        }
                        break;

                    case AssetBundleWorker.BundleRequest.State.AssetFileWait:
                        if (AssetBundleManager.forceSync)
                        {
                            AssetBundleManager.LoadRequestSync(req, assetInfo, "[Boost sync]BundleRequest.State.AssetWait");
                        }
                        else
                        {
                            using (new AssetBundleWorker.Xpq3ReqTimer(assetInfo.name, "BundleRequest.State.AssetWait"))
                            {
                                // sourceData picks the bundle and fileData the full asset name
                                // inside it, as set when the index was built.
                                AssetBundleManager.AssetBundleInfo abInfo = AssetBundleManager.assetBundleInfos[assetInfo.sourceData];
                                string assetName = abInfo.assetNames[assetInfo.fileData];
                                // A bundle let go by UnloadAssetBundle has nothing left to load:
                                // the request finishes with no asset, as a failed bundle does.
                                if (abInfo.bundle == null)
                                {
                                    req.assetIsDone = true;
                                    break;
                                }

                                AssetBundleRequest abReq = abInfo.bundle.LoadAssetAsync(assetName, typeof(UnityEngine.Object));
                                req.assetReq = abReq;
                                req.state = AssetBundleWorker.BundleRequest.State.AssetFileLoad;
                                if (abReq.isDone)
                                    continue;
                            }                            
                        }
                        break;

                    case AssetBundleWorker.BundleRequest.State.AssetFileLoad:
                        {
                            AsyncOperation r = req.assetReq;
                            if (r.isDone)
                            {
                                req.assetIsDone = true;

                                AssetBundleRequest abReq = r as AssetBundleRequest;
                                req.LoadAsset(abReq.asset);
                            }
                        }
                        break;
                }

                // Finishing removes the request at beg, so c is refreshed and the loop's bound
                // shrinks by one.
                if (req.assetIsDone)
                {
                    ++AssetBundleManager.loadCount;

                    reqList.RemoveAt(beg);
                    c = reqList.Count;

                    AssetBundleManager.PostProcessBundleRequest(req);
                }
                else
                {
                    // Background priority follows the queue: High before the app has started;
                    // after that, below 20 waiting requests it is BelowNormal, 20 to 29 Normal,
                    // and 30 or more High. For example, 25 waiting requests give Normal.
                    if (AssetBundleManager.anyLoading)
                    {
                        Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;
                    }
                    else
                    {
                        Int32 cc = reqList.Count;
                        if (cc < 20)
                        {
                            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.BelowNormal;
                        }
                        else if (cc < 30)
                        {
                            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.Normal;
                        }
                        else
                        {
                            Application.backgroundLoadingPriority = UnityEngine.ThreadPriority.High;
                        }
                    }
                    beg++;
                }
            }
        }

        /// <summary>
        /// 由workerThread调用
        /// </summary>
        private static void UpdateAssetRefRequest()
        {
            // k counts the PrefabRefRequests completed in this call, checked against a limit
            // recomputed after each completion.
            Int32 k = 0;
            for (int i = 0; i < AssetBundleManager.assetRefRequests.Count; )
            {
                Boolean done = true;

                AssetBundleManager.PrefabRefRequest req = AssetBundleManager.assetRefRequests[i];
                List<Request> l = req.requests;
                // Scanning resumes at the saved index, so child requests already seen as done are
                // not checked again; the first unfinished child is saved for the next call.
                for (int j = req.index; j < l.Count; j++)
                {
                    Request r = l[j];
                    if (!r.isDone)
                    {
                        req.index = j;
                        done = false;
                        break;
                    }
                }

                if (done == false)
                {
                    i++;
                    continue;
                }

                // Removal keeps i in place, so the next pending request is checked at the same
                // index.
                AssetBundleManager.assetRefRequests.RemoveAt(i);

                AssetBundleWorker.BundleRequest br = req.source;
                br.assetIsDone = true;
                AssetBundleManager.Xpq3AssetInfo assetInfo = br.assetInfo;
                // The entry leaves the active set before its commit, so a later load for it starts
                // a new request rather than joining this finished one.
                AssetBundleWorker.mInstance.activeRequests.Remove(assetInfo);

                try
                {
                    br.assetObj = assetInfo.Commit(br.asset);                    
                }
                catch (Exception e)
                {
                    FWDebugUtil.LogError("PrefabRef error : {0}", e.ToString());
                }

                // Fields are reset before the object goes back to the pool so it holds no
                // reference to this request or its asset.
                req.index = 0;
                req.assetRef = null;
                req.source = null;

                // Each child request gets one Release before the list is cleared, matching one
                // reference held per child.
                for (int j = 0; j < l.Count; j++)
                {
                    l[j].Release();
                }
                l.Clear();
                AssetBundleManager.cacheAssetRefRequests.Put(req);

                // Limit on completions per call: 100 while the app has not started, otherwise 5
                // when more than 20 remain pending, else 2.
                Int32 kk = (AssetBundleManager.anyLoading ? 100 :
                    (AssetBundleManager.assetRefRequests.Count > 20 ? 5 : 2));
                if (++k >= kk)
                    break;
            }
        }

        /// <summary>
        /// True until GameGlobal.IsAppStarted is set; the update loops use it to take larger steps
        /// during startup.
        /// </summary>
        public static Boolean anyLoading
        {
            get
            {
                if (!GameGlobal.IsAppStarted)
                    return true;
                return false;                                
            }
        }

        /// <summary>
        /// Returns false, so the caller commits at once, when the request has no asset or when the
        /// pooled PrefabRefRequest comes back with an empty request list; in the empty case the
        /// object is put back in the pool right away.
        /// </summary>
        private static Boolean AddAssetRefRequest(AssetBundleWorker.BundleRequest req)
		{
            UnityEngine.Object asset = req.asset;
            if (asset == null)
                return false;

            AssetBundleManager.Xpq3AssetInfo assetInfo = req.assetInfo;
            assetInfo.VerifyLoadType(asset);

			AssetBundleManager.PrefabRefRequest o = AssetBundleManager.cacheAssetRefRequests.Get();
            if (o.requests.Count == 0)
            {
                AssetBundleManager.cacheAssetRefRequests.Put(o);
                return false;
            }

			o.index = 0;
			o.source = req;
            o.assetRef = null;
            AssetBundleManager.assetRefRequests.Add(o);
            return true;
		}

        /// <summary>
        /// Returns non-Unity values as they are, and null for a Unity object that has been
        /// destroyed. The cast to object checks whether obj is a Unity object at all, and the
        /// second test uses Unity's overloaded equality, under which a destroyed object equals
        /// null.
        /// </summary>
        private static object GetValidAsset(object asset)
        {
            if (asset == null)
                return null;

            UnityEngine.Object obj = asset as UnityEngine.Object;
            if ((object)obj == null)
                return asset;

            if (obj == null)
                return null;

            return asset;
        }

        /// <summary>
        /// Records the entry name as having an open bundle.
        /// </summary>
        private static void OnAssetBundleLoad(Xpq3AssetInfo info)
        {
            AssetBundleManager.assetBundlesLoaded[info.name] = 1;
        }

        private static void OnAssetBundleUnload(Xpq3AssetInfo info)
        {
            if (AssetBundleManager.assetBundlesLoaded.ContainsKey(info.name))
            {
                AssetBundleManager.assetBundlesLoaded.Remove(info.name);
            }
        }

        /// <summary>
        /// Appends at the tail, so the list stays ordered from least to most recently used.
        /// </summary>
        private static void InsertValueCache(ObjectValueCache c)
        {
            if (objectValueCacheTail != null)
            {
                objectValueCacheTail.next = c;
            }
            else
            {
                objectValueCacheHead = c;
            }
            c.next = null;
            c.prev = objectValueCacheTail;
            objectValueCacheTail = c;
        }

        /// <summary>
        /// Unlinks a node and moves head or tail when the node sits at an end. The node has to be
        /// in the list: a detached node has no links and would be taken for the only node, clearing
        /// both head and tail.
        /// </summary>
        private static void RemoveValueCache(ObjectValueCache c)
        {
            var next = c.next;
            var prev = c.prev;

            if (next != null)
            {
                next.prev = prev;
                c.next = null;
            }
            else
            {
                objectValueCacheTail = prev;
            }
            if (prev != null)
            {
                prev.next = next;
                c.prev = null;
            }
            else
            {
                objectValueCacheHead = next;
            }
        }

        /// <summary>
        /// Unlinks the node, drops its map entry, clears its references and pushes it onto the free
        /// list through next.
        /// </summary>
        private static void FreeValueCache(ObjectValueCache t)
        {
            AssetBundleManager.RemoveValueCache(t);
            AssetBundleManager.objectValueCache.Remove(t.asset);

            t.asset = null;
            t.name = null;
            t.data = null;

            t.next = objectValueCacheFree;
            objectValueCacheFree = t;
        }

        /// <summary>
        /// logout的时候调用，否则会导致引用泄漏
        /// </summary>
        public static void ClearCacheValue()
        {
            // Frees every node in the list, then clears the map as well, in case it holds anything
            // the list did not.
            ObjectValueCache c = objectValueCacheHead;
            while (c != null)
            {
                ObjectValueCache t = c;
                c = c.next;
                FreeValueCache(t);
            }
            objectValueCache.Clear();
        }

        /// <summary>
        /// Each call moves the node to the tail and stamps the current frame, keeping the list in
        /// access order. A new node is taken from the free list when one is there.
        /// </summary>
        public static ObjectValueCache GetValueCache(UnityEngine.Object obj)
        {
            ObjectValueCache cache;
            if (objectValueCache.TryGetValue(obj, out cache))
            {
                RemoveValueCache(cache);
            }
            else
            {
                cache = objectValueCacheFree;
                if (cache == null)
                {
                    cache = new ObjectValueCache();
                }
                else
                {
                    objectValueCacheFree = cache.next;
                    cache.next = null;
                }
                cache.asset = obj;
                // name is read once when the node is created and not refreshed on later hits; data
                // is left for the caller to set.
                cache.name = obj.name;
                objectValueCache[obj] = cache;
            }
            cache.frame = Time.frameCount;
            InsertValueCache(cache);

            return cache;
        }

        /// <summary>
        /// Nodes unused for 5000 frames or more are freed from the head; the scan stops at the
        /// first younger node because the list is in access order. For example, at frame 12000 a
        /// node last used at 6500 is freed, and one last used at 8000 stops the scan.
        /// </summary>
        private static void UpdateValueCache()
        {
            Int32 frame = Time.frameCount;
            // The expiry scan runs once 300 frames have passed since the last scan.
            if (frame - objectValueCacheFrame < 300)
                return;

            objectValueCacheFrame = frame;

            var cache = objectValueCacheHead;
            while (cache != null)
            {
                Int32 df = frame - cache.frame;
                if (df < 5000)
                {
                    break;
                }
                var t = cache;
                cache = cache.next;

                FreeValueCache(t);
            }
        }

        /// <summary>
        /// 检查资源存在不，线程安全
        /// </summary>	
        public static Boolean Exists(string file)
        {
            // An empty or null name is never found.
            if (file == null || file.Length == 0)
                return false;

            if (AssetBundleManager.mResAssetInfos == null)
                return false;

            // The dictionary ignores case, so "UI/Icon" finds "ui/icon"; names added later by the
            // Resources fallback count as existing too.
            return AssetBundleManager.allAssetInfos.ContainsKey(file);
        }

        /// <summary>
        /// 获取一个目录下面所有的资源, 线程不安全
        /// </summary>	
        public static string[] GetFiles(string dir)
        {
            // Returns every indexed name under the folder, including names in its subfolders, from
            // the snapshot taken at load time.
            if (dir == null || dir.Length == 0)
                return AssetBundleManager.EmptyFiles;

            if (AssetBundleManager.mResAssetInfos == null)
                return new String[0];

            String directory = dir;
            // A slash is appended when missing, so "ui" matches "ui/a" but not "uix/a".
            if (directory[directory.Length - 1] != '/')
                directory += "/";

            // lower bound	

            Int32 li = 0;
            // Lower bound: li ends at the first name not less than the prefix, while ri counts the
            // names still in range. For example, with names a/x, ui/a, ui/b and z/y and prefix
            // "ui/", the search checks ui/b, then ui/a, then a/x, and ends with li = 1.
            Int32 ri = AssetBundleManager.mResAssetInfos.Length;
            while (ri > 0)
            {
                Int32 rii = ri / 2;
                Int32 mi = li + rii;
                String k = AssetBundleManager.mResAssetInfos[mi].name;
                Int32 c = String.Compare(k, directory, StringComparison.OrdinalIgnoreCase);
                if (c < 0)
                {
                    li = mi = mi + 1;
                    ri -= (rii + 1);
                }
                else
                {
                    ri = rii;
                }
            }
            
            // upper bound

            Int32 count = 0;
            // Names sharing the prefix sit next to each other in the sorted array, so counting
            // stops at the first name without it. In the example, ui/a and ui/b give a count of 2;
            // a name such as "ui/sub/c" would be counted too.
            ri = mResAssetInfos.Length;
            for (int i = li; i < ri; i++)
            {
                String k = mResAssetInfos[i].name;
                if (!k.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                count++;
            }

            if (count == 0)
                return AssetBundleManager.EmptyFiles;

            String[] files = new String[count];
            for (int i = 0; i < count; i++)
            {
                files[i] = mResAssetInfos[i + li].name;
            }

            return files;
        }

        /// <summary>
        /// Walks a folder tree and adds each non-.meta file as a path relative to the first root_c
        /// characters, with its extension cut and backslashes turned into slashes. For example,
        /// with root_c = 7, "D:/res/ui/a.png" becomes "ui/a".
        /// </summary>
        private static void EditorGetFiles(List<String> files, String dir, Int32 root_c)
        {
            if (!Directory.Exists(dir))
                return;

            String[] all_files = Directory.GetFiles(dir);
            Int32 m = all_files.Length;
            for (int i = 0; i < m; i++)
            {
                String fileName = all_files[i];				
				// The ordinal compare makes the .meta test case-sensitive.
				if (fileName.EndsWith(".meta", StringComparison.Ordinal))
					continue;
				
                // Path.GetExtension includes the dot, so for "D:/res/ui/a.png" the length is 15 -
                // 7 - 4 = 4, which keeps "ui/a".
                if (Path.HasExtension(fileName))
                    fileName = fileName.Substring(
                        root_c,
                        fileName.Length - root_c - Path.GetExtension(fileName).Length);
                else
                    fileName = fileName.Substring(root_c);

                fileName = fileName.Replace('\\', '/');
                files.Add(fileName);
            }

            all_files = Directory.GetDirectories(dir);
            m = all_files.Length;

            for (int i = 0; i < m; i++)
            {
                AssetBundleManager.EditorGetFiles(files, all_files[i] + "/", root_c);
            }
        }

        /// <summary>
        /// Returns the same string instance for repeated prefix and file pairs. For example,
        /// ("ui/", "icon") builds "ui/icon" once and stores it under the key "ui/" and then "icon";
        /// an empty part returns the other part unchanged and caches nothing.
        /// </summary>
        public static String CacheConcat(String prefix, String file)
        {
            if (String.IsNullOrEmpty(prefix))
                return file;

            if (String.IsNullOrEmpty(file))
                return prefix;

            String d;
            Dictionary<String, String> c2 = GCOptimize.X_TryGetValue(AssetBundleManager.cacheConcatTexts2, prefix);
            if (c2 != null)
            {
                if (c2.TryGetValue(file, out d))
                {
                    return d;
                }                
            }
            else
            {
                c2 = new Dictionary<String, String>(100);
                AssetBundleManager.cacheConcatTexts2[prefix] = c2;           
            }

            d = prefix + file;
            c2[file] = d;

            return d;
        }

        /// <summary>
        /// Scans back from the end: a dot met before any slash gives the extension length including
        /// the dot, and a slash met first, or no dot at all, gives 0. For example, "ui/icon.png"
        /// gives 4 and "a.b/c" gives 0.
        /// </summary>
        private static Int32 GetFileExtLength(String path)
        {
            if (path == null)
                return 0;

            Int32 i = path.Length;
            while (--i >= 0)
            {
                switch (path[i])
                {
                    case '.':                        
                        return path.Length - i;

                    case '/':
                    case '\\':
                        return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns null when the package cannot be opened; otherwise the handle and archive offset
        /// are kept together with the path passed in.
        /// </summary>
        public static PackageInfo OpenPkg(String file)
        {
            int offset = 0;
            var handle = PkgFunctions.openPkg(file, out offset);
            if (handle != IntPtr.Zero)
            {
                var info = new AssetBundleManager.PackageInfo()
                {
                    handle = handle,
                    offset = offset,
                    fileUri = file,
                };

                return info;
            }

            return null;
        }

        /// <summary>
        /// fileUri is built the same way as Xpq3ContextStruct's base path, so AssetBundle loading
        /// reads the bundle from inside that location at the archive offset.
        /// </summary>
        public static PackageInfo OpenPkgInAssets(String pkgFileName)
        {
            String uri = Application.dataPath + "!assets/" + pkgFileName;
            int offset = 0;

            IntPtr handle = PkgFunctions.openPkgInAssets(pkgFileName, out offset);
            if (handle != IntPtr.Zero)
            {
                var info = new PackageInfo()
                {
                    handle = handle,
                    offset = offset,
                    fileUri = uri,
                };

                return info;
            }

            return null;
        }        

        /// <summary>
        /// Reads the package's entry table: a 32-bit count, then for each entry a 32-bit file id,
        /// one type byte, one name-length byte and that many UTF-8 name bytes. Names therefore
        /// cannot exceed 255 bytes.
        /// </summary>
        public unsafe static void LoadPkg(Dictionary<String, Xpq3AssetInfo> assetInfos, 
            PackageInfo packageInfo, Int32 i)
        {
            IntPtr allFileInfo = PkgFunctions.getAllFileInfo(packageInfo.handle);
            byte* p = (byte*)allFileInfo.ToPointer();
            // p moves past each field as it is read, so the fields have to be read in this order.
            int n = *(int*)p; p += 4;
            for (int j = 0; j < n; j++)
            {
                int fileData = *(int*)p; p += 4;
                byte types = *p++;
                byte nameLength = *p++;
                String fileName = UTF8.GetString(p, nameLength);
                p += nameLength;

                // The first registration of a name wins, so earlier packages and all bundles keep
                // their entries.
                if (assetInfos.ContainsKey(fileName))
                    continue;

                Xpq3AssetInfo info = new Xpq3AssetInfo();
                assetInfos[fileName] = info;
                info.name = fileName;
                info.sourceType = (Byte)AssetBundleManager.SourceType.Package;
                // sourceData is a byte, so the cast keeps only the low 8 bits of the package
                // index; for example, index 256 is stored as 0.
                info.sourceData = (Byte)i;
                // The low four bits become fileType and the high four assetType; for example, a
                // type byte of 0x21 gives fileType 1 and assetType 2.
                info.fileType = (Byte)(types & 0x0f);
                info.assetType = (Byte)(types >> 4);
                info.fileData = fileData;
            }
            // The table is released once read; the names have already been copied into managed
            // strings.
            PkgFunctions.destroyBuffer(allFileInfo);
            
        }
        #endregion

        /// <summary>
        /// Runs one index build and prints the collected log and error text afterwards, each as a
        /// single message.
        /// </summary>
        private static void Xpq3ContextStructInit()
        {
            AssetBundleManager.Xpq3ContextStruct ctx = new AssetBundleManager.Xpq3ContextStruct();
            ctx.Load();

            if (ctx.sbLog.Length > 0)
                FWDebugUtil.Log("init assets message : {0}", ctx.sbLog.ToString());
            if (ctx.sbError.Length > 0)
                FWDebugUtil.LogError("init assets error : {0}", ctx.sbError.ToString());
        }

        //* 把指定的AssetBundle从内存中释放 *****************************************
        public static void UnloadAssetBundle(String bundleName)
        {
            // Unloads every bundle with this exact file name using Unload(false), so assets
            // already loaded from it stay alive, and nulls its reference. Index entries stay, and
            // later loads from that bundle finish with no asset.
            if (assetBundleInfos != null)
            {
                for (int i = 0; i < assetBundleInfos.Length; ++i)
                {
                    AssetBundleInfo abInfo = assetBundleInfos[i];
                    if (abInfo.name == bundleName && abInfo.bundle != null)
                    {
                        abInfo.bundle.Unload(false);
                        abInfo.bundle = null;
                    }
                }
            }
        }

        /// <summary>
        /// Compares file names ignoring case against ignoreBundles.
        /// </summary>
        private static Boolean CheckIgnoreBundle(String name)
        {
            for (int i = 0; i < AssetBundleManager.ignoreBundles.Length; i++)
            {
                if (String.Equals(name, AssetBundleManager.ignoreBundles[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Outside play mode nothing is created or loaded and false is returned, which Init logs as
        /// a failure.
        /// </summary>
        private static Boolean DoInit()
        {
            FWDebugUtil.Log("[AssetBundleUri] m_dir_update = {0}", AssetBundleUri.m_dir_update);

            if (!Application.isPlaying)
                return false;

            if (!Directory.Exists(AssetBundleUri.m_dir_update))
                Directory.CreateDirectory(AssetBundleUri.m_dir_update);

            if (!Directory.Exists(AssetBundleUri.m_dir_vers))
                Directory.CreateDirectory(AssetBundleUri.m_dir_vers);

            if (!Directory.Exists(AssetBundleUri.m_dir_cache))
                Directory.CreateDirectory(AssetBundleUri.m_dir_cache);

            Xpq3ContextStructInit();
            return true;
        }

        /// <summary>
        /// Frees entry handles, closes package handles, unloads bundles with Unload(false),
        /// releases the package system, then resets the snapshot, the force flags, the
        /// reference-request pools and the value cache.
        /// </summary>
        private static void DoFree()
        {
            if (AssetBundleManager.allAssetInfos != null)
            {
                var x = AssetBundleManager.allAssetInfos.GetEnumerator();
                while (x.MoveNext())
                {
                    var info = x.Current.Value;
                    info.Close();
                }

                AssetBundleManager.allAssetInfos = null;
            }

            if (AssetBundleManager.packageInfos != null)
            {
                for (int i = 0; i < AssetBundleManager.packageInfos.Length; i++)
                {
                    var info = AssetBundleManager.packageInfos[i];
                    info.Close();
                }
                AssetBundleManager.packageInfos = null;
            }

            if (AssetBundleManager.assetBundleInfos != null)
            {
                for (int i = 0; i < AssetBundleManager.assetBundleInfos.Length; i++)
                {
                    var info = AssetBundleManager.assetBundleInfos[i];
                    AssetBundle ab = info.bundle;
                    if (ab)
                    {
                        info.bundle = null;
                        ab.Unload(false);
                    }
                }
                AssetBundleManager.assetBundleInfos = null;
            }

            // Called after each package has closed its own handle.
            PkgFunctions.releaseAllPkg();

            AssetBundleManager.mResAssetInfos = null;
            AssetBundleManager.forceSync = false;
            AssetBundleManager.forceSyncCount = 0;

            AssetBundleManager.cacheAssetRefRequests.Clear();
            AssetBundleManager.assetRefRequests.Clear();

            ClearCacheValue();
        }

        /// <summary>
        /// Runs the build once; a later call does nothing until Free has run.
        /// </summary>
        public static void Init()
        {
            if (initialized)
                return;
            // The flag is set before the work, so a failed or throwing init is not tried again by
            // a second Init call.
            initialized = true;

            try
            {
                FWDebugUtil.Log("[AssetBundleManager]init start");
                if (DoInit())
                {
                    FWDebugUtil.Log("[AssetBundleManager]init done");
                    return;
                }
                FWDebugUtil.LogError("[AssetBundleManager]init failed");
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("[AssetBundleManager]init error : {0}", e.ToString());
            }
        }

        /// <summary>
        /// The flag is cleared first, so even when DoFree throws, a later Init can run again.
        /// </summary>
        public static void Free()
        {
            if (!initialized)
                return;
            initialized = false;

            try
            {
                FWDebugUtil.Log("[AssetBundleManager]free start");
                DoFree();
                FWDebugUtil.Log("[AssetBundleManager]free done");
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("[AssetBundleManager]free error, {0}", e.ToString());
            }
        }

        /// <summary>
        /// Lets each entry free a handle whose target is gone. allAssetInfos is read without a null
        /// check, so this needs Init to have built the index.
        /// </summary>
        public static void ValidateAssetInfos()
        {
            var x = AssetBundleManager.allAssetInfos.GetEnumerator();
            while (x.MoveNext())
            {
                var info = x.Current.Value;
                info.validate();
            }
        }

        /// <summary>
        /// True only while an indexed entry has a request in AssetBundleWorker's active set; names
        /// not in the index give false.
        /// </summary>
        public static Boolean CheckAsyncRequest(String uri)
        {
            AssetBundleManager.Xpq3AssetInfo info;
            if (!AssetBundleManager.allAssetInfos.TryGetValue(uri, out info))
                return false;

            if (AssetBundleWorker.mInstance.activeRequests.ContainsKey(info))
                return true;

            return false;
        }

        /// <summary>
		/// WorkThread调用
		/// </summary>
        private static object LoadPackage(AssetBundleManager.Xpq3AssetInfo assetInfo)
        {
            // Loads a package entry synchronously by file type. Raw keeps the native buffer inside
            // a RawAsset_Data; Texture2D builds a texture and releases the buffer; AssetBundle
            // opens the bundle at its offset and returns its main asset, or its first asset when
            // there is none. Other types and failures give null.
            object obj = null;
            var pkgInfo = AssetBundleManager.packageInfos[assetInfo.sourceData];
            switch ((Xpq3FileType)assetInfo.fileType)
            {
                case Xpq3FileType.Raw:
                    {
                        AssetBundleManager.ABStackWrap.kind = "LoadPackage.Raw";
                        int size = PkgFunctions.getFileContent(pkgInfo.handle, assetInfo.fileData, out IntPtr p);
                        if (size < 0)
                            break;

                        obj = new AssetBundleManager.RawAsset_Data()
                        {
                            mFile = assetInfo.name,
                            mData = p,
                            mSize = size,
                        };
                    }
                    break;
                
                case Xpq3FileType.Texture2D:
                    {
                        AssetBundleManager.ABStackWrap.kind = "LoadPackage.Texture2D";
                        int size = PkgFunctions.getFileContent(pkgInfo.handle, assetInfo.fileData, out IntPtr p);
                        if (size < 0)
                            break;

                        obj = AssetBundleManager.LoadTextureAuto(assetInfo.name, p, size);
                        // LoadTexture has copied the data into the texture by now, so the package
                        // buffer is released here.
                        PkgFunctions.destroyBuffer(p);
                    }                                                            
                    break;

                case Xpq3FileType.AssetBundle:
                    {
                        AssetBundleManager.ABStackWrap.kind = "LoadPackage.AssetBundle";
                        int offset = PkgFunctions.getRawFileInfo(pkgInfo.handle, assetInfo.fileData);
                        if (offset <= 0)
                        {
                            FWDebugUtil.LogError("AssetBundleManager error : LoadPackage, getRawFileInfo failed, name={0}, xpq3 uri={1}, xpq3 offset={2}, file data={3}", 
                                assetInfo.name, pkgInfo.fileUri, pkgInfo.offset, assetInfo.fileData);
                        }
                        else
                        {
                            offset += pkgInfo.offset;
                            bool loaded = true;
                            // The bundle starts at the entry offset plus the archive offset,
                            // counted from the start of the archive file.
                            AssetBundle ab = AssetBundle.LoadFromFile(pkgInfo.fileUri, 0, (ulong)offset);
                            if (ab == null)
                            {
                                // When the direct open fails, the bundle already opened by an
                                // in-flight request for the same entry is used instead, if that
                                // request has one.
                                var abReq = AssetBundleWorker.FindRequest(assetInfo) as AssetBundleWorker.BundleRequest;
                                if (abReq != null && abReq.bundleReq != null)
                                    ab = abReq.bundleReq.assetBundle;
                                if (ab == null)
                                {
                                    FWDebugUtil.LogError("AssetBundle.LoadFromFile failed, name={0}, xpq3 uri={1}, xpq3 offset={2}, file data={3}, found req={4}", 
                                        assetInfo.name, pkgInfo.fileUri, pkgInfo.offset, assetInfo.fileData, (abReq != null));
                                    break;
                                }
                                else
                                {
                                    FWDebugUtil.LogError("LoadPackage, Use async request result, {0}", assetInfo.name);
                                    loaded = false;
                                }
                            }
                            else
                            {
                                AssetBundleManager.OnAssetBundleLoad(assetInfo);
                            }

                            obj = ab.mainAsset;
                            if (obj == null)
                            {
                                UnityEngine.Object[] objs = ab.LoadAllAssets();
                                if (objs != null && objs.Length > 0)
                                {
                                    obj = objs[0];
                                }
                            }

                            // Only a bundle opened here is unloaded; a borrowed one is left for
                            // its request to unload.
                            if (loaded)
                            {
                                ab.Unload(false);
                                AssetBundleManager.OnAssetBundleUnload(assetInfo);
                            }
                        }
                    }                                                            
                    break;
            }
            return obj;
        }

        /// <summary>
        /// Returns true with null for a failed entry, true with the object for a live handle, and
        /// false when a load is still needed: no handle, or a target that is gone.
        /// </summary>
        private static Boolean CheckXpq3AssetInfo(AssetBundleManager.Xpq3AssetInfo info, out object obj)
        {
            obj = null;
            if (info.failed)
                return true;

            if (!info.assetHandle.IsAllocated)
                return false;

            object o = AssetBundleManager.GetValidAsset(info.assetHandle.Target);
            if (o == null)
                return false;

            obj = o;
            return true;
        }

        private static AssetBundleManager.Xpq3AssetInfo AssetToAddResources(String name)
        {
            // Callers reach this after a failed lookup; the new entry has no handle and no flags,
            // so its first load decides its state.
            AssetBundleManager.Xpq3AssetInfo assetInfo = new Xpq3AssetInfo();
            assetInfo.name = name;
            assetInfo.sourceType = (Byte)AssetBundleManager.SourceType.Resources;

            AssetBundleManager.allAssetInfos[name] = assetInfo;
            return assetInfo;
        }

        /// <summary>
        /// Never returns null: a name not yet known is registered as a Resources entry.
        /// </summary>
        public static AssetBundleManager.Xpq3AssetInfo GetAssetInfo(String file)
        {
            AssetBundleManager.Xpq3AssetInfo assetInfo = null;
            if (!AssetBundleManager.allAssetInfos.TryGetValue(file, out assetInfo))
            {
                assetInfo = AssetBundleManager.AssetToAddResources(file);
            }
            return assetInfo;
        }

        public static Boolean MarkCache(string name, Boolean v)
        {
            // Only names in the index can be marked for caching. Names the Resources fallback
            // has not added yet are refused.
            if (!AssetBundleManager.Exists(name))
            {
                FWDebugUtil.LogError("AssetBundleManager.MarkCache failed : " + name);
                return false;
            }

            AssetBundleManager.Xpq3AssetInfo assetInfo = null;
            AssetBundleManager.allAssetInfos.TryGetValue(name, out assetInfo);
            if (assetInfo == null)
                assetInfo = AssetBundleManager.AssetToAddResources(name);

            // A failed entry cannot be marked for caching.
            if (assetInfo.failed)
                return false;

            assetInfo.cacheState = v;
            return true;
        }

        /// <summary>
        /// Marks the entry for caching and then loads it synchronously, so the loaded object is
        /// held through a strong handle. Returns null when marking fails.
        /// </summary>
        public static object Cache(String name)
        {
            if (!MarkCache(name, true))
                return null;

            using (new AssetBundleManager.ABStackWrap(name, "AssetBundleManager.Cache"))
            {
                return AssetBundleManager.LoadAuto(name, typeof(UnityEngine.Object));
            }
        }

        /// <summary>
        /// 缓存纹理
        /// </summary>
        public static Boolean CacheAsync(String name)
        {
            // Marks the entry, starts the load and returns true; the returned request itself is
            // not kept.
            if (!MarkCache(name, true))
                return false;

            AssetBundleManager.LoadAsync(name, typeof(UnityEngine.Object));
            return true;
        }

        /// <summary>
        /// 缓存目录下的纹理
        /// </summary>
        public static void CacheAllAsync(String name)
        {
            // Uses GetFiles, so only names present in the load-time snapshot are cached.
            var files = AssetBundleManager.GetFiles(name);
            for (int i = 0, n = files.Length; i < n; i++)
            {
                AssetBundleManager.CacheAsync(files[i]);
            }
        }

        /// <summary>
        /// 取缓存的资源
        /// </summary>
        public static object GetAsset(String name)
        {
            // Never starts a load: returns the object only when the entry already holds a live
            // one, and null for failed, unloaded or unknown names.
            object obj = null;
            AssetBundleManager.Xpq3AssetInfo assetInfo = null;

            if (AssetBundleManager.allAssetInfos.TryGetValue(name, out assetInfo)
                && AssetBundleManager.CheckXpq3AssetInfo(assetInfo, out obj))
                return obj;

            return null;
        }

        public static T GetAsset<T>(String name)
            where T : class
        {
            return AssetBundleManager.GetAsset(name) as T;
        }

        /// <summary>
        /// Synchronous load inside a timing wrapper; the type only matters when RawAsset is
        /// requested.
        /// </summary>
        public static object Load(string name, Type type)
        {
            using (new AssetBundleManager.ABStackWrap(name, "AssetBundleManager.Load"))
            {
                return LoadAuto(name, type);
            }
        }

        /// <summary>
        /// When RawAsset is requested, a TextAsset is wrapped in a RawAsset_Text; any other loaded
        /// type is logged and gives null. For any other requested type the object passes through
        /// unchanged.
        /// </summary>
        private static object CheckRawAssetText(String name, object obj, Type assetType)
        {
            if (assetType == typeof(RawAsset))
            {
                TextAsset txt = obj as TextAsset;
                if (txt == null)
                {
                    FWDebugUtil.LogError("CheckRawAssetText failed : convert {0} to RawAsset", obj.GetType().Name);
                    return null;
                }

                return new RawAsset_Text() { asset = txt };
            }

            return obj;
        }

        /// <summary>
        /// Loads synchronously from the entry's source without touching its handle; LoadAuto and
        /// LoadRequestSync decide what to do with the result.
        /// </summary>
        private static object LoadSync(AssetBundleManager.Xpq3AssetInfo assetInfo, Type assetType)
        {
            ++AssetBundleManager.loadCount;
            object result = null;

            String assetName = assetInfo.name;
            switch ((AssetBundleManager.SourceType)assetInfo.sourceType)
            {
                case AssetBundleManager.SourceType.Resources:
                    result = LoadResource(assetName, assetType);
                    break;

                case AssetBundleManager.SourceType.AssetBundle:
                    AssetBundleManager.ABStackWrap.kind = "AssetBundle.LoadAsset";

                    AssetBundleManager.AssetBundleInfo abInfo = AssetBundleManager.assetBundleInfos[assetInfo.sourceData];
                    String abAssetName = abInfo.assetNames[assetInfo.fileData];
                    // A bundle let go by UnloadAssetBundle gives null here, which is logged like a
                    // failed load.
                    result = abInfo.bundle != null ? abInfo.bundle.LoadAsset(abAssetName, typeof(UnityEngine.Object)) : null;
                    if (result == null)
                    {
                        FWDebugUtil.LogError("LoadSync error : AssetBundle.LoadAsset failed : {0}", assetName);
                    }
                    else
                    {
                        result = CheckRawAssetText(assetName, result, assetType);
                    }
                    break;

                case AssetBundleManager.SourceType.Package:
                    result = LoadPackage(assetInfo);
                    break;

                default:
                    FWDebugUtil.LogError("LoadSync : bad source type {0}", (AssetBundleManager.SourceType)assetInfo.sourceType);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the held object when the entry is failed or live; otherwise loads synchronously
        /// and commits the result, so a null result marks the entry failed.
        /// </summary>
        private static object LoadAuto(string name, Type type)
        {
            if (AssetBundleManager.allAssetInfos == null)
                return null;

            AssetBundleManager.Xpq3AssetInfo info = GCOptimize.X_TryGetValue(AssetBundleManager.allAssetInfos, name);
            object obj = null;

            if (info == null)
            {
                info = AssetBundleManager.AssetToAddResources(name);
            }
            else if (AssetBundleManager.CheckXpq3AssetInfo(info, out obj))
            {
                return obj;
            }

            if (AssetBundleManager.unloadUnusedAssets != null)
            {
                FWDebugUtil.Log("Xpq3 UnloadUnusedAssets Load {0}", info.name);
            }

            obj = LoadSync(info, type);
            obj = info.Commit(obj);
            return obj;
        }

        /// <summary>
        /// Returns false only while a request for the entry is active. Unknown names, entries with
        /// nothing live and destroyed entries all give true.
        /// </summary>
        public static Boolean DestroyAsset(String fileUri)
        {
            AssetBundleManager.Xpq3AssetInfo info = null;
            if (!AssetBundleManager.allAssetInfos.TryGetValue(fileUri, out info))
                return true;

            if (AssetBundleWorker.mInstance.activeRequests.ContainsKey(info))
            {
                return false;
            }

            object o = null;
            if (!AssetBundleManager.CheckXpq3AssetInfo(info, out o))
                return true;

            // The handle is freed before the object is destroyed, so the entry no longer points at
            // it and the next load starts fresh.
            info.Close();

            UnityEngine.Object obj = o as UnityEngine.Object;
            if (obj)
            {
                UnityEngine.Object.DestroyImmediate(obj, true);
            }

            return true;
        }

        /// <summary>
        /// Destroys the object with assets allowed, after Unity's overloaded test for a live
        /// object.
        /// </summary>
        public static void DestroyAsset(UnityEngine.Object uobj)
        {
            if (uobj)
            {
                UnityEngine.Object.DestroyImmediate(uobj, true);
            }
        }

        public static T Load<T>(String name)
            where T : class
        {
            return AssetBundleManager.Load(name, typeof(T)) as T;
        }

        /// <summary>
        /// Loads as UnityEngine.Object regardless of objType, which is only used to decide the
        /// RawAsset wrapping.
        /// </summary>
        private static object LoadResource(String name, Type objType)
        {
            UnityEngine.Object obj = Resources.Load(name, typeof(UnityEngine.Object));
            if (obj == null)
                return null;
            return CheckRawAssetText(name, obj, objType);
        }

        /// <summary>
        /// Resources entries and names not in the index are read as a TextAsset; package Raw
        /// entries are decoded as UTF-8 from the package buffer, which is then released. Other
        /// entries, and failed reads, give null.
        /// </summary>
        public static String LoadText(String file)
        {
            using (new AssetBundleManager.ABStackWrap(file, "AssetBundleManager.LoadText"))
            {
                AssetBundleManager.Xpq3AssetInfo assetInfo = GCOptimize.X_TryGetValue(AssetBundleManager.allAssetInfos, file);
                if (assetInfo == null || assetInfo.sourceType == (Byte)AssetBundleManager.SourceType.Resources)
                {
                    UnityEngine.TextAsset txt = AssetBundleManager.LoadResource(file, typeof(UnityEngine.Object)) as UnityEngine.TextAsset;
                    if (txt)
                        return txt.text;
                }
                else if (assetInfo.sourceType == (Byte)AssetBundleManager.SourceType.Package &&
                    assetInfo.fileType == (Byte)Xpq3FileType.Raw)
                {
                    int size = AssetBundleManager.LoadPackageRaw(assetInfo, out var pData);
                    if (size >= 0)
                    {
                        String ret = UTF8.GetString(pData, size);
                        PkgFunctions.destroyBuffer(pData);
                        return ret;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// A file under m_dir_res, named by joining the folder, file and e with nothing added
        /// between them, is read instead of the packaged asset when present.
        /// </summary>
        public static String ABLoadText(String file, String e)
        {
            if (AssetBundleUri.m_exists_res)
            {
                String path = AssetBundleUri.m_dir_res + file + e;
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            return AssetBundleManager.LoadText(file);
        }

        /// <summary>
        /// The RawData is disposed once its bytes have been read.
        /// </summary>
        public static Byte[] LoadBytes(String file)
        {
            using (RawData rd = AssetBundleManager.LoadRaw(file))
            {
                return rd.bytes;
            }
        }

        /// <summary>
        /// A replacement file under m_dir_res is used when present, after LoadReplacementBytes has
        /// handled its byte-order mark.
        /// </summary>
        public static Byte[] ABLoadBytes(String file, String e)
        {
            if (AssetBundleUri.m_exists_res)
            {
                byte[] raw = AssetBundleManager.LoadReplacementBytes(
                    AssetBundleUri.m_dir_res, file, e);
                if (raw != null)
                    return raw;
            }
            return AssetBundleManager.LoadBytes(file);
        }

        private static Byte[] LoadReplacementBytes(String dir, String file, String e)
        {
            // The folder, file and e are joined as they are, with no separators added.
            String path = dir + file + e;
            if (!File.Exists(path))
                return null;

            Byte[] raw = File.ReadAllBytes(path);
            Int32 c = raw.Length;
            // A UTF-16 LE byte-order mark (FF FE) causes the text after it to be re-encoded as
            // UTF-8, without a mark. A UTF-8 byte-order mark is simply removed. For example, a
            // 10-byte file starting with EF BB BF becomes 7 bytes.
            if (c >= 2 && raw[0] == 0xff && raw[1] == 0xFE)
            {
                Char[] chars = System.Text.Encoding.Unicode.GetChars(raw, 2, c - 2);
                raw = System.Text.Encoding.UTF8.GetBytes(chars);
            }
            else if (c >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            {
                Byte[] utf8 = new Byte[c - 3];
                Array.Copy(raw, 3, utf8, 0, c - 3);
                raw = utf8;
            }
            return raw;
        }

        /// <summary>
        /// WorkThread调用
        /// </summary>
        private static Int32 LoadPackageRaw(Xpq3AssetInfo assetInfo, out IntPtr raw)
        {
            // Sets the shared timing label before reading, so an enclosing ABStackWrap logs this
            // step's name.
            AssetBundleManager.ABStackWrap.kind = "LoadPackageRaw";
            var pkgInfo = AssetBundleManager.packageInfos[assetInfo.sourceData];
            return PkgFunctions.getFileContent(pkgInfo.handle, assetInfo.fileData, out raw);
        }

        /// <summary>
        /// Gives one of three results: managed bytes from a TextAsset, a native package buffer with
        /// raw set, or byteCount -1 when neither source applies. Unlike LoadAsync, a name missing
        /// from the index is not registered here.
        /// </summary>
        internal static RawData LoadRaw(String file)
        {
            using (new AssetBundleManager.ABStackWrap(file, "AssetBundleManager.LoadRaw"))
            {
                AssetBundleManager.Xpq3AssetInfo assetInfo = GCOptimize.X_TryGetValue(AssetBundleManager.allAssetInfos, file);
                if (assetInfo == null || assetInfo.sourceType == (Byte)AssetBundleManager.SourceType.Resources)
                {
                    UnityEngine.TextAsset txt = AssetBundleManager.LoadResource(file, typeof(UnityEngine.Object)) as UnityEngine.TextAsset;
                    if (txt)
                    {
                        Byte[] data = txt.bytes;
                        return new RawData()
                        {
                            raw = IntPtr.Zero,
                            byteCount = data.Length,
                            data = data,
                        };
                    }
                }
                else if (assetInfo.sourceType == (Byte)AssetBundleManager.SourceType.Package &&
                    assetInfo.fileType == (Byte)Xpq3FileType.Raw)
                {
                    int size = AssetBundleManager.LoadPackageRaw(assetInfo, out var pData);
                    if (size >= 0)
                    {
                        return new RawData()
                        {
                            raw = pData,
                            byteCount = size,
                            data = null,
                        };
                    }
                }
                return new RawData()
                {
                    raw = IntPtr.Zero,
                    byteCount = -1,
                    data = null,
                };
            }
        }

        /// <summary>
        /// A replacement file is returned as managed data, so its RawData carries no native buffer.
        /// </summary>
        internal static RawData ABLoadRaw(String file, String e)
        {
            if (AssetBundleUri.m_exists_res)
            {
                byte[] raw = AssetBundleManager.LoadReplacementBytes(
                    AssetBundleUri.m_dir_res, file, e);
                if (raw != null)
                {
                    return new RawData()
                    {
                        raw = IntPtr.Zero,
                        byteCount = raw.Length,
                        data = raw,
                    };
                }
            }
            return AssetBundleManager.LoadRaw(file);
        }

        /// <summary>
        /// Wraps the managed bytes without copying them, decodes them to native UTF-16 characters
        /// and splits them into lines, releasing the decoded buffer in the finally block even when
        /// splitting throws.
        /// </summary>
        public static String[] ABLoadLines(Byte[] bytes)
        {
            using (RawData rd = new RawData()
            {
                raw = IntPtr.Zero,
                byteCount = bytes.Length,
                data = bytes,
            })
            {
                AssetBundleManager.CharData cd = new AssetBundleManager.CharData();
                try
                {
                    cd.Load(rd);
                    return AssetBundleManager.LoadLines(cd);
                }
                finally
                {
                    cd.Dispose();
                }
            }
        }

        private static unsafe String[] LoadLines(AssetBundleManager.CharData cd)
        {
            // An empty or failed decode gives a new empty array.
            Int32 n = cd.charCount;
            if (n <= 0)
                return new String[0];

            Char* p = cd.data;

            Int32 lineCount = 0;
            Int32 start = 0;
            for (int i = 0; i < n; i++)
            {
                if (p[i] == '\r')
                {
                    if (i > start)
                        lineCount++;
                    // A "\r\n" pair counts as one break. Breaks with nothing between them add no
                    // line, so empty lines are dropped; for example, "a\r\n\r\nb\n" gives two
                    // lines, "a" and "b".
                    if (i + 1 < n && p[i + 1] == '\n')
                        i++;
                    start = i + 1;
                }
                else if (p[i] == '\n')
                {
                    if (i > start)
                        lineCount++;
                    start = i + 1;
                }
            }
            if (n > start)
                lineCount++;

            // The second pass repeats the first pass's rules exactly, so it fills exactly
            // lineCount slots.
            String[] lines = new String[lineCount];
            Int32 li = 0;
            start = 0;
            for (int i = 0; i < n; i++)
            {
                if (p[i] == '\r')
                {
                    if (i > start)
                        lines[li++] = new String(p, start, i - start);
                    if (i + 1 < n && p[i + 1] == '\n')
                        i++;
                    start = i + 1;
                }
                else if (p[i] == '\n')
                {
                    if (i > start)
                        lines[li++] = new String(p, start, i - start);
                    start = i + 1;
                }
            }
            if (n > start)
                lines[li++] = new String(p, start, n - start);

            return lines;
        }

        /// <summary>
        /// Only forwards to LoadTexture.
        /// </summary>
        private static Texture LoadTextureAuto(String file, IntPtr data, Int32 size)
        {
            return AssetBundleManager.LoadTexture(file, data, size);
        }

        /// <summary>
        /// Reads an eight-byte header, then the pixel data. Width and height are 16-bit values,
        /// followed by one byte each for format, mip count, filter mode and wrap mode; anything
        /// shorter than the header gives null.
        /// </summary>
        private static unsafe Texture LoadTexture(String file, IntPtr data, Int32 size)
        {
            if (size < TextureDataOffset)
                return null;

            Byte* p = (Byte*)data.ToPointer();
            Int32 width = *(UInt16*)p; p += 2;
            Int32 height = *(UInt16*)p; p += 2;
            TextureFormat format = (TextureFormat)(*p++);
            Int32 mipCount = *p++;
            FilterMode filterMode = (FilterMode)(*p++);
            TextureWrapMode wrapMode = (TextureWrapMode)(*p++);

            try
            {
                Texture2D tex = new Texture2D(width, height, format, mipCount > 1, true);
                tex.filterMode = filterMode;
                tex.wrapMode = wrapMode;
                // The pixel data is everything after the header; for example, a size of 1032
                // passes 1024 bytes.
                tex.LoadRawTextureData(new IntPtr(p), size - TextureDataOffset);
                tex.Apply(mipCount > 1, true);
                tex.name = file;
                // Textures of a million pixels or more are noted in the log, for example 1024 by
                // 1024.
                if (width * height >= 1024 * 1024)
                {
                    FWDebugUtil.LogNote("Big Texture {0}x{1}, rawSize={2}, {3}", width, height, size, file);
                }
                return tex;
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("LoadTexture error : {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// True when the name is longer than seven characters and starts with "assets/", with only
        /// the first letter matched in either case. For example, "Assets/x" gives true, while
        /// "assets/" alone and "ASSETS/x" give false.
        /// </summary>
        internal static Boolean CheckASSETS_PREFIX(String name)
        {
            if (name.Length <= 7)
                return false;

            Char c = name[0];
            if (c != 'A' && c != 'a')
                return false;

            return name[1] == 's' && name[2] == 's' && name[3] == 'e'
                && name[4] == 't' && name[5] == 's' && name[6] == '/';
        }

        /// <summary>
        /// Holds UTF-16 text decoded into native memory; mSize is the decoded character count, or
        /// negative when the source read had failed.
        /// </summary>
        internal struct CharData : IDisposable
        {
            private unsafe char* mData;
            private Int32 mSize;

            public Boolean valid
            {
                get
                {
                    return this.mSize >= 0;
                }
            }

            public Int32 charCount
            {
                get
                {
                    return this.mSize;
                }
            }

            public unsafe Char* data
            {
                get
                {
                    return this.mData;
                }
            }

            /// <summary>
            /// A byte count of zero or less is stored as the size without allocating, and only zero
            /// counts as success. Managed bytes are pinned only for the duration of the decode.
            /// </summary>
            public unsafe Boolean Load(RawData rd)
            {
                int c = rd.byteCount;
                if (c <= 0)
                {
                    this.mSize = c;
                    return c == 0;
                }

                if (rd.data != null)
                {
                    fixed (byte* p = rd.data)
                    {
                        LoadData(p, c);
                    }
                }
                else
                {
                    byte* p = (byte*)rd.raw.ToPointer();
                    LoadData(p, c);
                }

                return true;
            }

            /// <summary>
            /// Allocates room for one character per input byte plus a terminator: for example, 5
            /// bytes get 12 bytes, or 6 characters. UTF-8 never decodes to more UTF-16 units than
            /// it has bytes, and a zero is written after the last decoded character.
            /// </summary>
            unsafe private void LoadData(byte* p, int c)
            {
                this.mData = (char*)NativeMemory.Alloc((c + 1) * 2, NativeMemoryType.AssetBundle);
                this.mSize = UTF8.Decode(this.mData, c, p, c);

                *(UInt16*)(mData + this.mSize) = 0;
            }

            unsafe public void Dispose()
            {
                if (this.mData != null)
                {
                    NativeMemory.Free(this.mData);
                    this.mData = null;
                }
            }
        }

        
        internal static String[] ConcatArray = new String[3];
        
		#region RawAsset

        /// <summary>
        /// Wraps a native buffer read from a package. bytes, text and the character buffer are
        /// built on first use from that buffer, and OnDispose or the finalizer releases both native
        /// buffers.
        /// </summary>
        public class RawAsset_Data : RawAsset
		{
            private static Byte[] BytesEmpty = new Byte[0];

            public Int32 mSize;
            public IntPtr mData = IntPtr.Zero;
            public String mFile;

            private Byte[] mBytes;
            private String mText;
            private String mRawName;

            unsafe private Char* mCharp;
            private Int32 mCharc;

			public RawAsset_Data()
			{
			}

            /// <summary>
            /// Releases the native buffers when the object is collected without an explicit
            /// dispose.
            /// </summary>
            ~RawAsset_Data()
		    {
			    this.OnDispose();
		    }

            /// <summary>
            /// Each pointer is zeroed before it is released, so a second call finds nothing to
            /// free.
            /// </summary>
            public override unsafe void OnDispose()
            {
                IntPtr data = this.mData;
                if (data != IntPtr.Zero)
                {
                    this.mData = IntPtr.Zero;
                    this.mSize = 0;
                    PkgFunctions.destroyBuffer(data);
                }

                Char* p = this.mCharp;
                if (p != null)
                {
                    this.mCharp = null;
                    this.mCharc = 0;
                    NativeMemory.Free(p);
                }
            }

		    public override String name
            {
                get
                {
                    if (this.mRawName == null)
                        this.mRawName = Path.GetFileName(this.mFile);
                    return this.mRawName;
                }
            }

            /// <summary>
            /// Copies the native bytes into a managed array once and reuses it; a size of zero
            /// returns the shared empty array without reading mData.
            /// </summary>
            public override byte[] bytes
            {
                get
                {
                    if (this.mBytes == null)
                    {
                        if (mSize == 0)
                        {
                            this.mBytes = BytesEmpty;
                        }
                        else
                        {
                            this.mBytes = new Byte[mSize];
                            Marshal.Copy(this.mData, this.mBytes, 0, mSize);
                        }
                    }
                    return this.mBytes;
                }
            }

            /// <summary>
            /// Decoded once from the native buffer and kept.
            /// </summary>
            public override String text
            {
                get
                {
                    if (this.mText == null)
                    {
                        this.mText = UTF8.GetString(this.mData, this.mSize);
                    }
                    return this.mText;
                }
            }

            /// <summary>
            /// Decodes once into a native character buffer that OnDispose releases; a negative size
            /// leaves it null.
            /// </summary>
            unsafe private void CheckCharPtr()
            {
                if (this.mCharp != null)
                    return;

                if (this.mSize < 0)
                    return;

                this.mCharp = UTF8.GetNativeChars((byte*)mData.ToPointer(), mSize, out mCharc);
            }

            public override unsafe byte* bytep
            {
                get
                {
                    return (byte*)mData.ToPointer();
                }
            }

            public override int byteCount
            {
                get
                {
                    return this.mSize;
                }
            }

            public override unsafe Char* charp
            {
                get
                {
                    this.CheckCharPtr();
                    return this.mCharp;
                }
            }

            public override int charCount
            {
                get
                {
                    this.CheckCharPtr();
                    return this.mCharc;
                }
            }
        }

        public partial class RawAsset_Text : RawAsset
        {
            /// <summary>
            /// The TextAsset whose bytes and text are handed out; the character buffer is decoded
            /// from its bytes on first use.
            /// </summary>
            public TextAsset asset;

            unsafe private Byte* mBytep;
            private Int32 mBytec;
            unsafe private Char* mCharp;
            private Int32 mCharc;

            public RawAsset_Text()
            {
            }

            ~RawAsset_Text()
            {
                this.OnDispose();
            }

            /// <summary>
            /// Releases the native buffers built on demand; the TextAsset itself is not touched.
            /// </summary>
            public override unsafe void OnDispose()
            {
                Byte* p = this.mBytep;
                if (p != null)
                {
                    this.mBytep = null;
                    this.mBytec = 0;
                    NativeMemory.Free(p);
                }

                Char* pp = this.mCharp;
                if (pp != null)
                {
                    this.mCharp = null;
                    this.mCharc = 0;
                    NativeMemory.Free(pp);
                }
            }

            public override string name
            {
                get
                {
                    return this.asset.name;
                }
            }

            public override byte[] bytes
            {
                get
                {
                    return this.asset.bytes;
                }
            }

            public override string text
            {
                get
                {
                    return this.asset.text;
                }
            }

            /// <summary>
            /// The managed bytes are pinned only for the decode; the characters are then held in
            /// native memory until OnDispose.
            /// </summary>
            unsafe private void CheckCharPtr()
            {
                if (this.mCharp != null)
                    return;
                
                byte[] raw = this.asset.bytes;
                fixed (byte* p = raw)
                {
                    this.mCharp = UTF8.GetNativeChars(p, raw.Length, out mCharc);
                }
            }

            public override unsafe byte* bytep
            {
                get
                {
                    CheckBytePtr();
                    return this.mBytep;
                }
            }
            public override int byteCount
            {
                get
                {
                    CheckBytePtr();
                    return this.mBytec;
                }
            }
            public override unsafe Char* charp
            {
                get
                {
                    CheckCharPtr();
                    return this.mCharp;
                }
            }
            public override int charCount
            {
                get
                {
                    CheckCharPtr();
                    return this.mCharc;
                }
            }
        }

        public partial class RawAsset_File : RawAsset
        {
			/// <summary>
			/// Holds file contents in managed memory; text and the native character buffer are
			/// built from mData on first use.
			/// </summary>
			public Byte[] mData;
            public String mName;

		    private String mText;

            unsafe private Byte* mBytep;
            private Int32 mBytec;
            unsafe private Char* mCharp;
            private Int32 mCharc;

            public RawAsset_File()
            {
            }

            ~RawAsset_File()
            {
                this.OnDispose();
            }

            public override unsafe void OnDispose()
            {
                Byte* p = this.mBytep;
                if (p != null)
                {
                    this.mBytep = null;
                    this.mBytec = 0;
                    NativeMemory.Free(p);
                }

                Char* pp = this.mCharp;
                if (pp != null)
                {
                    this.mCharp = null;
                    this.mCharc = 0;
                    NativeMemory.Free(pp);
                }
            }

            public override string name
            {
                get
                {
                    return this.mName;
                }
            }

            public override byte[] bytes
            {
                get
                {
                    return this.mData;
                }
            }

            /// <summary>
            /// Stays null when no data has been set, and is decoded only once after that.
            /// </summary>
            public override string text
            {
                get
                {
                    if (this.mText == null && this.mData != null)
                    {
                        this.mText = UTF8.Utf8ToString(this.mData);
                    }
                    return this.mText;
                }
            }

            /// <summary>
            /// Leaves the buffer null when there is no data, so charp then returns null.
            /// </summary>
            unsafe private void VerifyCharPtr()
            {
                if (this.mCharp != null)
                    return;

                if (this.mData == null)
                    return;

                byte[] raw = this.mData;

                fixed (byte* p = raw)
                {
                    this.mCharp = UTF8.GetNativeChars(p, raw.Length, out mCharc);
                }
            }

            public override unsafe Byte* bytep
            {
                get
                {
                    VerifyBytePtr();
                    return this.mBytep;
                }
            }
            public override Int32 byteCount
            {
                get
                {
                    VerifyBytePtr();
                    return this.mBytec;
                }
            }
            public override unsafe Char* charp
            {
                get
                {
                    VerifyCharPtr();
                    return this.mCharp;
                }
            }
            public override Int32 charCount
            {
                get
                {
                    VerifyCharPtr();
                    return this.mCharc;
                }
            }
        }

        /// <summary>
        /// 根据文件扩展，取得文件时间
        /// </summary>
        public static System.DateTime GetFileTime(String file, String ext)
        {
            // Returns the write time of the replacement file under m_dir_res when there is one,
            // and DateTime.MinValue otherwise.
            if (AssetBundleUri.m_exists_res)
            {
                String path = AssetBundleUri.m_dir_res + file + ext;
                if (File.Exists(path))
                {
                    return File.GetLastWriteTime(path);
                }
            }

            return System.DateTime.MinValue;
        }

		#endregion
        #region Xpq3ContextStruct

        /// <summary>
        /// Generic form of LoadAsync; the type argument is only passed along.
        /// </summary>
        public static Request LoadAsync<T>(string name) where T : class
		{
            return AssetBundleManager.LoadAsync(name, typeof(T));
		}

        #region AssetCache

        /// <summary>
        /// 清了Uri列表用的，游戏中禁止使用
        /// </summary>
        public static void Clear()
        {
            // Clears the update directory path, which Load and DoInit read.
            AssetBundleUri.m_dir_update = null;
        }
        #endregion

        #endregion

        /// <summary>
        /// Times a load and logs the elapsed milliseconds when notes are enabled. kind is shared,
        /// and LoadSync and LoadPackage also set it, so the logged label is whatever step set it
        /// last.
        /// </summary>
        public struct ABStackWrap : IDisposable
        {
            public static String kind;

            private String abName;
            private Int32 tick;

            public ABStackWrap(String name_, String kind_)
            {
                // When notes are off, the shared kind label is also cleared. Because kind is static,
                // nested wrappers overwrite each other's label.
                if (!AssetBundleUri.m_abnote_enable)
                {
                    kind = null; abName = null;
                    tick = 0;
                    return;
                }

                kind = kind_;
                this.abName = name_;
                this.tick = Environment.TickCount;
            }

            /// <summary>
            /// TickCount is in milliseconds, so a wrapper created at 1000 and disposed at 1250 logs
            /// 250ms; with notes enabled, every disposal is logged, however short.
            /// </summary>
            public void Dispose()
            {
                if (!AssetBundleUri.m_abnote_enable)
                    return;

                Int32 dt = Environment.TickCount - this.tick;
                FWDebugUtil.Log("Large Asset : {0}ms, {1}, {2}", dt, kind, this.abName);
            }
        }
    }
}
