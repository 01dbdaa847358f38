using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Transitions;

namespace SteadyFrame.SceneStreaming
{
    // Two gates in CreateObjectsSorted. During a load, once the zone check is guarded,
    // the active-area gate lets the pass through and each zone is checked on its own
    // instead: it must be ready for the object's type and loaded.
    internal static class SpawnRush
    {
        // Set by the transpiler's install so the area gate is only opened when the zone
        // gate is in place.
        internal static bool ZoneGuarded { get; set; }

        /// <summary>
        /// Replaces IsActiveAreaLoaded in CreateObjectsSorted and takes the same ZoneSystem
        /// receiver.
        /// </summary>
        public static bool AreaGate(ZoneSystem zones)
        {
            // Opened only when ZoneGuarded is true. Without the per-zone gate, opening it would
            // let objects appear in zones that are not loaded.
            if (LoadMode.Active && ZoneGuarded) return true; // the zone gate checks each zone
            // A null zone system closes the gate instead of throwing.
            return zones != null && zones.IsActiveAreaLoaded();
        }

        // During a load a zone that is ready for the type must also be loaded.
        public static bool ZoneGate(ZoneSystem zones, Vector2s sector, ZDO.ObjectType type)
        {
            // Null closes the gate instead of throwing.
            if (zones == null) return false;
            if (!zones.IsZoneReadyForType(sector, type)) return false;
            // Outside a load, IsZoneReadyForType alone decides, as the replaced call did.
            if (LoadMode.Active && !zones.IsZoneLoaded(sector)) return false;
            return true;
        }

        internal static bool CatchUpApplied { get; set; }

        // Vanilla's Max(adaptive, cap) unless catching up after a load. Then the pass is
        // limited to what the budget affords at the measured cost per object, no lower
        // than cap and no higher than vanilla's value.
        public static int PassLimit(int adaptive, int cap)
        {
            // Example: adaptive 3 and cap 10 give 10. Because vanilla is never below cap, the
            // Clamp below always has min ≤ max.
            int vanilla = UnityEngine.Mathf.Max(adaptive, cap);
            // A running load takes precedence over catch-up, so the budget limit applies only
            // after LoadMode.Active ends.
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value
                || SteadyFrame.Transitions.LoadMode.Active || !SteadyFrame.Transitions.LoadMode.CatchingUp)
                return vanilla;

            double budget = SteadyFrame.Core.Tuning.CatchUpBudgetMs;
            // A budget of zero or less turns the limit off.
            if (budget <= 0) return vanilla;

            // The 0.01 ms floor keeps the division finite when the cost is still 0 or unmeasured.
            double msPerObject = System.Math.Max(0.01, Transitions.ObjectLoading.SpawnCost.MsPerObject);
            int afford = (int)(budget / msPerObject);
            // Example: a 4 ms budget at 0.3 ms per object affords 13 (truncated). With cap 10 and
            // vanilla 40 the limit is 13. At 0.05 ms per object it affords 80, which is cut to 40.
            return UnityEngine.Mathf.Clamp(afford, cap, vanilla);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    static class Patch_ZNetScene_CreateObjectsSorted_PassLimit
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var max = AccessTools.Method(typeof(UnityEngine.Mathf), nameof(UnityEngine.Mathf.Max), new[] { typeof(int), typeof(int) });
            var passLimit = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.PassLimit));
            if (max == null || passLimit == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] Mathf.Max(int,int) unavailable; catch-up limit disabled");
                return code;
            }

            // Zero or several matches mean the method no longer has the expected shape, so it is
            // left unchanged.
            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == max)
                    calls++;
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError(
                    $"[portal] expected one Mathf.Max(int,int) in CreateObjectsSorted, found {calls}; catch-up limit disabled");
                return code;
            }

            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == max)
                {
                    // Mathf.Max(int,int) and PassLimit both take (int, int) and return int, so the
                    // stack is unchanged.
                    ins.opcode = OpCodes.Call; // pop (adaptive, cap), push PassLimit
                    ins.operand = passLimit;
                    break;
                }
            }
            // Set only once the swap is made.
            SpawnRush.CatchUpApplied = true;
            return code;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    static class Patch_ZNetScene_CreateObjectsSorted
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var areaReady = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsActiveAreaLoaded));
            var areaGate = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.AreaGate));
            if (areaReady == null || areaGate == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] IsActiveAreaLoaded unavailable; active-area gate unchanged");
                return code;
            }
            int calls = 0;
            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == areaReady)
                {
                    calls++;
                }
            }
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one IsActiveAreaLoaded call in CreateObjectsSorted, found {calls}; active-area gate unchanged");
                return code;
            }
            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == areaReady)
                {
                    ins.opcode = OpCodes.Call; // instance still on the stack
                    ins.operand = areaGate;
                    break;
                }
            }
            // The area gate is swapped even when this fails. ZoneGuarded then stays false, so
            // AreaGate only forwards to IsActiveAreaLoaded and behaviour matches vanilla.
            bool guarded = GuardZoneCheck(code);
            SpawnRush.ZoneGuarded = guarded;
            if (!guarded) SteadyFramePlugin.Log.LogError("[portal] sector guard unavailable; active-area gate remains unchanged");
            return code;
        }

        // Replaces the one IsZoneReadyForType call with the zone gate.
        private static bool GuardZoneCheck(List<CodeInstruction> code)
        {
            var ready = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneReadyForType));
            var gate = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.ZoneGate));
            if (ready == null || gate == null) return false;

            int calls = 0;
            foreach (CodeInstruction ins in code)
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == ready)
                    calls++;
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError(
                    $"[portal] expected one IsZoneReadyForType call in CreateObjectsSorted, found {calls}");
                return false;
            }

            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Callvirt || ins.opcode == OpCodes.Call)
                    && ins.operand as System.Reflection.MethodInfo == ready)
                {
                    ins.opcode = OpCodes.Call; // zones, sector and the type still on the stack
                    ins.operand = gate;
                    return true;
                }
            }
            // Not reached once exactly one call has been counted.
            return false;
        }
    }
}
