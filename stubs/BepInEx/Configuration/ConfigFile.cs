// Stand-in for BepInEx's ConfigFile: binds settings and keeps them in a .cfg file, written in bind order
// with each section, key, description, type, default and range; values read from an existing file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose settings are not bound yet.
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Unlike BepInEx, the setting type is not checked first; BepInEx rejects a type its
            // converter cannot handle with an ArgumentException.
            var bound = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // A value the file holds but cannot be read as the setting's type leaves the default.
            if (_read.Remove((section, key), out var text))
                try { entry.SetSerializedValue(text); } catch (FormatException) { } catch (ArgumentException) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') > 0)
                {
                    var split = line.IndexOf('=');
                    _read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, values read for settings that were never bound are dropped from the
        /// rewritten file, where BepInEx writes these orphaned values back.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.Select(e => e.Definition.Section).Distinct())
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries)
                {
                    if (e.Definition.Section != section) continue;
                    text.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
