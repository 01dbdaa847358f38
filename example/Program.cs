using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace SteadyFrame.Example
{
    // Starts the game on the stand-ins: the loader loads the plug-ins, the first frame starts them, the
    // world is made, frames run, the game closes. Arguments: the BepInEx folder (default: BepInEx beside
    // this program) and the number of frames (default 120).
    public static class Program
    {
        public static Loader Boot(string root)
        {
            var loader = Loader.Start(root);
            StandInLoop.Frame();
            World.Setup();
            return loader;
        }

        public static void Main(string[] args)
        {
            Logger.Listeners.Add(new ConsoleListener());
            var loader = Boot(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
            for (int i = 0, n = args.Length > 1 ? int.Parse(args[1]) : 120; i < n; i++)
                StandInLoop.Frame();
            loader.Shutdown();
        }

        // Prints the log as BepInEx's console does; Unity's own lines are printed by Debug already.
        private sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                if (eventArgs.Source.SourceName != "Unity Log") Console.WriteLine(eventArgs);
            }
        }
    }
}
