// Stand-in for Unity's UnityEngine.Resources and TextAsset: assets read from the Resources folder on disk (DW_RESOURCES).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public byte[] bytes => (byte[])data.Clone();
        public string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
    }

    public static class Resources
    {
        static string root;
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        // DW_RESOURCES, else src/Assets/Resources found walking up from the working folder, then from the program's folder
        internal static string Root
        {
            get
            {
                if (root != null) return root;
                var env = Environment.GetEnvironmentVariable("DW_RESOURCES");
                if (!string.IsNullOrEmpty(env)) return root = Path.GetFullPath(env);
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        var p = Path.Combine(d.FullName, "src", "Assets", "Resources");
                        if (Directory.Exists(p)) return root = p;
                    }
                return root = Path.GetFullPath("Resources");
            }
        }

        static Type Kind(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" or ".txt" or ".bytes" or ".csv" or ".xml" or ".html" or ".htm" or ".yaml" => typeof(TextAsset),
            ".png" => typeof(Texture2D),
            ".wav" => typeof(AudioClip),
            _ => null
        };

        static Object Read(string file, Type want)
        {
            var kind = Kind(file);
            if (kind == null || !want.IsAssignableFrom(kind)) return null;
            if (loaded.TryGetValue((file, kind), out var o) && o) return o;
            string name = Path.GetFileNameWithoutExtension(file);
            var bytes = File.ReadAllBytes(file);
            if (kind == typeof(TextAsset)) o = new TextAsset(bytes) { name = name };
            else if (kind == typeof(AudioClip)) o = AudioClip.FromWav(name, bytes);
            else
            {
                var t = new Texture2D(2, 2) { name = name };
                if (!t.LoadImage(bytes)) { Debug.LogWarning("Resources: cannot decode " + file); return null; }
                o = t;
            }
            return loaded[(file, kind)] = o;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            var full = Path.Combine(Root, path.Replace('\\', '/'));
            var dir = Path.GetDirectoryName(full); var name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (var f in Directory.GetFiles(dir, name + ".*"))
                if (Path.GetFileNameWithoutExtension(f) == name && Read(f, type) is Object o) return o;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path.Replace('\\', '/'));
            var found = new List<T>();
            if (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (var f in files) if (Read(f, typeof(T)) is T o) found.Add(o);
            }
            return found.ToArray();
        }

        public static void UnloadAsset(Object asset)
        {
            foreach (var kv in loaded) if (kv.Value == (object)asset) { loaded.Remove(kv.Key); break; }
        }

        // the engine's own resources exist in every player: an object of the asked type, by that name
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // This gives a new empty object on every call, unlike Unity, which returns the
            // engine's actual built-in asset.
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }
    }
}
