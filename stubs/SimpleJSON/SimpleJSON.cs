// Stand-in for SimpleJSON (not here): the parse tree LuaToAddon.cs reads (JSON.Parse, AsArray,
// AsObject, indexers, Count, Value, AsBool). System.Text.Json does the parsing.
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJSON
{
    public static partial class JSON
    {
        /// <summary>Throws System.Text.Json.JsonException on malformed text.</summary>
        public static JSONNode Parse(string aJSON)
        {
            using (JsonDocument doc = JsonDocument.Parse(aJSON, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                return JSONNode.From(doc.RootElement);
            }
        }
    }

    /// <summary>A string, number, boolean or null value; JSONArray and JSONObject hold the others. A
    /// missing index or key reads as an empty node (Value "", Count 0, AsBool false).</summary>
    public partial class JSONNode
    {
        readonly JsonValueKind kind;
        readonly string value;

        internal JSONNode(JsonValueKind kind, string value)
        {
            this.kind = kind;
            this.value = value;
        }

        internal static JSONNode From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Array:
                    var array = new JSONArray();
                    foreach (JsonElement item in e.EnumerateArray()) array.list.Add(From(item));
                    return array;
                case JsonValueKind.Object:
                    var obj = new JSONObject();
                    foreach (JsonProperty p in e.EnumerateObject()) obj.dict[p.Name] = From(p.Value);
                    return obj;
                case JsonValueKind.String:
                    return new JSONNode(JsonValueKind.String, e.GetString());
                default:
                    // SimpleJSON's null node reads as "null" and its numbers as the double printed
                    // back (1.50 gives "1.5"). Here null reads as "" and a number keeps its raw
                    // text, so 1.50 stays "1.50".
                    return new JSONNode(e.ValueKind, e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText());
            }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONNode(JsonValueKind.Undefined, ""); }
        }

        public virtual JSONNode this[string aKey]
        {
            get { return new JSONNode(JsonValueKind.Undefined, ""); }
        }

        public virtual int Count
        {
            get { return 0; }
        }

        public virtual string Value
        {
            get { return value ?? ""; }
        }

        /// <summary>true for JSON true, a "true" string or a non-zero number.</summary>
        public bool AsBool
        {
            get
            {
                // SimpleJSON's AsBool is true for any non-empty Value that does not parse as a
                // bool, so 0 and "yes" read true there. Here both read false, and only a "true"
                // string parses true.
                if (kind == JsonValueKind.True) return true;
                if (kind == JsonValueKind.Number) return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && d != 0;
                return kind == JsonValueKind.String && bool.TryParse(value, out bool b) && b;
            }
        }

        public JSONArray AsArray
        {
            get { return this as JSONArray; }
        }

        public JSONObject AsObject
        {
            get { return this as JSONObject; }
        }
    }

    public partial class JSONArray : JSONNode
    {
        internal readonly List<JSONNode> list = new List<JSONNode>();

        internal JSONArray() : base(JsonValueKind.Array, "")
        {
        }

        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < list.Count ? list[aIndex] : base[aIndex]; }
        }

        public override int Count
        {
            get { return list.Count; }
        }
    }

    /// <summary>Keys in the order of the text; a repeated key keeps its first place and last value.</summary>
    public partial class JSONObject : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        internal readonly Dictionary<string, JSONNode> dict = new Dictionary<string, JSONNode>();

        internal JSONObject() : base(JsonValueKind.Object, "")
        {
        }

        public override JSONNode this[string aKey]
        {
            get { return aKey != null && dict.TryGetValue(aKey, out JSONNode n) ? n : base[aKey]; }
        }

        public override int Count
        {
            get { return dict.Count; }
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            return dict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
