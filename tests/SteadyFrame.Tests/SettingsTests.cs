/*
 * Tests the settings file that the fixture's plug-in wrote, and the import of the older add-on's
 * settings in fresh runs. P3 finds every config entry field of the live SteadySettings by
 * reflection. It then checks each entry's place in the file, the order given by its
 * ConfigurationManagerAttributes, a hidden verification entry and range clamping, and puts back
 * the values it changed. The P4 tests write the old add-on's file before a run and read the new
 * file and the log after it.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SteadyFrame.Core;
using Xunit;

namespace SteadyFrame.Tests
{
    // Jobs P3 and P4: the settings file and the first-run import of the older add-on's settings.
    [Collection(PluginCollection.Name)]
    public class SettingsTests
    {
        private readonly PluginFixture _plugin;

        public SettingsTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// Seven settings under the old add-on's section names, which are numbered differently from
        /// the new ones; the import carries seven, or six when one fails to parse.
        /// </summary>
        private const string Old = "[1 - General]\nEnabled = true\n[2 - Transitions]\nDungeon fade = 1.5\nTeleport cooldown = 1\n" +
            "Narrow range while loading = false\nDefer distant nature = false\n[3 - Multiplayer]\nEarly object delivery = false\nSend boost = false\n";

        [Fact]
        public void P3_FileHoldsEverySettingInLayoutOrderAndRangesClamp()
        {
            var cfg = SteadyFramePlugin.Cfg;
            var file = File.ReadAllText(Path.Combine(_plugin.Root, "config", "ru.renvitia.steadyframe.cfg"));
            // Reads every public field's value from the live settings object; OfType keeps only
            // config entries.
            var entries = typeof(SteadySettings).GetFields().Select(f => f.GetValue(cfg)).OfType<ConfigEntryBase>().ToList();
            foreach (var e in entries)
            {
                var section = file.IndexOf($"[{e.Definition.Section}]\n");
                // The pattern keeps the index of the next "\n[" unless IndexOf returned -1, in
                // which case the last section runs to the end of the file.
                var next = file.IndexOf("\n[", section) is var n and >= 0 ? n : file.Length;
                // The description line must fall inside the entry's section, and its key = value
                // line must follow it before the next section starts.
                var at = file.IndexOf($"## {e.Description.Description}\n", section);
                Assert.InRange(at, section, next);
                Assert.InRange(file.IndexOf($"\n{e.Definition.Key} = {e.GetSerializedValue()}\n", at), at, next);
            }
            // The range line is the one BepInEx writes for an AcceptableValueRange of 0.1 to 2,
            // with default 0.5.
            Assert.Contains("# Default value: 0.5\n# Acceptable value range: From 0.1 to 2\nTeleport cooldown = 0.5\n", file);
            // Sorting by descending Order must reproduce the layout, sections 1 to 8, key by key.
            Assert.Equal(new[]
            {
                "1 - General/Enabled", "2 - Modules/Transitions", "2 - Modules/Object streaming", "2 - Modules/Terrain",
                "2 - Modules/Structures", "2 - Modules/Grass", "2 - Modules/Housekeeping", "2 - Modules/Reuse collision data",
                "2 - Modules/Mist emission lookups", "3 - Transitions/Dungeon fade", "3 - Transitions/Teleport cooldown",
                "3 - Transitions/Narrow range while loading", "3 - Transitions/Defer distant nature",
                "4 - Multiplayer/Early object delivery", "4 - Multiplayer/Send boost", "5 - Object streaming/Skip idle passes",
                "5 - Object streaming/Unload by zone", "5 - Object streaming/Dungeon spawn budget", "6 - Grass/Rebuild budget",
                "6 - Grass/Draw on the GPU", "6 - Grass/Lean draw pass", "6 - Grass/Reuse grass arrays",
                "8 - Terrain/Keep unchanged ground meshes",
            }, entries.OrderByDescending(e => Attributes(e).Order).Select(e => $"{e.Definition.Section}/{e.Definition.Key}"));

            // Binding an existing section and key returns the plug-in's own entry, so the default
            // true passed here is ignored: the value read is false and the entry is hidden.
            var hidden = _plugin.Loader.Plugins[0].Config.Bind("9 - Verification", "Idle pass", true);
            Assert.False(hidden.Value);
            Assert.False(Attributes(hidden).Browsable);
            Assert.Contains("[9 - Verification]\n", file);

            cfg.PortalDungeonFade.Value = 5f;
            cfg.PortalCooldown.SetSerializedValue("0");
            // Out-of-range writes clamp: 5 becomes the maximum 2, and the serialized "0" becomes
            // the minimum 0.1.
            Assert.Equal((2f, 0.1f), (cfg.PortalDungeonFade.Value, cfg.PortalCooldown.Value));
            // Values written back because the settings object is shared by the collection.
            cfg.PortalDungeonFade.Value = 0f;
            cfg.PortalCooldown.Value = 0.5f;
        }

        [Fact]
        public void P4_FirstRunCarriesOldSettingsOverLaterRunsDoNot()
        {
            using var run = new FreshRun();
            run.Config("ru.renvitia.valheimframebudget.cfg", Old);
            // First run with only the old file present: all seven settings are carried and written
            // into the new file.
            Assert.Contains("Carried 7 settings over from FastLoading.", run.Run());
            var path = Path.Combine(run.ConfigPath, "ru.renvitia.steadyframe.cfg");
            Assert.Contains("\nDungeon fade = 1.5\n", File.ReadAllText(path));
            Assert.Contains("\nSend boost = false\n", File.ReadAllText(path));

            // The second run, with the old file changed, finds the new file already there, so
            // nothing is carried and Dungeon fade keeps 1.5.
            run.Config("ru.renvitia.valheimframebudget.cfg", Old.Replace("1.5", "0.5"));
            Assert.DoesNotContain("Carried", run.Run());
            Assert.Contains("\nDungeon fade = 1.5\n", File.ReadAllText(path));
        }

        [Fact]
        public void P4_BadValueIsLoggedAndSkipped()
        {
            using var run = new FreshRun();
            // "maybe" does not parse as a bool, so only Send boost is skipped: six settings are
            // carried and Send boost keeps its default true.
            run.Config("ru.renvitia.valheimframebudget.cfg", Old.Replace("Send boost = false", "Send boost = maybe"));
            var log = run.Run();
            Assert.Contains("FastLoading setting 'Send boost' not carried over", log);
            Assert.Contains("Carried 6 settings over from FastLoading.", log);
            Assert.Contains("\nSend boost = true\n", File.ReadAllText(Path.Combine(run.ConfigPath, "ru.renvitia.steadyframe.cfg")));
        }

        /// <summary>
        /// Single throws unless the entry's description tags hold exactly one
        /// ConfigurationManagerAttributes.
        /// </summary>
        private static ConfigurationManagerAttributes Attributes(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
    }
}
