using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using SteadyFrame.Example;
using Xunit;
using Logger = BepInEx.Logging.Logger;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteadyFrame.Tests
{
    // Every test class joins this collection: [Collection(PluginCollection.Name)].
    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "Plugin";
    }

    // The plug-in loaded once per test process, exactly as the start example loads it, into a temp
    // BepInEx folder; every log line is kept.
    public sealed class PluginFixture : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("steadyframe-").FullName;

        public MemoryLog Log { get; } = new MemoryLog();

        public Loader Loader { get; }

        // What was logged while the plug-in was loaded and started and the world made.
        public List<string> BootLog { get; }

        public PluginFixture()
        {
            Logger.Listeners.Add(Log);
            Loader = Program.Boot(Root);
            BootLog = Log.Since(0);
        }

        // Switches a hidden verification check on or off, as its entry in the config file would.
        internal static void SetVerify(Core.Verification check, bool on) =>
            ((BepInEx.Configuration.ConfigEntry<bool>)typeof(Core.Verification)
                .GetField("_enabled", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(check)).Value = on;

        public void Dispose()
        {
            Loader.Shutdown();
            Directory.Delete(Root, true);
        }
    }

    // Keeps every log line as "[Level:Source] text". Mark() before an action, Since(mark) after it.
    public sealed class MemoryLog : ILogListener
    {
        private readonly List<string> _lines = new List<string>();

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_lines) _lines.Add(eventArgs.ToString());
        }

        public int Mark()
        {
            lock (_lines) return _lines.Count;
        }

        public List<string> Since(int mark)
        {
            lock (_lines) return _lines.Skip(mark).ToList();
        }

        public bool Has(int mark, string part) => Since(mark).Any(l => l.Contains(part));
    }

    // A fresh process of the start example on its own BepInEx folder, for what the plug-in decides once
    // per process (the on/off state, the older add-on, the first-run import, module checks at Start).
    public sealed class FreshRun : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("steadyframe-run-").FullName;

        public string ConfigPath => Path.Combine(Root, "config");

        public FreshRun()
        {
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(Path.Combine(Root, "plugins"));
        }

        public void Config(string file, string text) => File.WriteAllText(Path.Combine(ConfigPath, file), text);

        // A plug-in assembly from the test's folder (Probe.dll) or from a path.
        public void Plugin(string file) =>
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Root, "plugins", Path.GetFileName(file)), true);

        // Runs the example for some frames and returns what it printed.
        public string Run(int frames = 3)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), Root, frames.ToString() })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output + error.Result);
            return output + error.Result;
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
