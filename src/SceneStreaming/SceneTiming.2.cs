using System.Diagnostics;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // What the scene passes cost on the main thread. The loaded-zone collection
    // has its own figure so that the walk and the work around it are not counted
    // as one.
    internal static class SceneTiming
    {
        internal static long UnloadPasses, UnloadPassesNoRemoval;
        internal static long OursTicks, VanillaTicks;
        internal static long OursTicksNoRemoval, VanillaTicksNoRemoval;
        // Whole-pass idle predictions, recorded by the prefix and completed by
        // the postfix. The saving is PredictedIdle passes cost IdlePassTicks;
        // OverheadTicks is the cost of checking.
        internal static long Passes, PredictedIdle;
        internal static long IdlePassTicks, OverheadTicks, CollectTicksThisPass;
        /// <summary>
        /// Stopwatch ticks to milliseconds; with a frequency of 10,000,000 one tick is 0.0001 ms.
        /// </summary>
        static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

        const float ReportInterval = 60f;
        static float _nextReport;
        static long _reportedUnload, _reportedPasses;

        internal static void Tick()
        {
            // Reports at most once every 60 seconds, and only when either pass count has moved
            // since the last report.
            if (Time.realtimeSinceStartup < _nextReport || (UnloadPasses == _reportedUnload && Passes == _reportedPasses)) return;
            _nextReport = Time.realtimeSinceStartup + ReportInterval;
            _reportedUnload = UnloadPasses;
            _reportedPasses = Passes;
            Report();
        }

        internal static void Report()
        {
            SteadyFramePlugin.Log.LogWarning(
                $"[timing] unload: {UnloadPasses} passes, index {OursTicks * TicksToMs:F1} ms vs vanilla {VanillaTicks * TicksToMs:F1} ms; " +
                $"of which {UnloadPassesNoRemoval} passes removing nothing: index {OursTicksNoRemoval * TicksToMs:F1} ms vs vanilla {VanillaTicksNoRemoval * TicksToMs:F1} ms");
            SteadyFramePlugin.Log.LogWarning(
                $"[timing] idle pass: {Passes} passes, {PredictedIdle} predicted idle costing {IdlePassTicks * TicksToMs:F1} ms " +
                $"(saved by skipping); check overhead {OverheadTicks * TicksToMs:F1} ms; net {(IdlePassTicks - OverheadTicks) * TicksToMs:F1} ms");
        }
    }
}
