// Stand-in of Unity's serialized GameObject trees: one JSON form serves prefab files and
// Instantiate. A node is {"name", "active", "components": [{"type", ...serialized fields}],
// "children": [...]}. A reference to an object of the tree is a path of child names or [index]
// segments from the root, with ":Type" or ":[index]" for a component; "asset:Type:Name" is a blank
// placeholder asset (art such as Shader or Material); Instantiate keeps references to objects
// outside the tree as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Prefab
    {
        /// <summary>Loads a prefab file as an asset: outside every scene, no messages sent.</summary>
        public static GameObject Load(string path) => Parse(File.ReadAllText(path));

        public static GameObject Parse(string json) => Build(JObject.Parse(json), null, true, new List<Object>());

        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = GameObject.Of(original);
            var externals = new List<Object>();
            var refs = new RefConverter(source, externals, null);
            JObject tree = Write(source, Serializer(refs));
            tree["name"] = source.name + "(Clone)";
            GameObject clone = Build(tree, parent, false, externals);
            return original is Component c ? clone.components[source.components.IndexOf(c)] : (Object)clone;
        }

        private static JsonSerializer Serializer(RefConverter refs) => JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = UnityContract.Instance,
            Converters = { refs },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        private static JObject Write(GameObject go, JsonSerializer serializer)
        {
            var components = new JArray();
            foreach (Component c in go.components)
            {
                var o = new JObject { ["type"] = c.GetType().FullName };
                foreach (FieldInfo f in UnityContract.Fields(c.GetType()))
                {
                    object value = f.GetValue(c);
                    // A null field is copied as null, while Unity's serializer gives a null list,
                    // array or [Serializable] class field a new empty value in the clone.
                    o[f.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
                }
                components.Add(o);
            }
            return new JObject
            {
                ["name"] = go.name,
                ["active"] = go.activeSelf,
                ["components"] = components,
                ["children"] = new JArray(go.transform.children.Select(t => Write(t.gameObject, serializer))),
            };
        }

        private static GameObject Build(JObject tree, Transform parent, bool asset, List<Object> externals)
        {
            var fields = new List<(Component, JObject)>();
            GameObject root = Create(tree, null, asset, fields);
            JsonSerializer serializer = Serializer(new RefConverter(root, externals, new Dictionary<string, Object>()));
            foreach ((Component c, JObject o) in fields)
            {
                using (JsonReader reader = o.CreateReader()) serializer.Populate(reader, c);
            }
            foreach ((Component c, JObject _) in fields)
            {
                (c as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            }
            if (asset) return root;
            root.transform.Link(parent);
            if (root.activeInHierarchy) PlayerLoop.ActivationChanged(root, false);
            return root;
        }

        private static GameObject Create(JObject node, Transform parent, bool asset, List<(Component, JObject)> fields)
        {
            var go = new GameObject((string)node["name"] ?? "GameObject", asset);
            go.transform.Link(parent);
            if (node["active"]?.Value<bool>() == false) go.SetActive(false);
            foreach (JObject c in node["components"] ?? new JArray())
            {
                var o = (JObject)c.DeepClone();
                o.Remove("type");
                fields.Add((go.AddComponentSilently(FindType((string)c["type"])), o));
            }
            foreach (JObject child in node["children"] ?? new JArray()) Create(child, go.transform, asset, fields);
            return go;
        }

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static Type FindType(string name)
        {
            if (types.TryGetValue(name, out Type found)) return found;
            found = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => typeof(Object).IsAssignableFrom(t) && (t.FullName == name || t.Name == name))
                .OrderBy(t => t.FullName == name ? 0 : 1).FirstOrDefault() ?? throw new TypeLoadException($"No type {name}");
            return types[name] = found;
        }

        /// <summary>Fields Unity serializes: public or [SerializeField], not static, readonly or delegates.</summary>
        private sealed class UnityContract : DefaultContractResolver
        {
            public static readonly UnityContract Instance = new UnityContract();

            public static IEnumerable<FieldInfo> Fields(Type type)
            {
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // The field's type is not checked here, so dictionaries and classes
                        // without [Serializable] are copied too, though Unity's serializer skips
                        // them.
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(object)) continue;
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField))) yield return f;
                    }
                }
            }

            protected override JsonContract CreateContract(Type objectType) =>
                typeof(Object).IsAssignableFrom(objectType) ? this.CreateObjectContract(objectType) : base.CreateContract(objectType);

            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => Fields(objectType).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        private sealed class RefConverter : JsonConverter
        {
            private readonly GameObject root;
            private readonly List<Object> externals;
            private readonly Dictionary<string, Object> placeholders;

            public RefConverter(GameObject root, List<Object> externals, Dictionary<string, Object> placeholders)
            {
                this.root = root;
                this.externals = externals;
                this.placeholders = placeholders;
            }

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = (Object)value;
                GameObject go = GameObject.Of(o);
                string path = go == null || Object.IsNull(o) ? null : PathOf(go.transform);
                if (Object.IsNull(o)) writer.WriteNull();
                else if (path == null) { writer.WriteValue("ext:" + this.externals.Count); this.externals.Add(o); }
                else writer.WriteValue(o is Component c ? $"{path}:[{go.components.IndexOf(c)}]" : path);
            }

            private string PathOf(Transform t)
            {
                if (t == this.root.transform) return "";
                if (t.parent == null) return null;
                string up = this.PathOf(t.parent);
                return up == null ? null : (up.Length == 0 ? "" : up + "/") + $"[{t.parent.children.IndexOf(t)}]";
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var text = (string)reader.Value;
                if (text.StartsWith("ext:")) return this.externals[int.Parse(text.Substring(4))];
                if (text.StartsWith("asset:")) return this.Placeholder(text);
                string[] parts = text.Split(':');
                Transform t = this.root.transform;
                foreach (string segment in parts[0].Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    t = segment.StartsWith("[") ? t.children[int.Parse(segment.Trim('[', ']'))] : t.children.First(child => child.gameObject.name == segment);
                }
                if (parts.Length == 1) return typeof(Component).IsAssignableFrom(objectType) ? t.gameObject.GetComponent(objectType) : (object)t.gameObject;
                string which = parts[1];
                return which.StartsWith("[") ? t.gameObject.components[int.Parse(which.Trim('[', ']'))] : t.gameObject.GetComponent(FindType(which));
            }

            private Object Placeholder(string text)
            {
                if (this.placeholders.TryGetValue(text, out Object found)) return found;
                string[] parts = text.Split(':');
                var asset = (Object)Activator.CreateInstance(FindType(parts[1]), true);
                asset.name = parts[2];
                return this.placeholders[text] = asset;
            }
        }
    }
}
