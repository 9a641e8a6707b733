// Stand-in for the engine's prefab assets (the engine and its serialized scenes/prefabs are not here): a prefab
// is a JSON text (file extension .prefab, in data/Resources or in a bundle) that this loader turns into a
// GameObject tree kept outside the scene: an inactive template that is never woken, handed out to be copied by
// Instantiate (the copy takes the declared "active" state). Comments (//, /* */) and trailing commas are allowed.
//
// Node:  { "name": "Root",            the GameObject's name (default: the asset's name for the root)
//          "active": true,            activeSelf (default true)
//          "layer": 5, "tag": "_box", optional
//          "components": [ { "type": "Full.TypeName", "fields": { "member": value, ... } }, ... ],
//          "children": [ node, ... ] }
// Component types are looked up by full name (namespace.Name; nested types Outer+Inner) over every loaded
// assembly, game code included. "UnityEngine.Transform" sets the node's own Transform (e.g. "localPosition");
// a type the object already has (added by [RequireComponent]) is reused. "fields" sets fields (public or not)
// or settable properties by name, converting each value to the member's type:
//   numbers, strings, booleans; enums by name ("Vertically", "A, B" for flags) or number;
//   Vector2/3/4, Quaternion, Color, Rect as arrays [x,y(,z(,w))] / [r,g,b(,a)] / [x,y,width,height] or objects
//   {"x":..,"y":..}; arrays and List<T> as JSON arrays; [Serializable] classes/structs as objects of fields;
//   {"ref":"path/in/prefab"}: the object at that path below the root ("" is the root) as the member's type
//     (GameObject, Transform or a component of it); {"ref":"path","component":"Full.TypeName"} names the type;
//   {"asset":"name"}: another asset, e.g. a prefab or a TextAsset (from the same bundle, else from Resources).
// Example (data/Resources/ui/button.prefab):
//   { "name": "Button", "layer": 5,
//     "components": [ { "type": "UnityEngine.BoxCollider", "fields": { "size": [200, 80, 1] } },
//                     { "type": "UIButton", "fields": { "tweenTarget": { "ref": "Label" } } } ],
//     "children": [ { "name": "Label",
//                     "components": [ { "type": "UnityEngine.Transform", "fields": { "localPosition": [0, 4, 0] } },
//                                     { "type": "UILabel", "fields": { "text": "OK" } } ] } ] }
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class PrefabLoader
    {
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        /// <summary>Resolves {"asset":"name"} to an asset of at least the given type (null if absent).</summary>
        public delegate Object AssetResolver(string name, Type type);

        partial struct Pending
        {
            public object target;
            public JsonElement fields;
            public string where;
        }

        /// <summary>Builds the template of a prefab text. assetName names the root when the text does not and
        /// appears in errors; assets resolves {"asset":...} (null: Resources.Load).</summary>
        public static GameObject Load(string json, string assetName, AssetResolver assets)
        {
            JsonDocumentOptions options = new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            };
            using (JsonDocument doc = JsonDocument.Parse(json, options))
            {
                List<Pending> pending = new List<Pending>();
                GameObject root = BuildNode(doc.RootElement, null, assetName, assetName, pending);
                Context ctx = new Context { root = root, asset = assetName, assets = assets ?? Resources.Load };
                foreach (Pending p in pending)
                {
                    foreach (JsonProperty field in p.fields.EnumerateObject())
                        SetMember(p.target, field.Name, field.Value, ctx, p.where + "." + field.Name);
                }
                return root;
            }
        }

        partial class Context
        {
            public GameObject root;
            public string asset;
            public AssetResolver assets;
        }

        static GameObject BuildNode(JsonElement node, Transform parent, string defaultName, string where, List<Pending> pending)
        {
            if (node.ValueKind != JsonValueKind.Object)
                throw Error(where, "a node must be a JSON object");
            string name = defaultName;
            bool active = true;
            JsonElement components = default(JsonElement), children = default(JsonElement);
            int layer = 0;
            string tag = null;
            foreach (JsonProperty p in node.EnumerateObject())
            {
                switch (p.Name)
                {
                    case "name": name = p.Value.GetString(); break;
                    case "active": active = p.Value.GetBoolean(); break;
                    case "layer": layer = p.Value.GetInt32(); break;
                    case "tag": tag = p.Value.GetString(); break;
                    case "components": components = p.Value; break;
                    case "children": children = p.Value; break;
                    default: throw Error(where, "unknown key '" + p.Name + "'");
                }
            }
            where = parent == null ? where : where + "/" + name;
            GameObject go = GameObject.NewAsset(name, parent);
            go.SetActive(active);
            go.layer = layer;
            if (tag != null)
                go.tag = tag;

            if (components.ValueKind == JsonValueKind.Array)
            {
                List<Component> claimed = new List<Component>();
                foreach (JsonElement c in components.EnumerateArray())
                {
                    string typeName = c.TryGetProperty("type", out JsonElement te) ? te.GetString() : null;
                    Type type = FindType(typeName);
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                        throw Error(where, "unknown component type '" + typeName + "'");
                    Component comp = null;
                    foreach (Component existing in go.GetComponents(type))
                    {
                        if (existing.GetType() == type && !claimed.Contains(existing))
                        {
                            comp = existing;
                            break;
                        }
                    }
                    if (comp == null)
                        comp = go.AddComponent(type);
                    if (comp == null)
                        throw Error(where, "cannot add component '" + typeName + "'");
                    claimed.Add(comp);
                    if (c.TryGetProperty("fields", out JsonElement fields))
                        pending.Add(new Pending { target = comp, fields = fields, where = where + "[" + type.Name + "]" });
                }
            }
            if (children.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement child in children.EnumerateArray())
                    BuildNode(child, go.transform, "GameObject", where, pending);
            }
            return go;
        }

        /// <summary>A type by full name over all loaded assemblies (cached).</summary>
        internal static Type FindType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            Type found;
            if (typeCache.TryGetValue(fullName, out found) && found != null)
                return found;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                found = asm.GetType(fullName, false);
                if (found != null)
                    break;
            }
            typeCache[fullName] = found;
            return found;
        }

        static void SetMember(object target, string member, JsonElement value, Context ctx, string where)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo f = t.GetField(member, flags);
                if (f != null && !f.IsInitOnly)
                {
                    f.SetValue(target, Convert(value, f.FieldType, ctx, where));
                    return;
                }
                PropertyInfo p = t.GetProperty(member, flags);
                if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    p.SetValue(target, Convert(value, p.PropertyType, ctx, where));
                    return;
                }
            }
            throw Error(where, target.GetType().FullName + " has no settable field or property '" + member + "'");
        }

        static object Convert(JsonElement v, Type type, Context ctx, string where)
        {
            try
            {
                return ConvertValue(v, type, ctx, where);
            }
            catch (Exception e) when (!(e is PrefabError) && (e is InvalidOperationException || e is FormatException
                || e is OverflowException || e is ArgumentException))
            {
                throw Error(where, "cannot read " + v.GetRawText() + " as " + type.Name + ": " + e.Message);
            }
        }

        static object ConvertValue(JsonElement v, Type type, Context ctx, string where)
        {
            if (v.ValueKind == JsonValueKind.Null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("ref", out JsonElement path))
                return Reference(path.GetString(), v, type, ctx, where);
            if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("asset", out JsonElement asset))
            {
                Object a = ctx.assets(asset.GetString(), typeof(Object).IsAssignableFrom(type) ? type : typeof(Object));
                if (a == null)
                    throw Error(where, "asset '" + asset.GetString() + "' not found");
                return Coerce(a, type, where);
            }
            if (type == typeof(string))
                return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (type == typeof(bool))
                return v.GetBoolean();
            if (type.IsEnum)
                return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString()) : Enum.ToObject(type, v.GetInt64());
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double d = v.ValueKind == JsonValueKind.String
                    ? double.Parse(v.GetString(), CultureInfo.InvariantCulture) : v.GetDouble();
                return System.Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Vector2))
            {
                float[] f = Floats(v, 2, 0f, "x", "y");
                return new Vector2(f[0], f[1]);
            }
            if (type == typeof(Vector3))
            {
                float[] f = Floats(v, 2, 0f, "x", "y", "z");
                return new Vector3(f[0], f[1], f[2]);
            }
            if (type == typeof(Vector4))
            {
                float[] f = Floats(v, 2, 0f, "x", "y", "z", "w");
                return new Vector4(f[0], f[1], f[2], f[3]);
            }
            if (type == typeof(Quaternion))
            {
                float[] f = Floats(v, 4, 1f, "x", "y", "z", "w");
                return new Quaternion(f[0], f[1], f[2], f[3]);
            }
            if (type == typeof(Color))
            {
                float[] f = Floats(v, 3, 1f, "r", "g", "b", "a");
                return new Color(f[0], f[1], f[2], f[3]);
            }
            if (type == typeof(Rect))
            {
                float[] f = Floats(v, 4, 0f, "x", "y", "width", "height");
                return new Rect(f[0], f[1], f[2], f[3]);
            }
            if (type.IsArray && v.ValueKind == JsonValueKind.Array)
            {
                Type et = type.GetElementType();
                Array arr = Array.CreateInstance(et, v.GetArrayLength());
                int i = 0;
                foreach (JsonElement e in v.EnumerateArray())
                    arr.SetValue(Convert(e, et, ctx, where + "[" + i + "]"), i++);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && v.ValueKind == JsonValueKind.Array)
            {
                Type et = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                int i = 0;
                foreach (JsonElement e in v.EnumerateArray())
                    list.Add(Convert(e, et, ctx, where + "[" + i++ + "]"));
                return list;
            }
            if (v.ValueKind == JsonValueKind.Object && !typeof(Object).IsAssignableFrom(type) && !type.IsAbstract)
            {
                object obj = Activator.CreateInstance(type, true);
                foreach (JsonProperty p in v.EnumerateObject())
                    SetMember(obj, p.Name, p.Value, ctx, where + "." + p.Name);
                return obj;
            }
            throw Error(where, "cannot read " + v.GetRawText() + " as " + type.FullName);
        }

        static object Reference(string path, JsonElement v, Type type, Context ctx, string where)
        {
            Transform t = string.IsNullOrEmpty(path) || path == "." ? ctx.root.transform : ctx.root.transform.Find(path);
            if (t == null)
                throw Error(where, "no object at '" + path + "' in prefab " + ctx.asset);
            if (v.TryGetProperty("component", out JsonElement ce))
            {
                Type ct = FindType(ce.GetString());
                Component c = ct != null ? t.GetComponent(ct) : null;
                if (c == null)
                    throw Error(where, "'" + path + "' has no component " + ce.GetString());
                return Coerce(c, type, where);
            }
            if (type.IsAssignableFrom(typeof(GameObject)))
                return t.gameObject;
            if (typeof(Component).IsAssignableFrom(type))
            {
                Component c = t.GetComponent(type);
                if (c == null)
                    throw Error(where, "'" + path + "' has no " + type.Name);
                return c;
            }
            throw Error(where, "a reference cannot fill a member of type " + type.FullName);
        }

        static object Coerce(Object o, Type type, string where)
        {
            if (type.IsInstanceOfType(o))
                return o;
            throw Error(where, o.GetType().Name + " '" + o.name + "' does not fit a member of type " + type.FullName);
        }

        /// <summary>One number per name from an array (at least min of them) or an object's named keys; a missing
        /// number is 0, the last one `last` (alpha and a quaternion's w are 1).</summary>
        static float[] Floats(JsonElement v, int min, float last, params string[] names)
        {
            int count = names.Length;
            float[] f = new float[count];
            f[count - 1] = last;
            if (v.ValueKind == JsonValueKind.Array)
            {
                int n = v.GetArrayLength();
                if (n < min || n > count)
                    throw new FormatException("expected " + min + (min != count ? " to " + count : "") + " numbers");
                int i = 0;
                foreach (JsonElement e in v.EnumerateArray())
                    f[i++] = (float)e.GetDouble();
                return f;
            }
            if (v.ValueKind != JsonValueKind.Object)
                throw new FormatException("expected an array or an object");
            for (int i = 0; i < count; i++)
            {
                if (v.TryGetProperty(names[i], out JsonElement e))
                    f[i] = (float)e.GetDouble();
            }
            return f;
        }

        sealed partial class PrefabError : FormatException
        {
            public PrefabError(string message) : base(message) { }
        }

        static FormatException Error(string where, string message)
        {
            return new PrefabError("prefab " + where + ": " + message);
        }
    }
}
