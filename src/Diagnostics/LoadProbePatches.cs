/*
 * Times selected game methods with Harmony prefix/postfix pairs and forwards the results to
 * LoadProbe. Each patch class resolves its target by name through AccessTools. It is applied only
 * when LoadProbe.Enabled is true and that method exists, so a missing method drops just that one
 * probe. Prefixes store Stopwatch.GetTimestamp in Harmony's __state, which Harmony passes to the
 * matching postfix for the same call. Postfixes report elapsed raw Stopwatch ticks, not
 * milliseconds, plus extras such as object counts or the original return value.
 */
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.Diagnostics;

[HarmonyPatch]
internal static class Patch_HeightmapBuilder_Build_Probe
{
  /// <summary>
  /// Harmony skips the whole patch class when Prepare returns false; every class below repeats this
  /// check.
  /// </summary>
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(HeightmapBuilder), "Build");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// Harmony binds data to the Build argument of the same name. A null argument records nothing, so
  /// such calls go unreported.
  /// </summary>
  private static void Postfix(HeightmapBuilder.HMBuildData data, long __state)
  {
    if (data != null)
    {
      LoadProbe.Built(data.m_center, data.m_distantLod, Stopwatch.GetTimestamp() - __state);
    }
  }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_CreateObject_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ZNetScene), "CreateObject");
  }

  /// <summary>
  /// Only calls that produced a GameObject are counted; a null result is not reported as a created
  /// object.
  /// </summary>
  private static void Postfix(ZDO zdo, GameObject __result)
  {
    if (__result != null)
    {
      LoadProbe.ObjectCreated(zdo);
    }
  }
}

[HarmonyPatch]
internal static class Patch_WearNTearUpdater_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// Reports elapsed ticks for UpdateWearNTear under the "wearntear" label; the zdoman and clutter
  /// probes below follow the same shape.
  /// </summary>
  private static void Postfix(long __state)
  {
    LoadProbe.Extra("wearntear", Stopwatch.GetTimestamp() - __state);
  }
}

[HarmonyPatch]
internal static class Patch_ZDOMan_Update_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ZDOMan), "Update");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  private static void Postfix(long __state)
  {
    LoadProbe.Extra("zdoman", Stopwatch.GetTimestamp() - __state);
  }
}

[HarmonyPatch]
internal static class Patch_ClutterSystem_Update_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ClutterSystem), "Update");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  private static void Postfix(long __state)
  {
    LoadProbe.Extra("clutter", Stopwatch.GetTimestamp() - __state);
  }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_CreateObjects_Split
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ZNetScene), "CreateObjects");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// Pairs the time spent in CreateObjects with the SpawnCost.Count taken after the call has run.
  /// </summary>
  private static void Postfix(ZNetScene __instance, long __state)
  {
    LoadProbe.Created(Stopwatch.GetTimestamp() - __state, ObjectLoading.SpawnCost.Count(__instance));
  }
}

[HarmonyPatch]
internal static class Patch_ZNetScene_RemoveObjects_Split
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
  }

  /// <summary>
  /// __state carries one value per call, so the start timestamp and the pre-call count share a
  /// two-element array: index 0 is the timestamp, index 1 the count.
  /// </summary>
  private static void Prefix(ZNetScene __instance, out long[] __state)
  {
    __state = new long[] { Stopwatch.GetTimestamp(), ObjectLoading.SpawnCost.Count(__instance) };
  }

  private static void Postfix(ZNetScene __instance, long[] __state)
  {
    // The removed count is the pre-call count minus the post-call count, floored at zero: 120
    // before and 100 after reports 20, while 100 before and 105 after reports 0 rather than -5.
    LoadProbe.Removed(Stopwatch.GetTimestamp() - __state[0], Mathf.Max(0, (int)__state[1] - ObjectLoading.SpawnCost.Count(__instance)));
  }
}

[HarmonyPatch]
internal static class Patch_ZoneSystem_SpawnZone_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(ZoneSystem), "SpawnZone");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// __result is SpawnZone's bool return value, passed through with the elapsed ticks, so calls
  /// that return false are reported too.
  /// </summary>
  private static void Postfix(bool __result, long __state)
  {
    LoadProbe.Spawned(__result, Stopwatch.GetTimestamp() - __state);
  }
}

[HarmonyPatch]
internal static class Patch_Heightmap_Regenerate_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(Heightmap), "Regenerate");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  private static void Postfix(Heightmap __instance, long __state)
  {
    // When TerrainRebuild.Skipped is set the timing is dropped; otherwise a null instance reports
    // the distant-LOD flag as false.
    if (!SteadyFrame.Terrain.TerrainRebuild.Skipped)
    {
      LoadProbe.Regenerated(Stopwatch.GetTimestamp() - __state, __instance != null && __instance.IsDistantLod);
    }
  }
}

[HarmonyPatch]
internal static class Patch_Heightmap_RebuildCollisionMesh_Probe
{
  private static bool Prepare()
  {
    return LoadProbe.Enabled && TargetMethod() != null;
  }

  private static MethodBase TargetMethod()
  {
    return AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh");
  }

  private static void Prefix(out long __state)
  {
    __state = Stopwatch.GetTimestamp();
  }

  private static void Postfix(long __state)
  {
    LoadProbe.ColliderRebuilt(Stopwatch.GetTimestamp() - __state);
  }
}
