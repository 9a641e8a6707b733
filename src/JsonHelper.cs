using System.IO;
using System.Text;
using LitJson;

/// <summary>
/// JSON file and text helpers on LitJson.
/// </summary>
public static class JsonHelper
{
    /// <summary>
    /// Parses a JSON file; an empty file gives null. A missing file throws FileNotFoundException.
    /// </summary>
    public static JsonData Reader(string path)
    {
        string text = File.ReadAllText(path, Encoding.UTF8);
        if (text.Trim().Length == 0)
        {
            return null;
        }
        return JsonMapper.ToObject(text);
    }

    public static string Serialize(object obj, bool pretty)
    {
        JsonWriter writer = new JsonWriter();
        writer.PrettyPrint = pretty;
        JsonMapper.ToJson(obj, writer);
        return writer.ToString();
    }
}
