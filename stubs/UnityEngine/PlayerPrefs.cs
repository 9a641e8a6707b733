// Stand-in for UnityEngine's PlayerPrefs (the engine is not here): int, float and string values by key, kept in
// memory and written by Save() (and on OnApplicationQuit) to PlayerPrefs.json under Application.persistentDataPath;
// read back from there on first use, and again if persistentDataPath changes.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Int { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Float { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> String { get; set; } = new Dictionary<string, string>();
        }

        static readonly object s_Lock = new object();
        static Store s_Store;
        static string s_File;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Store Data
        {
            get
            {
                string file = FilePath;
                // If persistentDataPath changes, values set but not yet saved are dropped and the
                // new file's values are read. Unity instead keeps PlayerPrefs in platform storage
                // that does not depend on persistentDataPath.
                if (s_Store != null && s_File == file) return s_Store;
                s_File = file;
                s_Store = null;
                if (File.Exists(file))
                {
                    try { s_Store = JsonSerializer.Deserialize<Store>(File.ReadAllText(file)); }
                    catch (JsonException e) { Debug.LogWarning("PlayerPrefs: cannot read " + file + ": " + e.Message); }
                }
                if (s_Store == null) s_Store = new Store();
                return s_Store;
            }
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { Store d = Data; Remove(d, key); d.Int[key] = value; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Store d = Data; Remove(d, key); d.String[key] = value; } }

        public static int GetInt(string key, int defaultValue) { lock (s_Lock) { int v; return Data.Int.TryGetValue(key, out v) ? v : defaultValue; } }
        public static string GetString(string key, string defaultValue) { lock (s_Lock) { string v; return Data.String.TryGetValue(key, out v) ? v : defaultValue; } }

        public static void DeleteKey(string key) { lock (s_Lock) Remove(Data, key); }

        public static void Save()
        {
            lock (s_Lock)
            {
                Store d = Data;
                File.WriteAllText(s_File, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        static void Remove(Store d, string key) { d.Int.Remove(key); d.Float.Remove(key); d.String.Remove(key); }
    }
}
