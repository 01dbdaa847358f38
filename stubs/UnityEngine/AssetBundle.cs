// Stand-in for UnityEngine.AssetBundle: loads a placeholder bundle, a text file with one asset a line ("path names..."),
// the names being a shader's passes or a compute shader's kernels, and gives those assets by path. Real bundles are
// not read (the real engine, in turn, refuses a placeholder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        // Stand-in only: false makes LoadFromMemory refuse every bundle, as the real engine refuses a placeholder.
        public static bool StandInLoads = true;

        readonly Dictionary<string, string[]> assets = new Dictionary<string, string[]>();
        readonly List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (!StandInLoads) return null;
            var bundle = new AssetBundle();
            foreach (var line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !words[0].StartsWith("#")) bundle.assets[words[0]] = words[1..];
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (destroyed || !assets.TryGetValue(name, out var names)) return null;
            var title = Path.GetFileNameWithoutExtension(name);
            Object asset = typeof(T) == typeof(Shader) ? new Shader(title, names) : typeof(T) == typeof(ComputeShader) ? new ComputeShader(title, names) : null;
            if (asset != null) loaded.Add(asset);
            return asset as T;
        }

        // With true the loaded assets are destroyed too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in loaded) DestroyImmediate(asset);
            DestroyImmediate(this);
        }
    }
}
