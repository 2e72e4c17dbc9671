// Stand-in for Unity's engine: JsonUtility with Unity's field rules (through Newtonsoft.Json) and PlayerPrefs kept in a JSON file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Converters = { new ObjectRef() },
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(settings).Serialize(w, obj is Object ? new Wrapper(obj) : obj);
            return sw.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Top-level arrays deserialize here, whereas Unity's JsonUtility throws an
            // ArgumentException saying the JSON must represent an object type.
            return JsonConvert.DeserializeObject(json, type, settings);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
            if (objectToOverwrite is Object) (objectToOverwrite as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        sealed class Wrapper { public readonly object Target; public Wrapper(object t) { Target = t; } }

        sealed class UnityFields : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType == typeof(Wrapper) || objectType.IsPrimitive || objectType == typeof(string) || objectType.IsEnum || objectType.IsArray
                    || objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>)) return base.CreateContract(objectType);
                return CreateObjectContract(objectType);
            }
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (type == typeof(Wrapper)) return new List<JsonProperty>();
                var props = new List<JsonProperty>();
                foreach (var f in Copier.UnityFields(type))
                {
                    if (props.Any(p => p.PropertyName == f.Name)) continue;
                    var p = CreateProperty(f, memberSerialization);
                    p.PropertyName = f.Name; p.Readable = p.Writable = true; p.Ignored = false;
                    p.ValueProvider = new Filled(f);
                    props.Add(p);
                }
                return props;
            }
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, x) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, x) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                if (objectType == typeof(Wrapper)) c.Converter = new WrapperWriter();
                else if (!objectType.IsValueType && !objectType.IsAbstract && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    c.DefaultCreator = () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(objectType);
                return c;
            }
        }

        sealed class Filled : IValueProvider
        {
            readonly FieldInfo f;
            public Filled(FieldInfo f) { this.f = f; }
            public void SetValue(object target, object value) => f.SetValue(target, value);
            public object GetValue(object target)
            {
                var v = f.GetValue(target);
                if (v != null) return v;
                var t = f.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (typeof(Object).IsAssignableFrom(t) || t == f.DeclaringType) return null;
                try { return Activator.CreateInstance(t, true); } catch { return null; }
            }
        }

        sealed class WrapperWriter : JsonConverter
        {
            public override bool CanConvert(Type t) => t == typeof(Wrapper);
            public override object ReadJson(JsonReader r, Type t, object e, JsonSerializer s) => throw new NotSupportedException();
            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            {
                var target = ((Wrapper)value).Target;
                (target as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                var contract = (JsonObjectContract)s.ContractResolver.ResolveContract(target.GetType());
                w.WriteStartObject();
                foreach (var p in contract.Properties) { w.WritePropertyName(p.PropertyName); s.Serialize(w, p.ValueProvider.GetValue(target)); }
                w.WriteEndObject();
            }
        }

        sealed class ObjectRef : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
            {
                var tok = Newtonsoft.Json.Linq.JToken.Load(r);
                if (tok.Type == Newtonsoft.Json.Linq.JTokenType.String) return Resources.Load((string)tok, t);
                var id = (int?)(tok as Newtonsoft.Json.Linq.JObject)?["instanceID"] ?? 0;
                return id == 0 ? null : Resources.FindObjectsOfTypeAll(t).FirstOrDefault(o => o.GetInstanceID() == id);
            }
            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            { w.WriteStartObject(); w.WritePropertyName("instanceID"); w.WriteValue(Object.Dead((Object)value) ? 0 : ((Object)value).GetInstanceID()); w.WriteEndObject(); }
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values = new Dictionary<string, object>();
        static string file;

        internal static void Load(string path)
        {
            file = path; values = new Dictionary<string, object>();
            if (!File.Exists(path)) return;
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JValue>>(File.ReadAllText(path)))
                values[kv.Key] = kv.Value.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (object)kv.Value.ToObject<int>()
                    : kv.Value.Type == Newtonsoft.Json.Linq.JTokenType.Float ? kv.Value.ToObject<float>() : kv.Value.ToObject<string>();
        }
        /// <summary>
        /// Values stay only in memory until Save runs, and Save does nothing until Load has set the
        /// file path. Unity keeps PlayerPrefs in its own platform storage and needs no path.
        /// </summary>
        public static void Save()
        {
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(values));
        }
        static T Get<T>(string key, T def) => values.TryGetValue(key, out var v) && v is T t ? t : def;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value ?? "";
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        public static void DeleteAll() => values.Clear();
    }
}
