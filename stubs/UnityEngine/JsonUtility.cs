// Stand-in for UnityEngine's JsonUtility (the engine is not here): FromJson fills the public fields of a
// [Serializable] class (nested classes, arrays and lists too) from JSON, through System.Text.Json; keys the text
// lacks keep the class's own defaults.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public partial class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
        };

        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_Options); }
    }
}
