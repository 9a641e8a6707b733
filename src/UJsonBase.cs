using System;
using System.IO;
using LitJson;

/// <summary>
/// A saved settings object: GetInstance reads it from "T.json" in the persistent folder, or
/// creates a new one when there is no such file or it cannot be read; Flush writes it back.
/// </summary>
public class UJsonBase<T> where T : UJsonBase<T>, new()
{
    private static T mInstance = null;

    private static string FilePath
    {
        get { return Waste.AssetBundleUri.persistentDataPath + "/" + typeof(T).Name + ".json"; }
    }

    public static T GetInstance()
    {
        if (mInstance != null) { return mInstance; }

        string path = FilePath;
        if (File.Exists(path))
        {
            try
            {
                mInstance = JsonMapper.ToObject<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                FWDebugUtil.LogError("UJsonBase : bad {0}, {1}", path, e.Message);
            }
        }
        if (mInstance == null) { mInstance = new T(); }
        return mInstance;
    }

    public void Flush()
    {
        string path = FilePath;
        try
        {
            if (!Waste.AssetBundleUri.VerifyFileDir(path)) { return; }
            File.WriteAllText(path, JsonMapper.ToJson(this));
        }
        catch (Exception e)
        {
            FWDebugUtil.LogError("UJsonBase : cannot save {0}, {1}", path, e.Message);
        }
    }
}
