/*
 * Holds static counters and Stopwatch tick totals for unload passes and idle passes, and logs them
 * converted to milliseconds. The counters are internal fields that callers add to; this class only
 * reads them. Tick is meant to run once per pass and limits Report to once per ReportInterval of
 * real time.
 */
using System.Diagnostics;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // Accumulated timings of the scene passes, logged at most once a minute.
    internal static class SceneTiming
    {
        internal static long UnloadPasses;
        internal static long UnloadPassesNoRemoval;
        internal static long OursTicks, VanillaTicks;
        internal static long OursTicksNoRemoval, VanillaTicksNoRemoval;
        internal static long CollectTicksThisPass;
        /// <summary>
        /// Stopwatch.Frequency is ticks per second. At a frequency of 10,000,000, one tick is
        /// 0.0001 ms.
        /// </summary>
        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;

        internal static long Passes;
        internal static long PredictedIdle;
        internal static long IdlePassTicks;
        internal static long OverheadTicks;

        private const float ReportInterval = 60f;
        /// <summary>
        /// This starts at zero, so the first Tick after any activity reports at once.
        /// </summary>
        private static float _nextReport;
        private static long _reportedUnload, _reportedPasses;

        // Called once per CreateDestroyObjects pass: logs the accumulated numbers at most
        // once a minute, and only if something happened since the last report.
        internal static void Tick()
        {
            // Only UnloadPasses and Passes are compared, so changes to the tick totals alone do
            // not trigger a report.
            if (Time.realtimeSinceStartup < _nextReport
                || (UnloadPasses == _reportedUnload && Passes == _reportedPasses)) return;
            _nextReport = Time.realtimeSinceStartup + ReportInterval;
            _reportedUnload = UnloadPasses;
            _reportedPasses = Passes;
            Report();
        }

        internal static void Report()
        {
            SteadyFramePlugin.Log.LogWarning(
                $"[timing] unload: {UnloadPasses} passes, index {OursTicks * TicksToMs:F1} ms "
                + $"vs vanilla {VanillaTicks * TicksToMs:F1} ms; "
                + $"of which {UnloadPassesNoRemoval} passes removing nothing: index {OursTicksNoRemoval * TicksToMs:F1} ms "
                + $"vs vanilla {VanillaTicksNoRemoval * TicksToMs:F1} ms");
            // Net is the idle time saved minus the cost of predicting it. A negative value means
            // the check costs more than it saves.
            SteadyFramePlugin.Log.LogWarning(
                $"[timing] idle pass: {Passes} passes, {PredictedIdle} predicted idle costing "
                + $"{IdlePassTicks * TicksToMs:F1} ms "
                + $"(saved by skipping); check overhead {OverheadTicks * TicksToMs:F1} ms; "
                + $"net {(IdlePassTicks - OverheadTicks) * TicksToMs:F1} ms");
        }
    }
}
