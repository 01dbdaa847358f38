/*
 * Raises the per-call object creation limit in ZNetScene.CreateObjects while loading, by turning
 * its single constant 100 into a call to SpawnBudget.LoadingScreenLimit. SpawnCost times every
 * ZNetScene.CreateObject call with a Harmony prefix and postfix and keeps a smoothed cost per
 * object. LoadingScreenLimit divides a millisecond budget by that cost to get an object count. The
 * transpiler runs once at patch time and sets LimitApplied only after it has rewritten the
 * constant.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions.ObjectLoading
{
    internal static class SpawnBudget
    {
        internal static bool LimitApplied { get; set; }

        public static int LastLoadingLimit { get; private set; } = 100;

        /// <summary>
        /// Returns 100 when the config is missing, the mod is disabled, LoadMode is not active or
        /// the budget is not positive. Otherwise it returns budget divided by cost, clamped to
        /// 100..20000. Example: a 5 ms budget at 0.02 ms per object gives 250.
        /// </summary>
        public static int LoadingScreenLimit()
        {
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value || !LoadMode.Active)
            {
                LastLoadingLimit = 100;
                return 100;
            }
            double cost = SpawnCost.MsPerObject;
            // Before the first measurement MsPerObject is 0, so this floor avoids dividing by
            // zero; a 5 ms budget then gives 500.
            if (cost < 0.01) cost = 0.01;
            double budgetMs = Tuning.SpawnBudgetMs;
            if (budgetMs <= 0d)
            {
                LastLoadingLimit = 100;
                return 100;
            }
            // The cast truncates, so 4.9 ms at 0.05 ms gives 98, which the clamp raises to 100.
            LastLoadingLimit = Mathf.Clamp((int)(budgetMs / cost), 100, 20000);
            return LastLoadingLimit;
        }

        internal static void Reset()
        {
            LimitApplied = false;
            LastLoadingLimit = 100;
        }
    }

    /// <summary>
    /// Milliseconds the game takes per object it creates, measured around each creation and
    /// smoothed; 0 until the first one.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    internal static class SpawnCost
    {
        public static double MsPerObject { get; private set; }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix of the same call.
        /// </summary>
        private static void Prefix(out long __state) => __state = System.Diagnostics.Stopwatch.GetTimestamp();

        private static void Postfix(long __state, GameObject __result)
        {
            // A null result is left out so that a failed creation does not pull the average down.
            if (__result == null) return;
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - __state) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // The first sample seeds the average, then each new one weighs 10%: an average of 2.0
            // ms and a sample of 1.0 ms give 1.9 ms.
            MsPerObject = MsPerObject <= 0 ? ms : MsPerObject * 0.9 + ms * 0.1;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class Patch_ZNetScene_CreateObjects_LoadingLimit
    {
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var method = AccessTools.Method(typeof(SpawnBudget), nameof(SpawnBudget.LoadingScreenLimit));

            // The constants are counted first so the rewrite happens only when exactly one 100
            // exists; zero or several would make the target ambiguous.
            int seen = 0;
            foreach (var ins in code)
                if ((ins.opcode == OpCodes.Ldc_I4 || ins.opcode == OpCodes.Ldc_I4_S)
                    && ins.operand != null && Convert.ToInt32(ins.operand) == 100) seen++;
            if (seen != 1 || method == null)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one loading limit of 100 in CreateObjects, found {seen}; limit unchanged");
                return code;
            }

            foreach (var ins in code)
                if ((ins.opcode == OpCodes.Ldc_I4 || ins.opcode == OpCodes.Ldc_I4_S)
                    && ins.operand != null && Convert.ToInt32(ins.operand) == 100)
                {
                    // The instruction is changed in place, so any labels on it stay valid. The
                    // parameterless int call pushes one value, as the constant load did.
                    ins.opcode = OpCodes.Call;
                    ins.operand = method;
                    break;
                }

            SpawnBudget.LimitApplied = true;
            return code;
        }
    }
}
