/*
 * Runs once as a coroutine after Pending turns true. A census of ZNetScene's instance table,
 * grouped by ZDO prefab hash, ranks prefabs by live count and is logged before the top prefab is
 * chosen. The three timed passes all parent their copies to one inactive host. Warm pays one-time
 * creation costs before any timing starts. After each pass, Clear destroys the copies and a frame
 * is yielded so cleanup does not fall inside the next measurement.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Diagnostics;

/// <summary>
/// Counts the networked objects the loaded world holds, then times creating copies of
/// the most common prefab three ways: a plain loop, InstantiateAsync forced to finish
/// at once, and InstantiateAsync spread across frames. The copies go under an inactive
/// host, so their Awake does not run.
///
/// Inert unless -fastloading-bench is on the command line.
/// </summary>
internal static class InstantiateBench
{
    private const int WarmUp = 64;
    private const int Count = 1000;
    /// <summary>
    /// Reflection handle on ZNetScene's m_instances field. When it resolves to null, Census returns
    /// an empty list and Run logs that nothing was loaded.
    /// </summary>
    private static readonly FieldInfo Instances =
        AccessTools.Field(typeof(ZNetScene), "m_instances");
    private static readonly bool Enabled =
        System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fastloading-bench") >= 0;
    /// <summary>
    /// Set at the very start of Run, so Pending turns false and the bench runs at most once per
    /// session.
    /// </summary>
    private static bool _done;

    /// <summary>
    /// Becomes true 20 s after the level loaded, and only while a local player and ZNetScene exist.
    /// </summary>
    public static bool Pending =>
        Enabled && !_done && Player.m_localPlayer != null && ZNetScene.instance != null &&
        Time.timeSinceLevelLoad > 20f;

    public static IEnumerator Run()
    {
        _done = true;
        var ranked = Census(out var total);
        if (ranked.Count == 0)
        {
            SteadyFramePlugin.Log.LogWarning("[bench] nothing loaded to measure");
            yield break;
        }
        ReportCensus(ranked, total);
        PrefabSurvey.Report(ranked, 20);
        var prefab = ranked[0].Key;
        var live = ranked[0].Value;
        var count = Count;
        var host = new GameObject("SteadyFrameBench");
        // The host is deactivated before any copy is parented to it, so every copy is created
        // under an inactive parent.
        host.SetActive(false);
        var parent = host.transform;
        SteadyFramePlugin.Log.LogWarning(
            $"[bench] prefab {prefab.name} ({live} live instances), {count} copies, Awake suppressed");
        // Creates and destroys WarmUp copies untimed, so one-time first-creation costs do not
        // count against the sync loop.
        Warm(prefab, parent);
        yield return null;
        var clock = Stopwatch.StartNew();

        for (var i = 0; i < count; i++)
            Object.Instantiate(prefab, parent);
        var sync = clock.Elapsed.TotalMilliseconds;
        Clear(parent);
        yield return null;

        clock.Restart();
        // WaitForCompletion blocks until all copies exist, so this time covers the whole batch
        // within one frame.
        Object.InstantiateAsync(prefab, count, parent).WaitForCompletion();
        var blocked = clock.Elapsed.TotalMilliseconds;
        Clear(parent);
        yield return null;

        clock.Restart();
        var spread = Object.InstantiateAsync(prefab, count, parent);
        var frames = 0;
        // Polled once per frame, so the wall time also includes every frame's other work. It
        // measures elapsed time rather than pure creation cost.
        while (!spread.isDone)
        {
            frames++;
            yield return null;
        }
        var wall = clock.Elapsed.TotalMilliseconds;
        Clear(parent);
        Object.Destroy(host);

        SteadyFramePlugin.Log.LogWarning($"[bench] sync loop: {sync:0.0}ms total, {(sync / count):0.000}ms each");
        SteadyFramePlugin.Log.LogWarning(
            $"[bench] async + WaitForCompletion: {blocked:0.0}ms total, {(blocked / count):0.000}ms each, " +
            $"{(blocked > 0 ? sync / blocked : 0):0.00}x versus the loop");
        SteadyFramePlugin.Log.LogWarning(
            $"[bench] async across frames: {wall:0.0}ms wall over {frames} frames, " +
            $"{(wall / count):0.000}ms each");
    }

    private static void Warm(GameObject prefab, Transform parent)
    {
        for (var i = 0; i < WarmUp; i++)
            Object.Instantiate(prefab, parent);
        Clear(parent);
    }

    private static void Clear(Transform parent)
    {
        // Walks backward so the remaining children keep valid indices. DestroyImmediate empties
        // the host now rather than at the end of the frame.
        for (var i = parent.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(parent.GetChild(i).gameObject);
    }

    private static List<KeyValuePair<GameObject, int>> Census(out int total)
    {
        total = 0;
        var result = new List<KeyValuePair<GameObject, int>>();
        if (Instances == null || ZNetScene.instance == null)
            return result;
        // Entries that are not a ZNetView, or have no ZDO, are skipped and do not count toward
        // total.
        if (!(Instances.GetValue(ZNetScene.instance) is IDictionary instances))
            return result;
        var counts = new Dictionary<int, int>();
        foreach (var value in instances.Values)
        {
            var view = value as ZNetView;
            var zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) continue;
            var hash = zdo.GetPrefab();
            counts.TryGetValue(hash, out var seen);
            counts[hash] = seen + 1;
            total++;
        }
        foreach (var pair in counts)
        {
            // Hashes with no registered prefab are left out of the ranking but stay in total.
            var prefab = ZNetScene.instance.GetPrefab(pair.Key);
            if (prefab != null)
                result.Add(new KeyValuePair<GameObject, int>(prefab, pair.Value));
        }
        // Sorts in descending order of count, so ranked[0] is the most common prefab and the one
        // Run copies.
        result.Sort((a, b) => b.Value.CompareTo(a.Value));
        return result;
    }

    private static void ReportCensus(List<KeyValuePair<GameObject, int>> ranked, int total)
    {
        var pieces = 0;
        foreach (var pair in ranked)
            if (pair.Key.GetComponent<Piece>() != null)
                pieces += pair.Value;
        // Integer percentage truncated toward zero, so 37 pieces of 120 objects reports 30%.
        var pct = total > 0 ? pieces * 100 / total : 0;
        SteadyFramePlugin.Log.LogWarning(
            $"[bench] loaded: {total} objects of {ranked.Count} kinds; {pieces} are built pieces ({pct}%)");
        var top = new StringBuilder("[bench] top:");
        for (var i = 0; i < ranked.Count && i < 15; i++)
            top.Append(' ').Append(ranked[i].Key.name).Append('=').Append(ranked[i].Value);
        SteadyFramePlugin.Log.LogWarning(top.ToString());
    }
}
