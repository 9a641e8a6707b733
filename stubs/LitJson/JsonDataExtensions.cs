// Stand-in for two members of the game's customised LitJson that the NuGet package LitJson 0.19.0
// lacks: JsonData.ContainKey and JsonData.AsString, as C# 14 extension members.
namespace LitJson
{
    public static partial class JsonDataExtensions
    {
        extension(JsonData d)
        {
            /// <summary>Whether an object node has the key; false for other nodes.</summary>
            public bool ContainKey(string key)
            {
                return d != null && d.IsObject && key != null && d.ContainsKey(key);
            }

            /// <summary>A string node's text; any other node as its JSON text; null for null.</summary>
            public string AsString
            {
                get { return d == null ? null : d.IsString ? (string)d : d.ToJson(); }
            }
        }
    }
}
