// Stand-in for BepInEx's Logger: makes log sources and sends their lines to every listener.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        // Lines can come from worker threads; listeners get them one at a time.
        internal static void Write(LogEventArgs line)
        {
            lock (Listeners)
            {
                foreach (var listener in Listeners)
                    listener.LogEvent(line.Source, line);
            }
        }
    }
}
