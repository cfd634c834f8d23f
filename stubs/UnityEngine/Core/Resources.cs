// Stand-in for Unity's Resources (not the real engine): assets come from a folder the host sets, else blank placeholders.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>Load(path) looks in <see cref="folder"/> for a file named like the path's last part (any extension).
    /// The media and UI helpers turn files into their types in the partial methods LoadMedia / LoadUi (in their own files);
    /// with no file they may return a placeholder there too. Otherwise a blank object of the asked type with that name is
    /// returned (a prefab GameObject stays null: the game handles missing models). Loads are cached like Unity's.</summary>
    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        /// <summary>The Resources folder (set by the host); null means no asset files.</summary>
        public static string folder { get; set; }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Cache.TryGetValue((path, systemTypeInstance), out Object cached) && cached) return cached;
            string name = path.Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            string file = FindFile(path);
            Object result = null;
            LoadMedia(systemTypeInstance, name, file, ref result);
            if (result is null) LoadUi(systemTypeInstance, name, file, ref result);
            if (result is null && !systemTypeInstance.IsAbstract && systemTypeInstance != typeof(GameObject)
                && !typeof(Component).IsAssignableFrom(systemTypeInstance) && systemTypeInstance.GetConstructor(Type.EmptyTypes) != null)
            {
                result = typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance)
                    ? ScriptableObject.CreateInstance(systemTypeInstance)
                    : (Object)Activator.CreateInstance(systemTypeInstance);
            }
            if (result is null) return null;
            result.name = name;
            s_Cache[(path, systemTypeInstance)] = result;
            return result;
        }

        /// <summary>Media types (textures, audio clips, shaders, materials, meshes...): set result from the file (null when none).</summary>
        static partial void LoadMedia(Type type, string name, string file, ref Object result);
        /// <summary>UI types (fonts...): set result from the file (null when none).</summary>
        static partial void LoadUi(Type type, string name, string file, ref Object result);

        static string FindFile(string path)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            string full = Path.Combine(folder, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (string candidate in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(candidate) == stem && !candidate.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) return candidate;
            return null;
        }
    }
}
