using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace SteadyFrame.Example
{
    // The BepInEx loader's part: a BepInEx folder (config/, plugins/, cache/) with the built plug-in in
    // plugins/; every [BepInPlugin] class of every assembly there registered in Chainloader.PluginInfos
    // and added to one GameObject (Awake at once, Start on the first frame); OnDestroy at shutdown.
    public sealed class Loader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        private static readonly ManualLogSource UnityLog = Logger.CreateLogSource("Unity Log");

        public GameObject Manager { get; }

        public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        private Loader(GameObject manager)
        {
            Manager = manager;
        }

        public static Loader Start(string root)
        {
            Paths.BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.CachePath);
            // The plug-in as built, beside this program, is installed (again) in plugins/.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SteadyFrame.dll"), Path.Combine(Paths.PluginPath, "SteadyFrame.dll"), true);
            Application.logMessageReceived += (text, trace, type) => UnityLog.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);

            var found = new List<(Type Type, BepInPlugin Meta)>();
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                foreach (var type in Assembly.LoadFrom(path).GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                    found.Add((type, meta));
                }
            }

            var loader = new Loader(new GameObject("BepInEx_Manager"));
            Object.DontDestroyOnLoad(loader.Manager);
            // A plug-in comes after the plug-ins it depends on that are present.
            var placed = new HashSet<string>();
            while (found.Count > 0)
            {
                var next = found.FirstOrDefault(f => f.Type.GetCustomAttributes<BepInDependency>()
                    .All(d => placed.Contains(d.DependencyGUID) || !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)));
                if (next.Type == null) next = found[0];
                found.Remove(next);
                placed.Add(next.Meta.GUID);
                Log.LogInfo($"Loading [{next.Meta.Name} {next.Meta.Version}]");
                loader.Plugins.Add((BaseUnityPlugin)loader.Manager.AddComponent(next.Type));
            }
            Log.LogInfo($"{loader.Plugins.Count} plugins loaded");
            return loader;
        }

        // The game closes: the plug-ins' GameObject goes, and with it their OnDestroy.
        public void Shutdown() => Object.DestroyImmediate(Manager);
    }
}
