/*
 * Spreads a full grass rebuild over several UpdateGrass calls. The UpdateGrass prefix arms only
 * for rebuildAll calls outside the loading screen, captures the patch dictionary and starts the
 * clock. For each patch, the GeneratePatch prefix checks the time spent so far. Past the budget,
 * it changes the arguments so the game skips a patch it would have built. The postfix then sets
 * m_forceRebuild, so the next call is again a full rebuild. This repeats until one call finishes
 * without skipping anything.
 */
using System.Collections;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;
using SteadyFrame.Core;

namespace SteadyFrame.Vegetation
{
    /// <summary>
    /// UpdateGrass with rebuildAll builds every patch in one call. Once such a call has spent
    /// GrassBudgetMs, each further patch in range that would be built is skipped for this call,
    /// its timer restarts, and the grass is forced to rebuild again on the next call. Under the
    /// loading screen the budget does not apply.
    /// </summary>
    internal static class GrassRebuild
    {
        /// <summary>
        /// Left null when a call is not armed. The GeneratePatch prefix does nothing while it is
        /// null.
        /// </summary>
        static IDictionary _patches;    // captured once per call
        static long _updateStarted;     // stopwatch ticks
        static bool _inRebuild;         // armed for one call only
        static bool _deferred;          // did any patch wait in that call?

        internal static long SplitUpdates;        // rebuilds that left patches for a later call
        internal static long DeferredPatches;     // patches pushed past a budget, summed

        static bool Active => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value
            && SteadyFramePlugin.Cfg.GrassBudgetMs.Value > 0f;

        static readonly AccessTools.FieldRef<ClutterSystem, bool> ForceRebuild =
            AccessTools.FieldRefAccess<ClutterSystem, bool>("m_forceRebuild");
        static readonly AccessTools.FieldRef<ClutterSystem, bool> MenuHack =
            AccessTools.FieldRefAccess<ClutterSystem, bool>("m_menuHack");

        // The patch dictionary, read at the start of a rebuilding call.
        static readonly System.Reflection.FieldInfo PatchesField =
            AccessTools.Field(typeof(ClutterSystem), "m_patches");

        static readonly System.Type PatchData = AccessTools.Inner(typeof(ClutterSystem), "PatchData");
        static readonly AccessTools.FieldRef<object, float> Timer =
            AccessTools.FieldRefAccess<float>(PatchData, "m_timer");
        static readonly AccessTools.FieldRef<object, bool> Reset =
            AccessTools.FieldRefAccess<bool>(PatchData, "m_reset");

        // Brackets UpdateGrass: only a full grass rebuild arms the budget.
        [HarmonyPatch(typeof(ClutterSystem), "UpdateGrass")]
        static class Patch_UpdateGrass
        {
            static void Prefix(ClutterSystem __instance, bool rebuildAll)
            {
                // Under the loading screen nothing is seen, so the budget is off there
                _inRebuild = rebuildAll && Active && !LoadingScreen.Covered;
                // The dictionary is read only for armed calls. Otherwise _patches stays null from
                // the previous postfix.
                if (_inRebuild) _patches = PatchesField.GetValue(__instance) as IDictionary;

                // Cleared on every call, so a deferral from one call never carries into the next.
                _deferred = false;
                _updateStarted = Stopwatch.GetTimestamp();
            }

            static void Postfix(ClutterSystem __instance)
            {
                // Only the GeneratePatch prefix sets this, and only during an armed call, so
                // unarmed calls never force a rebuild.
                if (_deferred)
                {
                    // The skipped patches are built on the next call.
                    ForceRebuild.Invoke(__instance) = true;
                    SplitUpdates++;
                }
                // The budget is disarmed after every call, so only one call at a time is armed.
                _inRebuild = _deferred = false;
                _patches = null;
            }
        }

        // Skips a patch once the rebuilding call is over its budget.
        [HarmonyPatch(typeof(ClutterSystem), "GeneratePatch")]
        static class Patch_GeneratePatch
        {
            /// <summary>
            /// The budget is compared in milliseconds. For example, with a frequency of 10,000,000
            /// ticks per second, 25,000 ticks have elapsed, which is 25,000 × 1000 / 10,000,000 =
            /// 2.5 ms. With a budget of 2 ms, that is over budget.
            /// </summary>
            static void Prefix(ClutterSystem __instance, Vector3 camPos, Vector2Int p,
                               ref bool generated, ref bool rebuildAll)
            {
                // Patches built while m_menuHack is set are never deferred.
                if (!_inRebuild || _patches == null || MenuHack.Invoke(__instance)) return;

                // A call that comes in with generated false is left entirely to the game.
                if (!generated) return;

                // Within the budget, the game builds as usual
                if ((Stopwatch.GetTimestamp() - _updateStarted) * 1000d / Stopwatch.Frequency
                    < SteadyFramePlugin.Cfg.GrassBudgetMs.Value) return;

                // A patch farther than m_distance from the camera on the XZ plane is left to the
                // game and never counted as deferred.
                if (Utils.DistanceXZ(__instance.GetVegPatchCenter(p), camPos) > __instance.m_distance) return;

                // Only a missing patch or one marked for reset would be built
                var patch = _patches[p];
                // The non-generic IDictionary indexer returns null for a missing key. An existing
                // patch not marked for reset would not be rebuilt anyway, so it is left alone.
                if (patch != null && !Reset(patch)) return;

                rebuildAll = false;     // together these make the game skip this patch
                generated = true;

                // Its timer restarts.
                if (patch != null) Timer(patch) = 0f;

                // This marks the call, so its postfix forces the next call to rebuild.
                _deferred = true;
                DeferredPatches++;
            }
        }
    }
}
