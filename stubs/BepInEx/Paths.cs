// Stand-in for BepInEx's Paths: the BepInEx folder and its config, plugins and cache folders. The
// loader sets the root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
