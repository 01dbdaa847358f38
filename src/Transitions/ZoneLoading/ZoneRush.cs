/*
 * After every ZoneSystem.Update while LoadMode is active, calls the private
 * ZoneSystem.CreateLocalZones around the network reference position. It repeats the call until the
 * call returns false or the time budget is used, and counts the calls that return true. The
 * delegate is bound on first use.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions.ZoneLoading
{
    internal static class ZoneRush
    {
        private static Func<ZoneSystem, Vector3, bool> _createLocalZones;
        private static bool _resolved;

        public static int ZonesCreated { get; private set; }

        /// <summary>
        /// Binds the delegate only once; a failure is logged once, and later calls return false.
        /// </summary>
        private static bool Resolve()
        {
            if (_resolved) return _createLocalZones != null;
            _resolved = true;
            try
            {
                var m = AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
                if (m == null) { SteadyFramePlugin.Log.LogError("[portal] ZoneSystem.CreateLocalZones unavailable; zone acceleration disabled"); return false; }
                _createLocalZones = AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(m);
            }
            catch (Exception ex)
            {
                SteadyFramePlugin.Log.LogError($"[portal] ZoneSystem.CreateLocalZones binding failed: {ex.GetType().Name}: {ex.Message}; zone acceleration disabled");
                _createLocalZones = null;
            }
            return _createLocalZones != null;
        }

        // While loading, keep creating local zones in batches until the frame budget is spent.
        public static void Rush(ZoneSystem zones)
        {
            if (!LoadMode.Active || zones == null || ZNet.instance == null || !Resolve()) return;

            // The budget is at least 1 ms: a setting of 0.2 still allows 1 ms.
            double budgetMs = Math.Max(1f, Core.Tuning.LoadBudgetMs);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var center = ZNet.instance.GetReferencePosition();
            // Time is checked before each call, so the last call can run past the budget.
            while (sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                // A false result ends the batch for this frame; only true results are counted.
                if (!_createLocalZones(zones, center)) break;
                ZonesCreated++;
            }
        }

        public static string Summary => $"{ZonesCreated} zones created in batches";
    }

    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    internal static class Patch_ZoneSystem_Update
    {
        private static void Postfix(ZoneSystem __instance) => ZoneRush.Rush(__instance);
    }
}
