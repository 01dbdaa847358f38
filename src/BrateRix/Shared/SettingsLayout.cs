using System.Collections.Generic;
using BepInEx.Configuration;
using SteadyFrame.Core;

namespace BrateRix.Shared;

// Where each setting is listed by a configuration manager. A key is "section/name"; a module toggle
// is listed under "modules section/its own section", whose name ends in " - " and the toggle's name.
internal sealed class SettingsLayout {
    // Heading, subheading, the module key the group goes with, and the keys listed, in order.
    internal (string, string, string, string[])[] Categories;
    // Keys that take effect after a restart.
    internal HashSet<string> Restart;
    // Keys kept per machine.
    internal readonly HashSet<string> Machine = new HashSet<string>();

    // Binds the entry in the file. The configuration manager lists the higher Order first, so the
    // first key of the categories gets the highest; a key they do not list keeps no Order.
    internal ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T value, ConfigDescription description) {
        var keys = new List<string>();
        foreach (var category in Categories) keys.AddRange(category.Item4);
        var at = keys.FindIndex(k => k == section + "/" + key || k.StartsWith(section + "/") && k.EndsWith(" - " + key));
        return cfg.Bind(section, key, value, at < 0 ? description : new ConfigDescription(description.Description,
            description.AcceptableValues, new ConfigurationManagerAttributes { Order = keys.Count - at }));
    }
}
