using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;
using static SteadyFrame.SteadyFramePlugin;

namespace SteadyFrame.Vegetation;

// Spreads a full grass rebuild over several updates.
//
// While `ClutterSystem.UpdateGrass(rebuildAll)` runs with `rebuildAll` set and the
// loading screen is not covering the game, every patch within view distance that
// would be built after the frame's time budget has been spent is left for later: the
// patch is marked as handled for this update, and the clutter system's own rebuild
// flag is raised so the next update picks up what was left.
internal static class GrassRebuild {
    static IDictionary _patches;
    static long _updateStarted;
    static bool _inRebuild, _deferred;
    internal static long SplitUpdates, DeferredPatches;

    static bool Active => Cfg != null && Cfg.Enabled.Value && Cfg.GrassBudgetMs.Value > 0f;

    static readonly AccessTools.FieldRef<ClutterSystem, bool> ForceRebuild =
        AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild");
    static readonly AccessTools.FieldRef<ClutterSystem, bool> MenuHack =
        AccessTools.FieldRefAccess<ClutterSystem, bool>("m_menuHack");
    static readonly FieldInfo PatchesField = AccessTools.Field(typeof(ClutterSystem), "m_patches");
    static readonly Type PatchData = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
    static readonly AccessTools.FieldRef<object, float> Timer = AccessTools.FieldRefAccess<float>(PatchData, "m_timer");
    static readonly AccessTools.FieldRef<object, bool> Reset = AccessTools.FieldRefAccess<bool>(PatchData, "m_reset");

    [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
    static class Patch_UpdateGrass {
        static void Prefix(ClutterSystem __instance, bool rebuildAll) {
            // The budget is not applied while the loading screen covers the game, so a rebuild
            // there finishes in one update.
            _inRebuild = rebuildAll && Active && !LoadingScreen.Covered;
            if (_inRebuild)
                _patches = PatchesField.GetValue(__instance) as IDictionary;
            _deferred = false;
            // The clock starts before the game's own work, so the budget covers the whole update.
            _updateStarted = Stopwatch.GetTimestamp();
        }

        // Patches were left over: ask the clutter system to rebuild again on its next update.
        static void Postfix(ClutterSystem __instance) {
            if (_deferred) {
                // Raising the game's own flag makes its next update do a full rebuild again, which
                // picks up the skipped patches.
                ForceRebuild(__instance) = true;
                SplitUpdates++;
            }
            _inRebuild = _deferred = false;
            _patches = null;
        }
    }

    // Once the budget is spent, a patch in view distance that is missing or reset is
    // marked as generated and its timer cleared, so this update leaves it for the next one.
    [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GeneratePatch))]
    static class Patch_GeneratePatch {
        static void Prefix(ClutterSystem __instance, Vector3 camPos, Vector2Int p, ref bool generated, ref bool rebuildAll) {
            if (!_inRebuild || _patches == null || MenuHack(__instance)) return;
            // Only a call that would build something is skipped.
            if (!generated) return;
            // Elapsed ticks become milliseconds, e.g. 50,000 ticks at 10 MHz make 5 ms.
            if ((Stopwatch.GetTimestamp() - _updateStarted) * 1000.0 / Stopwatch.Frequency < Cfg.GrassBudgetMs.Value) return;
            // Patches beyond view distance are left to the game, which handles them its own way.
            if (Utils.DistanceXZ(__instance.GetVegPatchCenter(p), camPos) > __instance.m_distance) return;
            var patchData = _patches[p];
            if (!(patchData == null || Reset(patchData))) return;
            // Clearing rebuildAll and reporting generated keeps this call from rebuilding the
            // patch.
            rebuildAll = false;
            generated = true;
            // A cleared timer keeps the patch from being rebuilt by its timer before the next full
            // rebuild.
            if (patchData != null) Timer(patchData) = 0f;
            _deferred = true;
            DeferredPatches++;
        }
    }
}
