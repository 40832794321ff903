// Stand-in for the prefab and asset files that Unity's Addressables load: builds a key's prefab or asset from its JSON
// description (Prefabs/<key>.json beside the program, shipped from src/Prefabs), inactive and with its serialized fields
// set, as Unity holds a loaded prefab. Returns null where no description ships.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine.AddressableAssets
{
    internal static class PrefabDescriptions
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        static GameObject _holder;

        // Loaded prefabs live under one inactive object, so that they never wake and nothing in a scene meets them.
        static Transform Holder
        {
            get
            {
                if (_holder != null) return _holder.transform;
                _holder = new GameObject("Prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
                return _holder.transform;
            }
        }

        public static object Load(string key, Type type)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Prefabs", key + ".json");
            // A key with no description gives null here, unlike Unity's Addressables, which fail
            // the load with an InvalidKeyException.
            if (!File.Exists(file)) return null;
            using var json = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            JsonElement root = json.RootElement;
            if (root.TryGetProperty("asset", out JsonElement assetType))
            {
                object asset = NewAsset(TypeNamed(assetType.GetString()), root, null);
                if (asset is Object named) named.name = key;
                return asset;
            }
            var fields = new List<(Component, JsonElement)>();
            GameObject go = Build(root, Holder, fields);
            foreach (var (component, values) in fields)
                SetMembers(component, values, go.transform);
            if (type == typeof(GameObject)) return go;
            return go.GetComponent(type);
        }

        static GameObject Build(JsonElement e, Transform parent, List<(Component, JsonElement)> fields)
        {
            GameObject go;
            if (e.TryGetProperty("prefab", out JsonElement nested))
            {
                go = Object.Instantiate((GameObject)Addressables.Load(nested.GetString(), typeof(GameObject)), parent);
                go.name = nested.GetString().Split('/').Last();
            }
            else
            {
                go = e.TryGetProperty("rect", out JsonElement rect) && rect.GetBoolean() ? new GameObject("", typeof(RectTransform)) : new GameObject();
                go.transform.SetParent(parent, false);
            }
            if (e.TryGetProperty("name", out JsonElement name)) go.name = name.GetString();
            if (e.TryGetProperty("layer", out JsonElement layer))
                go.layer = layer.ValueKind == JsonValueKind.Number ? layer.GetInt32() : LayerMask.NameToLayer(layer.GetString());
            if (e.TryGetProperty("active", out JsonElement active)) go.SetActive(active.GetBoolean());
            var t = go.transform;
            if (e.TryGetProperty("position", out JsonElement position)) t.localPosition = (Vector3)Value(position, typeof(Vector3), null);
            if (e.TryGetProperty("rotation", out JsonElement rotation)) t.localRotation = (Quaternion)Value(rotation, typeof(Quaternion), null);
            if (e.TryGetProperty("scale", out JsonElement scale)) t.localScale = (Vector3)Value(scale, typeof(Vector3), null);
            if (e.TryGetProperty("components", out JsonElement components))
                foreach (JsonElement c in components.EnumerateArray())
                {
                    Type type = TypeNamed(c.GetProperty("type").GetString());
                    Component own = go.GetComponent(type);
                    Component component = own != null && own.GetType() == type ? own : go.AddComponent(type);
                    if (c.TryGetProperty("enabled", out JsonElement enabled)) ((Behaviour)component).enabled = enabled.GetBoolean();
                    if (c.TryGetProperty("fields", out JsonElement values)) fields.Add((component, values));
                }
            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray())
                    Build(child, t, fields);
            return go;
        }

        static Type TypeNamed(string name)
        {
            if (_types.TryGetValue(name, out Type found)) return found;
            var matches = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => (t.FullName == name || t.Name == name && !name.Contains('.')) && (typeof(Object).IsAssignableFrom(t) || t.IsValueType)).Distinct().ToArray();
            if (matches.Length != 1)
                throw new InvalidOperationException($"Prefab description: type '{name}' matches {matches.Length} types");
            return _types[name] = matches[0];
        }

        static object NewAsset(Type type, JsonElement e, Transform root)
        {
            if (e.TryGetProperty("type", out JsonElement named)) type = TypeNamed(named.GetString());
            object asset = type == typeof(Material) ? new Material((Shader)null) : Activator.CreateInstance(type, true);
            SetMembers(asset, e.TryGetProperty("fields", out JsonElement fields) ? fields : e, root);
            return asset;
        }

        static void SetMembers(object target, JsonElement values, Transform root)
        {
            foreach (JsonProperty p in values.EnumerateObject())
            {
                if (p.Name is "type" or "asset") continue;
                if (target is Animator animator && p.Name == "bones")
                {
                    foreach (JsonProperty bone in p.Value.EnumerateObject())
                        animator._bones[(int)Enum.Parse<HumanBodyBones>(bone.Name)] = (Transform)Value(bone.Value, typeof(Transform), root);
                    continue;
                }
                FieldInfo field = null;
                for (Type t = target.GetType(); t != null && field == null; t = t.BaseType)
                    field = t.GetField(p.Name, Members | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, Value(p.Value, field.FieldType, root));
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(p.Name, Members)
                    ?? throw new MissingMemberException(target.GetType().Name, p.Name);
                property.SetValue(target, Value(p.Value, property.PropertyType, root));
            }
        }

        // A serialized value: a number, string, bool, vector, enum name, child path ("a/b" or "a/b:Type"), another key
        // ({ "key": ... }), an inline asset or struct ({ field: value }), or an array of these.
        static object Value(JsonElement v, Type type, Transform root)
        {
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return v.GetString();
            if (type == typeof(bool)) return v.GetBoolean();
            if (type.IsEnum) return v.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, v.GetInt64()) : Enum.Parse(type, v.GetString());
            if (type.IsPrimitive) return Convert.ChangeType(v.GetDouble(), type);
            if (type == typeof(Quaternion) && v.GetArrayLength() == 3)
                return Quaternion.Euler(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle());
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), v.GetArrayLength());
                for (int i = 0; i < array.Length; i++) array.SetValue(Value(v[i], type.GetElementType(), root), i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in v.EnumerateArray()) list.Add(Value(item, type.GetGenericArguments()[0], root));
                return list;
            }
            if (v.ValueKind == JsonValueKind.Array)
            {
                object vector = Activator.CreateInstance(type);
                FieldInfo[] parts = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < v.GetArrayLength(); i++) parts[i].SetValue(vector, Convert.ChangeType(v[i].GetDouble(), parts[i].FieldType));
                return vector;
            }
            if (v.ValueKind == JsonValueKind.String) return Find(root, v.GetString(), type);
            if (v.TryGetProperty("key", out JsonElement key))
            {
                bool onObject = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || type.IsInterface;
                object asset = Addressables.Load(key.GetString(), onObject ? typeof(GameObject) : type);
                return onObject && type != typeof(GameObject) ? ((GameObject)asset).GetComponent(type) : asset;
            }
            if (typeof(Object).IsAssignableFrom(type)) return NewAsset(type, v, root);
            object value = Activator.CreateInstance(type, true);
            SetMembers(value, v, root);
            return value;
        }

        static object Find(Transform root, string path, Type type)
        {
            Transform t = path == "." ? root : root.Find(path);
            int colon = path.LastIndexOf(':');
            if (t == null && colon >= 0)
            {
                string at = path.Substring(0, colon);
                t = at == "." || at == "" ? root : root.Find(at);
                type = TypeNamed(path.Substring(colon + 1));
            }
            if (t == null) throw new InvalidOperationException($"Prefab description: no child '{path}' under {root.name}");
            if (type == typeof(GameObject)) return t.gameObject;
            if (type == typeof(Transform)) return t;
            return t.gameObject.GetComponent(type) ?? throw new InvalidOperationException($"Prefab description: no {type.Name} on '{path}'");
        }
    }
}
