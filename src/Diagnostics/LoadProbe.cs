/*
 * Tick runs every frame and steps a phase machine: Idle, then During from a load start to its
 * finish, then After for FrameWindow seconds, then Report logs everything and returns to Idle.
 * Hook methods called by other code read _phase once and add into the two-slot arrays at that
 * index, doing nothing while Idle. Built is the only hook that uses Interlocked and a lock. Costs
 * are stored in Stopwatch ticks and converted with TicksToMs only when reported. Begin zeroes
 * every counter and sets the phase last, so hooks count only into cleared slots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using SteadyFrame.SceneStreaming;
using SteadyFrame.Terrain;
using SteadyFrame.Transitions;
using SteadyFrame.Transitions.ObjectLoading;
using SteadyFrame.Transitions.ZoneLoading;
using UnityEngine;

namespace SteadyFrame.Diagnostics;

/// <summary>
/// Measures what fills a load: when the target's terrain and area become ready, the
/// builder thread's and the main thread's work per phase, and frame times during the
/// load and for a few seconds after it.
///
/// Gated on -fastloading-probe and inert otherwise. Logs per phase and never per frame.
/// </summary>
internal static class LoadProbe
{
    internal static readonly bool Enabled =
        Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fastloading-probe") >= 0;

    /// <summary>
    /// During and After index every two-slot array. Idle is never used as an index, because each
    /// hook returns on Idle first.
    /// </summary>
    private const int During = 0;
    private const int After = 1;
    private const int Idle = -1;
    /// <summary>
    /// Length of the after-load frame sampling window, in seconds.
    /// </summary>
    private const float FrameWindow = 5f;

    // Written on the main thread and read, compared and bumped on the builder thread and
    // the prefetch tasks. A racy read mislabels one sample, which no total here depends on.
    private static volatile int _phase = Idle;
    /// <summary>
    /// Stopwatch timestamp taken in Begin, which every elapsed-time figure is measured from.
    /// </summary>
    private static long _startedAt;
    /// <summary>
    /// -1 means the milestone has not been reached yet. SampleTimeline sets it once and Report
    /// prints "never" if it stays negative.
    /// </summary>
    private static double _zoneReadyMs = -1;
    private static double _areaReadyMs = -1;
    private static double _totalMs;
    private static int _peakQueue;
    private static int _peakInstances;
    /// <summary>
    /// Largest SpawnBudget.LastLoadingLimit seen in Created. Report treats any value over 100 as a
    /// raised cap.
    /// </summary>
    private static int _peakCap;

    // The target's 3x3 against the active area, counted when a load begins.
    private static Vector2s _gateZone;
    /// <summary>
    /// ZDOs found within a sector distance of 1 around the target zone, compared with _areaZdos,
    /// counted over the synced simulation distance.
    /// </summary>
    private static int _gateZdos;
    private static int _areaZdos;

    /// <summary>
    /// Summed in Built with Interlocked.Add and read back with Interlocked.Read in ReportWork.
    /// </summary>
    private static readonly long[] _buildTicks = new long[2];
    private static readonly long[] _repeatTicks = new long[2];
    private static readonly int[] _buildCount = new int[2];
    private static readonly int[] _buildDistant = new int[2];
    private static readonly int[] _buildRepeat = new int[2];

    // Zones the builder has already finished, so repeat builds can be counted. Keyed on
    // centre x, z and whether the distant pass ran.
    private static readonly HashSet<long> _builtZones = new HashSet<long>();
    /// <summary>
    /// Guards _builtZones, since Built adds to it from the builder thread while Begin clears it
    /// from the main thread.
    /// </summary>
    private static readonly object _builtLock = new object();
    private static readonly long[] _spawnTicks = new long[2];
    private static readonly int[] _spawnOk = new int[2];
    private static readonly int[] _spawnBlocked = new int[2];
    private static readonly long[] _regenTicks = new long[2];
    private static readonly int[] _regenCount = new int[2];
    private static readonly long[] _regenLodTicks = new long[2];
    private static readonly int[] _regenLodCount = new int[2];
    private static readonly long[] _colliderTicks = new long[2];
    private static readonly int[] _colliderCount = new int[2];

    // Objects created on the main thread, per pass of the queue.
    private static readonly long[] _objectTicks = new long[2];
    private static readonly int[] _objectCount = new int[2];
    private static readonly int[] _objectCalls = new int[2];
    private static readonly int[] _objectPeak = new int[2];

    // Creation and removal timed apart.
    private static readonly long[] _createTicks = new long[2];
    private static readonly long[] _removeTicks = new long[2];
    private static readonly int[] _removed = new int[2];

    // Which sectors each arriving object was placed in, against the gate.
    private static readonly int[] _createdInGate = new int[2];
    private static readonly int[] _createdOutside = new int[2];
    /// <summary>
    /// Reused buffer for both FindSectorObjects calls, emptied before and after each count.
    /// </summary>
    private static readonly List<ZDO> _scratch = new List<ZDO>();

    // Whole-frame deltas, kept for the window after load and for the load itself.
    private static readonly List<float> _framesDuring = new List<float>(1024);
    private static readonly List<float> _framesAfter = new List<float>(1024);

    // Other named main-thread costs, summed per phase.
    private static readonly Dictionary<string, long>[] _extra =
        { new Dictionary<string, long>(), new Dictionary<string, long>() };
    private static readonly Dictionary<string, int>[] _extraCalls =
        { new Dictionary<string, int>(), new Dictionary<string, int>() };

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; at a 10 MHz frequency one tick is 0.0001 ms.
    /// </summary>
    private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
    private static float _sampleUntil;

    private static long Now => Stopwatch.GetTimestamp();
    private static double MsSince(long from) => (Now - from) * TicksToMs;

    public static void Tick()
    {
        // With the probe off, any phase in progress is dropped along with the frames gathered so
        // far.
        if (!Enabled)
        {
            if (_phase != Idle) ResetAll();
            return;
        }

        // A load that begins before ours finishes is reported against what ran so
        // far rather than dropped.
        if (LoadMode.JustStarted && _phase == After) Report();
        // Runs after the Report above, so the previous load is logged before Begin zeroes its
        // counters.
        if (LoadMode.JustStarted) Begin();

        if (_phase == During)
        {
            _framesDuring.Add(Time.unscaledDeltaTime * 1000f);
            SampleTimeline();
        }

        // Moves from During to After and returns, so the frame on which the load finishes is not
        // also counted as an after-load frame.
        if (LoadMode.JustFinished && _phase == During)
        {
            _totalMs = MsSince(_startedAt);
            _phase = After;
            _framesAfter.Clear();
            _sampleUntil = Time.unscaledTime + FrameWindow;
            return;
        }

        if (_phase != After) return;
        _framesAfter.Add(Time.unscaledDeltaTime * 1000f);
        // Report sets the phase back to Idle, so each load is reported once.
        if (Time.unscaledTime >= _sampleUntil) Report();
    }

    private static void Begin()
    {
        _startedAt = Now;
        _zoneReadyMs = _areaReadyMs = -1;
        _totalMs = 0;
        _peakQueue = 0;
        _framesDuring.Clear();
        _framesAfter.Clear();
        for (var i = 0; i < 2; i++)
        {
            // The builder-thread counters are zeroed with Interlocked, the same way Built updates
            // them.
            Interlocked.Exchange(ref _buildTicks[i], 0);
            Interlocked.Exchange(ref _repeatTicks[i], 0);
            Interlocked.Exchange(ref _buildCount[i], 0);
            Interlocked.Exchange(ref _buildDistant[i], 0);
            Interlocked.Exchange(ref _buildRepeat[i], 0);
            _spawnTicks[i] = _regenTicks[i] = _regenLodTicks[i] = _colliderTicks[i] = 0;
            _spawnOk[i] = _spawnBlocked[i] = _regenCount[i] = _regenLodCount[i] = _colliderCount[i] = 0;
            _objectTicks[i] = _createTicks[i] = _removeTicks[i] = 0;
            _objectCount[i] = _objectCalls[i] = _objectPeak[i] = _removed[i] = 0;
            _createdInGate[i] = _createdOutside[i] = 0;
            _extra[i].Clear();
            _extraCalls[i].Clear();
        }
        _peakInstances = _peakCap = 0;
        // A repeat is a zone built twice within this load.
        lock (_builtLock) _builtZones.Clear();
        TerrainRebuild.ResetRun();
        CountZdos();
        // The phase is set last, so hooks start counting only after every counter has been zeroed.
        _phase = During;
    }

    private static void CountZdos()
    {
        _gateZdos = _areaZdos = 0;
        _gateZone = default;
        // Without ZDOMan or ZNet both counts stay 0, and Report's gate percentage falls back to 0.
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        _gateZone = ZoneSystem.GetZone(LoadMode.Target);
        _scratch.Clear();
        ZDOMan.instance.FindSectorObjects(_gateZone, new SimulationDistance(1, 0, false), _scratch, null);
        _gateZdos = _scratch.Count;
        _scratch.Clear();
        ZDOMan.instance.FindSectorObjects(_gateZone, ZNet.instance.GetSyncedSimulationDistance(), _scratch, null);
        _areaZdos = _scratch.Count;
        _scratch.Clear();
    }

    /// <summary>
    /// Which side of the gate a new object's sector fell, read off ZDOMan's own
    /// sector index rather than a re-derived position.
    /// </summary>
    public static void ObjectCreated(ZDO zdo)
    {
        // Reads _phase once, so the Idle check and the array index use the same value even if the
        // main thread changes the phase meanwhile.
        var phase = _phase;
        if (!Enabled || phase == Idle || zdo == null) return;
        var sector = zdo.GetSector();
        // A sector is inside the gate when it is within 1 of the gate zone on both axes. With the
        // gate at (5,5), sector (6,4) is inside and (7,5) is outside.
        if (Math.Abs(sector.x - _gateZone.x) <= 1 && Math.Abs(sector.y - _gateZone.y) <= 1)
            _createdInGate[phase]++;
        else
            _createdOutside[phase]++;
    }

    private static void SampleTimeline()
    {
        var target = LoadMode.Target;
        // Each milestone is captured on the first sampled frame where it holds, so it is accurate
        // only to one frame.
        if (_zoneReadyMs < 0 && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(target))
            _zoneReadyMs = MsSince(_startedAt);
        if (_areaReadyMs < 0 && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target))
            _areaReadyMs = MsSince(_startedAt);
        // The queue peak is tracked only during the load, which is why ReportWork prints it for
        // During alone.
        var depth = TerrainPriority.QueueDepth;
        if (depth > _peakQueue)
            _peakQueue = depth;
    }

    /// <summary>
    /// The builder thread's share.
    /// </summary>
    public static void Built(Vector3 center, bool distantLod, long ticks)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        // Packs x shifted 21 bits, XORed with z; a centre of (64, 128) gives (64 << 21) ^ 128.
        // Inverting the key for the distant pass keeps the two passes of one zone apart.
        var key = ((long)Math.Round(center.x) << 21) ^ (long)Math.Round(center.z);
        if (distantLod) key = ~key;
        bool repeat;
        lock (_builtLock)
            repeat = !_builtZones.Add(key);
        Interlocked.Add(ref _buildTicks[phase], ticks);
        Interlocked.Increment(ref _buildCount[phase]);
        if (distantLod) Interlocked.Increment(ref _buildDistant[phase]);
        // A repeat counts in the overall totals and again in the repeat subtotal.
        if (!repeat) return;
        Interlocked.Increment(ref _buildRepeat[phase]);
        Interlocked.Add(ref _repeatTicks[phase], ticks);
    }

    /// <summary>
    /// The main thread's share.
    /// </summary>
    public static void Spawned(bool created, long ticks)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        _spawnTicks[phase] += ticks;
        if (created) _spawnOk[phase]++;
        else _spawnBlocked[phase]++;
    }

    public static void Regenerated(long ticks, bool distantLod)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        _regenTicks[phase] += ticks;
        _regenCount[phase]++;
        if (!distantLod) return;
        _regenLodTicks[phase] += ticks;
        _regenLodCount[phase]++;
    }

    public static void ColliderRebuilt(long ticks)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        _colliderTicks[phase] += ticks;
        _colliderCount[phase]++;
    }

    /// <summary>
    /// Objects created this frame and their cost, one whole pass of the queue.
    /// </summary>
    public static void ObjectsCreated(int count, double ms)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        // Back to ticks so one unit runs through the rest of the replay.
        _objectTicks[phase] += (long)(ms / TicksToMs);
        _objectCount[phase] += count;
        _objectCalls[phase]++;
        if (count > _objectPeak[phase]) _objectPeak[phase] = count;
    }

    public static void Created(long ticks, int live)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        _createTicks[phase] += ticks;
        if (live > _peakInstances) _peakInstances = live;
        // Records the spawn limit current at each creation, so _peakCap holds the highest limit
        // seen during the load and its aftermath.
        if (SpawnBudget.LastLoadingLimit > _peakCap) _peakCap = SpawnBudget.LastLoadingLimit;
    }

    public static void Removed(long ticks, int gone)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        _removeTicks[phase] += ticks;
        _removed[phase] += gone;
    }

    /// <summary>
    /// A named main-thread cost outside the paths above, summed per phase with its
    /// call count.
    /// </summary>
    public static void Extra(string name, long ticks)
    {
        var phase = _phase;
        if (!Enabled || phase == Idle) return;
        // The value is in ticks; ReportExtra converts it to ms.
        _extra[phase].TryGetValue(name, out var summed);
        // Both dictionaries start a name at zero on first use, so the first call stores its ticks
        // and a count of 1.
        _extra[phase][name] = summed + ticks;
        _extraCalls[phase].TryGetValue(name, out var seen);
        _extraCalls[phase][name] = seen + 1;
    }

    private static void ReportExtra(string label, int phase)
    {
        if (_extra[phase].Count == 0) return;
        var text = new StringBuilder("[probe] ").Append(label).Append(" suspects:");
        foreach (var pair in _extra[phase])
        {
            _extraCalls[phase].TryGetValue(pair.Key, out var calls);
            // Each entry prints as name, total ms and call count, for example "foo 12.3ms x4".
            text.Append(' ').Append(pair.Key).Append(' ').Append((pair.Value * TicksToMs).ToString("0.0"))
                .Append("ms x").Append(calls);
        }
        SteadyFramePlugin.Log.LogWarning(text.ToString());
    }

    private static void Report()
    {
        // Set to Idle first, so hooks that fire while the report is being written stop adding to
        // the counters.
        _phase = Idle;
        var terrainReady = _zoneReadyMs < 0 ? "never" : (_zoneReadyMs / 1000).ToString("0.00") + "s";
        var areaReady = _areaReadyMs < 0 ? "never" : (_areaReadyMs / 1000).ToString("0.00") + "s";
        // Shows "not patched" when SpawnBudget.LimitApplied is false, and "vanilla" when the peak
        // cap was 100 or lower.
        var cap = !SpawnBudget.LimitApplied ? "not patched"
            : _peakCap > 100 ? _peakCap.ToString() : "vanilla";
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] teleport {(_totalMs / 1000):0.00}s | terrain-ready {terrainReady} | area-ready {areaReady} | spawn cap {cap} | " +
            $"arrival {ArrivalFloor.LastRelease} after {ArrivalFloor.LastHeld:0.00}s, host confirms {PortalInterest.ServerConfirms}");
        // Integer percentage, 0 when no ZDOs were counted in the active area.
        var pct = _areaZdos > 0 ? _gateZdos * 100 / _areaZdos : 0;
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] gate: 3x3 holds {_gateZdos} zdos of {_areaZdos} in the active area ({pct}%); " +
            $"created during {_createdInGate[During]} in gate, {_createdOutside[During]} outside; " +
            $"after {_createdInGate[After]} in gate, {_createdOutside[After]} outside; " +
            $"{ViewPriority.Deferred} nature weights deferred since launch");
        ReportWork("during", During);
        ReportExtra("during", During);
        ReportWork("after", After);
        ReportExtra("after", After);
        ReportFrames("during", _framesDuring);
        ReportFrames("after", _framesAfter);
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] since launch: {TerrainPriority.Requested} terrain requests, {TerrainPriority.Promoted} promoted, " +
            $"{ZoneRush.ZonesCreated} zones rushed, {PortalWarm.Warms} destinations warmed, " +
            $"{TerrainPriority.Harvested} warmed zones kept, prefetch {PortalInterest.Served} peers / {PortalInterest.Queued} zdos; " +
            $"terrain cache {TerrainCache.Hits} hits / {TerrainCache.Misses} misses, {TerrainCache.Count} zones held; " +
            $"rebuilds {TerrainRebuild.Deferred} deferred, {TerrainRebuild.Flushed} flushed " +
            $"(this run: {TerrainRebuild.AllowedNow} allowed, {TerrainRebuild.DeferredNow} deferred); " +
            $"ghost zones held {GhostZones.Held}, range narrowed {LoadRange.Narrowed}, near-jump skips {LoadRange.Skipped}; " +
            $"arrival {ArrivalFloor.Holds} floor holds, {ArrivalGround.Lifts} ground lifts; " +
            $"vcp terrain: active {VcpTerrain.Active}, priority lists {VcpTerrain.PrioritySets}, builds kept {VcpTerrain.Kept}, " +
            $"handed back {VcpTerrain.Submitted}, ghost pauses {VcpTerrain.GhostPauses}");
    }

    private static void ReportWork(string label, int phase)
    {
        var buildMs = Interlocked.Read(ref _buildTicks[phase]) * TicksToMs;
        var repeatMs = Interlocked.Read(ref _repeatTicks[phase]) * TicksToMs;
        var builds = _buildCount[phase];
        var peak = phase == During ? $", peak queue {_peakQueue}" : "";
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] {label} builder: {builds} builds ({_buildDistant[phase]} distant lod), {buildMs:0.0}ms, " +
            $"{(builds > 0 ? buildMs / builds : 0):0.0}ms each, {_buildRepeat[phase]} repeats worth {repeatMs:0.0}ms{peak}");
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] {label} main: spawnZone {(_spawnTicks[phase] * TicksToMs):0.0}ms ({_spawnOk[phase]} created, {_spawnBlocked[phase]} blocked), " +
            $"regenerate {(_regenTicks[phase] * TicksToMs):0.0}ms x{_regenCount[phase]} " +
            $"(lod {(_regenLodTicks[phase] * TicksToMs):0.0}ms x{_regenLodCount[phase]}, collider {(_colliderTicks[phase] * TicksToMs):0.0}ms x{_colliderCount[phase]}), " +
            $"objects {(_objectTicks[phase] * TicksToMs):0.0}ms x{_objectCount[phase]} " +
            $"in {_objectCalls[phase]} passes, peak {_objectPeak[phase]}/pass");
        var peakLive = phase == During ? $", peak live {_peakInstances}" : "";
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] {label} split: create {(_createTicks[phase] * TicksToMs):0.0}ms, " +
            $"remove {(_removeTicks[phase] * TicksToMs):0.0}ms destroying {_removed[phase]}{peakLive}");
    }

    private static void ReportFrames(string label, List<float> frames)
    {
        if (frames.Count == 0)
        {
            SteadyFramePlugin.Log.LogWarning($"[probe] {label} frames: no samples");
            return;
        }
        // Sorts in place, so the slowest frames end up at the tail for the worst value and the 1%
        // low. The lists are cleared again by Begin.
        frames.Sort();
        double total = 0;
        foreach (var f in frames) total += f;
        var worst = frames[frames.Count - 1];
        var avg = total / frames.Count;
        // Averages the slowest 1% of frames, with at least one frame used; 450 samples give n = 4,
        // the mean of the four slowest.
        var n = Mathf.Max(1, frames.Count / 100);
        double low = 0;
        for (var i = frames.Count - n; i < frames.Count; i++) low += frames[i];
        var lowMs = low / n;
        var over33 = 0;
        var over100 = 0;
        foreach (var f in frames)
        {
            if (f > 33f) over33++;
            if (f > 100f) over100++;
        }
        SteadyFramePlugin.Log.LogWarning(
            $"[probe] {label} frames: {frames.Count} samples, avg {avg:0.0}ms, " +
            $"1% low {lowMs:0.0}ms ({(1000.0 / Math.Max(0.001, lowMs)):0} fps), worst {worst:0.0}ms, " +
            $">33ms x{over33}, >100ms x{over100}");
    }

    private static void ResetAll()
    {
        // Only the phase and the frame lists are reset here. The other counters stay until the
        // next Begin zeroes them.
        _phase = Idle;
        _framesDuring.Clear();
        _framesAfter.Clear();
    }
}
