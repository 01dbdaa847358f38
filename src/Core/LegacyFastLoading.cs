/*
 * Reads the earlier mod's BepInEx config file line by line and writes the values of a fixed set of
 * its keys into this mod's matching entries. Bracketed headers set the current section, and each
 * key=value line is looked up by its (section, key) pair. If the file can't be read, a warning is
 * logged and nothing changes. A value that fails to parse is logged and skipped, and the remaining
 * lines are still carried over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SteadyFrame.Core
{
    /// <summary>
    /// The mod this one replaced, FastLoading. Its config file, where present, has its settings carried over
    /// to the matching ones here.
    /// </summary>
    internal static class LegacyFastLoading
    {
        /// <summary>
        /// The plugin id also serves as the config file's base name, giving the path &lt;config
        /// dir&gt;/&lt;id&gt;.cfg, and as the chainloader lookup key.
        /// </summary>
        internal const string Guid = "ru.renvitia.valheimframebudget";

        internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

        internal static void ImportSettings(SteadySettings settings)
        {
            var path = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
            // If there is no file there is nothing to import, and nothing is logged.
            if (!File.Exists(path))
            {
                return;
            }

            // Only the settings that have a counterpart here.
            var keep = new Dictionary<(string, string), ConfigEntryBase>
            {
                // Keys are matched exactly, case included, against the section text found between
                // the brackets and the key text left of the '='.
                [("1 - General", "Enabled")] = settings.Enabled,
                [("2 - Transitions", "Dungeon fade")] = settings.PortalDungeonFade,
                [("2 - Transitions", "Teleport cooldown")] = settings.PortalCooldown,
                [("2 - Transitions", "Narrow range while loading")] = settings.PortalNarrowRange,
                [("2 - Transitions", "Defer distant nature")] = settings.PortalDeferNature,
                [("3 - Multiplayer", "Early object delivery")] = settings.PortalInterestEnabled,
                [("3 - Multiplayer", "Send boost")] = settings.PortalSendBoost,
            };

            var carried = 0;
            // Lines before the first header keep the empty section, so they match no key in keep.
            var section = "";
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SteadyFramePlugin.Log.LogWarning($"FastLoading's settings could not be read: {e.Message}");
                return;
            }

            foreach (var line in lines)
            {
                var text = line.Trim();
                // BepInEx writes each setting's description and default on '#' lines.
                if (text.Length == 0 || text[0] == '#')
                {
                    continue;
                }

                if (text[0] == '[' && text[text.Length - 1] == ']')
                {
                    // For example, "[2 - Transitions]" becomes "2 - Transitions".
                    section = text.Substring(1, text.Length - 2).Trim();
                    continue;
                }

                var split = text.IndexOf('=');
                // split <= 0 skips lines with no '=' or with nothing before it. For "Send boost =
                // true" the key is "Send boost" and the value is "true". Only the first '=' splits
                // the line.
                if (split <= 0 || !keep.TryGetValue((section, text.Substring(0, split).Trim()), out var entry))
                {
                    continue;
                }

                try
                {
                    // The entry's own type converter parses the text, and a parse failure throws
                    // into the catch below. If a key appears twice, the later line wins and both
                    // lines are counted.
                    entry.SetSerializedValue(text.Substring(split + 1).Trim());
                    carried++;
                }
                catch (Exception e)
                {
                    SteadyFramePlugin.Log.LogWarning($"FastLoading setting '{entry.Definition.Key}' " +
                                                     $"not carried over: {e.GetBaseException().Message}");
                }
            }

            // Counts only successful sets, so nothing is logged when none applied.
            if (carried > 0)
            {
                SteadyFramePlugin.Log.LogInfo($"Carried {carried} settings over from FastLoading.");
            }
        }
    }
}
