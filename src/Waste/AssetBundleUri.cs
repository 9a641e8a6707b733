using System;
using System.IO;
using UnityEngine;

namespace Waste
{
    /// <summary>
    /// Where the app's files live. Folders end with '/', so file names are appended directly. The
    /// writable folders sit under Application.persistentDataPath and follow it when it changes.
    /// </summary>
    public static class AssetBundleUri
    {
        /// <summary>
        /// The build's signature, which picks the route section of update/clicfg; "Noname" marks a
        /// development build and uses the "Dev" section.
        /// </summary>
        public static String m_app_sign = "Noname";

        /// <summary>
        /// Logs the time of each asset load step (AssetBundleManager.ABStackWrap).
        /// </summary>
        public static Boolean m_abnote_enable = false;

        private static String mDirUpdate = null;

        public static String persistentDataPath
        {
            get
            {
                return Application.persistentDataPath;
            }
        }

        public static String m_dir_root
        {
            get
            {
                return Application.persistentDataPath + "/";
            }
        }

        /// <summary>
        /// Downloaded bundles and packages ("updates/"). Setting null goes back to that default.
        /// </summary>
        public static String m_dir_update
        {
            get
            {
                return mDirUpdate ?? (m_dir_root + "updates/");
            }
            set
            {
                mDirUpdate = value;
            }
        }

        /// <summary>
        /// Files the updater downloads before it checks and applies them ("downloads/").
        /// </summary>
        public static String m_dir_vers
        {
            get
            {
                return m_dir_root + "downloads/";
            }
        }

        public static String m_dir_cache
        {
            get
            {
                return m_dir_root + "cache/";
            }
        }

        /// <summary>
        /// The loose-file folder: files named like the assets plus their extension (e.g.
        /// "lua/src/module.json") are read from here before packages and Resources, and Lua addon
        /// files are watched here for reload. It is the data folder itself, where the game's loose
        /// data lives.
        /// </summary>
        public static String m_dir_res
        {
            get
            {
                return Application.dataPath + "/";
            }
        }

        public static Boolean m_exists_res
        {
            get
            {
                return Directory.Exists(m_dir_res);
            }
        }

        public static String appVersion
        {
            get
            {
                return Application.version;
            }
        }

        /// <summary>
        /// The resource version the updater last set (GameAppVers.mPrefsClientVer), or the app
        /// version before any update.
        /// </summary>
        public static String currentVersion
        {
            get
            {
                String v = PlayerPrefs.GetString(GameAppVers.mPrefsClientVer, String.Empty);
                return String.IsNullOrEmpty(v) ? appVersion : v;
            }
        }

        public static String m_app_platform
        {
            get
            {
                return Application.platform.ToString();
            }
        }

        public static String m_app_maker
        {
            get
            {
                return Application.companyName;
            }
        }

        /// <summary>
        /// Creates the folder when it is missing; true when it exists afterwards.
        /// </summary>
        public static Boolean VerifyDir(String dir)
        {
            if (String.IsNullOrEmpty(dir))
                return false;

            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return Directory.Exists(dir);
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("AssetBundleUri.VerifyDir failed : {0}, {1}", dir, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes sure the folder of a file path exists.
        /// </summary>
        public static Boolean VerifyFileDir(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
                return false;

            String dir = Path.GetDirectoryName(filePath);
            if (String.IsNullOrEmpty(dir))
                return true;
            return VerifyDir(dir);
        }

        /// <summary>
        /// Copies an image into the gallery folder ("gallery/"), which stands for the device's
        /// photo album.
        /// </summary>
        public static void SaveImg2Gallery(String file)
        {
            String dir = m_dir_root + "gallery/";
            if (!VerifyDir(dir))
                return;
            File.Copy(file, dir + Path.GetFileName(file), true);
            FWDebugUtil.Log("AssetBundleUri.SaveImg2Gallery : {0} copied to {1}", file, dir);
        }
    }
}
