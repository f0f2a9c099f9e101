// Stand-in for Unity's Resources: only the members the game calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Loads prefabs from text files under Resources/ beside the program: one component type's full name per line.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            // Only GameObject prefabs load in this stub, so asking for any other asset type, such
            // as a texture or a TextAsset, gives null, where Unity loads that asset.
            if (!systemTypeInstance.IsAssignableFrom(typeof(GameObject))) return null;
            return LoadPrefab(Path.Combine(Root, path + ".prefab"));
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!typeof(T).IsAssignableFrom(typeof(GameObject)) || !Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*.prefab").OrderBy(f => f, StringComparer.Ordinal)
                .Select(LoadPrefab).Where(g => g != null).Cast<T>().ToArray();
        }

        /// <summary>
        /// This stub always returns null, where Unity returns the named built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => null;

        static GameObject LoadPrefab(string file)
        {
            file = Path.GetFullPath(file);
            if (prefabs.TryGetValue(file, out var cached) && cached) return cached;
            if (!File.Exists(file)) return null;
            var go = new GameObject(Path.GetFileNameWithoutExtension(file), false, true);
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(line)).FirstOrDefault(t => t != null);
                if (type == null) Debug.LogWarning("Prefab " + file + ": unknown component " + line);
                else go.AddComponent(type);
            }
            prefabs[file] = go;
            return go;
        }

        internal static void ResetAll() => prefabs.Clear();
    }

    /// <summary>A data object that lives outside scenes.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            return so;
        }
    }
}
