// Stand-in for Unity's engine: Resources loading ScriptableObjects and text from JSON files, blank placeholders for art and prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() => text;
    }

    public static class Resources
    {
        public static string RootPath = Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] textExt = { ".txt", ".json", ".bytes", ".csv", ".xml" };

        internal static void Clear() => cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            var key = path + "|" + type.FullName;
            if (cache.TryGetValue(key, out var hit) && hit) return hit;
            var o = Make(path, type);
            if (o != null) cache[key] = o;
            return o;
        }

        static Object Make(string path, Type type)
        {
            var baseName = Path.Combine(RootPath, path);
            var name = Path.GetFileName(path);
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object) && File.Exists(baseName + ".json"))
            {
                if (!File.Exists(baseName + ".json")) return null;
                var json = File.ReadAllText(baseName + ".json");
                var t = type;
                if (JToken.Parse(json) is JObject jo && jo["m_Script"]?.Type == JTokenType.String) t = EngineRuntime.FindType((string)jo["m_Script"]);
                if (t == null || t.IsAbstract || !type.IsAssignableFrom(t) || !typeof(ScriptableObject).IsAssignableFrom(t)) return null;
                var s = ScriptableObject.Make(t);
                s.name = name;
                JsonUtility.FromJsonOverwrite(json, s);
                ScriptableObject.Wake(s);
                return s;
            }
            if (type == typeof(TextAsset))
            {
                var file = textExt.Select(e => baseName + e).FirstOrDefault(File.Exists);
                return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = name };
            }
            // A GameObject or component is made for any path, even one with no file behind it,
            // where Unity returns null for an asset that does not exist.
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = EngineRuntime.MakePrefab(new GameObject(name));
                return type == typeof(GameObject) ? go : type.IsAbstract ? null : (Object)go.AddComponent(type);
            }
            // Any other concrete type gets a blank instance with only its name set, even when no
            // file exists; Unity returns null for a missing asset instead.
            if (type.IsAbstract || type == typeof(Object)) return null;
            Object blank;
            try { blank = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { blank = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type); }
            blank.name = name;
            return blank;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type type)
        {
            var dir = Path.Combine(RootPath, path);
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetRelativePath(RootPath, f)).Select(f => Path.ChangeExtension(f, null).Replace('\\', '/'))
                .Distinct().Select(p => Load(p, type)).Where(o => o != null).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var all = GameObject.All.Where(g => !g.destroyed).Cast<Object>()
                .Concat(GameObject.All.Where(g => !g.destroyed).SelectMany(g => g.components))
                .Concat(ScriptableObject.All).Concat(cache.Values);
            return all.Where(o => !o.destroyed && type.IsInstanceOfType(o)).Distinct().ToArray();
        }

    }
}
