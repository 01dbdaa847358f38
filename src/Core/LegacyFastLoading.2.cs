using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SteadyFrame.Core
{
    // Carries the settings the player had made in FastLoading's configuration
    // file over to this mod's matching settings.
    internal static class LegacyFastLoading
    {
        internal const string Guid = "ru.renvitia.valheimframebudget";

        internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

        internal static void ImportSettings(SteadySettings settings)
        {
            string file = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
            if (!File.Exists(file)) return;

            var map = new Dictionary<(string, string), ConfigEntryBase>
            {
                [("1 - General", "Enabled")] = settings.Enabled,
                [("2 - Transitions", "Dungeon fade")] = settings.PortalDungeonFade,
                [("2 - Transitions", "Teleport cooldown")] = settings.PortalCooldown,
                [("2 - Transitions", "Narrow range while loading")] = settings.PortalNarrowRange,
                [("2 - Transitions", "Defer distant nature")] = settings.PortalDeferNature,
                [("3 - Multiplayer", "Early object delivery")] = settings.PortalInterestEnabled,
                [("3 - Multiplayer", "Send boost")] = settings.PortalSendBoost,
            };

            int carried = 0;
            string section = "";
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SteadyFramePlugin.Log.LogWarning("FastLoading's settings could not be read: " + e.Message);
                return;
            }

            // A minimal reader for the config file: section headers, key = value pairs, and #
            // comments. Keys outside the map are ignored.
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // A line with no '=' or with an empty key before it is skipped.
                if (eq <= 0) continue;
                if (!map.TryGetValue((section, line.Substring(0, eq).Trim()), out var entry)) continue;
                try
                {
                    // Each value is parsed by its own entry. One bad value is logged and skipped
                    // without stopping the others.
                    entry.SetSerializedValue(line.Substring(eq + 1).Trim());
                    carried++;
                }
                catch (Exception e)
                {
                    SteadyFramePlugin.Log.LogWarning(
                        "FastLoading setting '" + entry.Definition.Key + "' not carried over: "
                        + e.GetBaseException().Message);
                }
            }

            if (carried > 0) SteadyFramePlugin.Log.LogInfo($"Carried {carried} settings over from FastLoading.");
        }
    }
}
