/*
 * Measures how long the terrain builder takes to make nine far-off zones ready, alternating
 * between a vanilla-wait and a no-wait mode through TerrainPriority.BenchVanilla. Tick is meant to
 * be called every frame. It waits 20 s after the player and the needed systems first appear, then
 * runs twelve blocks with a 3 s gap after each finished block. Each block polls IsTerrainReady
 * until every zone is ready or 30 s pass. At the end it logs the per-mode medians of block time
 * and mean frame time, then quits the application.
 */
using System.Collections.Generic;
using System.Diagnostics;
using SteadyFrame.Terrain;
using UnityEngine;

namespace SteadyFrame.Diagnostics;

internal static class BuilderBench
{
    /// <summary>
    /// Read once when the type initialises, and only the exact value "1" turns the bench on.
    /// </summary>
    internal static readonly bool Enabled =
        System.Environment.GetEnvironmentVariable("STEADY_CHECK_BUILDER_BENCH") == "1";
    private const int Blocks = 12;

    // Balanced vanilla, no-wait, no-wait, vanilla order rather than six pure blocks
    // per mode, so drift over the run applies equally to both modes.
    private static readonly bool[] VanillaAt =
        { true, false, false, true, true, false, false, true, true, false, false, true };
    /// <summary>
    /// Stays negative until the first tick that finds the player and all systems present, which
    /// starts the 20 s warm-up.
    /// </summary>
    private static float _seenAt = -1f;
    /// <summary>
    /// Starts at -1 and is raised just before each block begins, so it equals Blocks once all
    /// twelve have run and Tick does nothing further.
    /// </summary>
    private static int _block = -1;
    private static readonly List<Vector3> _pending = new List<Vector3>();
    private static readonly Stopwatch _clock = new Stopwatch();
    /// <summary>
    /// Index 0 collects vanilla-wait results and index 1 no-wait results, matching the mode chosen
    /// from VanillaAt.
    /// </summary>
    private static readonly List<double>[] _results =
        { new List<double>(), new List<double>() };
    private static readonly List<double>[] _frameResults =
        { new List<double>(), new List<double>() };
    private static double _frameMs;
    private static int _frames;
    /// <summary>
    /// Earliest realtime at which the next block may start.
    /// </summary>
    private static float _nextAt;

    public static void Tick()
    {
        if (!Enabled || _block >= Blocks)
            return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting() || HeightmapBuilder.instance == null ||
            WorldGenerator.instance == null || ZoneSystem.instance == null ||
            ZoneSystem.instance.m_zonePrefab == null)
            return;

        if (_seenAt < 0f)
        {
            _seenAt = Time.realtimeSinceStartup;
            _nextAt = _seenAt + 20f;
            return;
        }

        // True only while a block is in flight, because the list empties when every zone is ready
        // or when the timeout clears it.
        if (_block >= 0 && _pending.Count > 0)
        {
            _frameMs += Time.unscaledDeltaTime * 1000.0;
            _frames++;
            var heightmap = ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>();
            // Iterates backward so RemoveAt does not shift an unchecked entry into the slot just
            // visited.
            for (var i = _pending.Count - 1; i >= 0; i--)
                if (HeightmapBuilder.instance.IsTerrainReady(
                    _pending[i], heightmap.m_width, heightmap.m_scale, heightmap.IsDistantLod,
                    WorldGenerator.instance))
                    _pending.RemoveAt(i);
            if (_pending.Count > 0)
            {
                // A timed-out block is cleared without recording a result. _nextAt is not moved in
                // that case, so the next block starts on the following tick with no 3 s pause.
                if (_clock.Elapsed.TotalSeconds > 30)
                {
                    SteadyFramePlugin.Log.LogError($"[bench] builder block {_block} did not finish in 30 s; {_pending.Count} zones left");
                    _pending.Clear();
                }
                return;
            }

            var mode = VanillaAt[_block] ? 0 : 1;
            var ms = _clock.Elapsed.TotalMilliseconds;
            // This is the mean frame time over the ticks polled during the block, or 0 if none
            // were polled.
            var frame = _frames > 0 ? _frameMs / _frames : 0;
            _results[mode].Add(ms);
            _frameResults[mode].Add(frame);
            SteadyFramePlugin.Log.LogWarning($"[bench] builder block {_block} {(mode == 0 ? "vanilla wait" : "no wait")}: 9 zones in {ms:0} ms, frame {frame:0.0} ms");
            _nextAt = Time.realtimeSinceStartup + 3f;
        }

        if (Time.realtimeSinceStartup < _nextAt)
            return;
        _block++;
        // After the last block, the normal mode is restored before the medians are logged and the
        // game quits.
        if (_block >= Blocks)
        {
            TerrainPriority.BenchVanilla = false;
            SteadyFramePlugin.Log.LogWarning(
                $"[bench] builder median: vanilla wait {Median(_results[0]):0} ms (frame " +
                $"{Median(_frameResults[0]):0.0}), no wait {Median(_results[1]):0} ms (frame " +
                $"{Median(_frameResults[1]):0.0}) over {_results[0].Count}+{_results[1].Count} blocks");
            Application.Quit();
            return;
        }
        TerrainPriority.BenchVanilla = VanillaAt[_block];

        var origin = player.transform.position;
        // Shifts 3000 units along x toward the other side of zero, so a player at x = 1200 gives
        // -1800 and the zones lie away from the player.
        var fromX = origin.x > 0 ? origin.x - 3000 : origin.x + 3000;
        // z advances 700 per block, from -3500 for block 0 to 4200 for block 11, so each block
        // uses a different row of zones.
        var zone = ZoneSystem.GetZone(new Vector3(fromX, 0f, -3500f + _block * 700f));
        _pending.Clear();
        // Queues the centres of the chosen zone and its eight neighbours, which is the nine zones
        // the log line reports.
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                _pending.Add(ZoneSystem.GetZonePos(new Vector2s(zone.x + dx, zone.y + dy)));
        _frameMs = 0;
        _frames = 0;
        _clock.Restart();
    }

    /// <summary>
    /// Works on a copy so the recorded lists keep their order. With six values it averages the
    /// third and fourth sorted entries, and an empty list gives 0.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
            return 0;
        var sorted = new List<double>(values);
        sorted.Sort();
        var n = sorted.Count;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
    }
}
