using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // During a transition the spawn pass waits on each object's own zone rather
    // than on the whole active area.
    internal static class SpawnRush
    {
        // Set when the per-zone readiness check in CreateObjectsSorted was replaced;
        // without it the active-area gate stays as it is.
        internal static bool ZoneGuarded { get; set; }

        public static bool AreaGate(ZoneSystem zones)
        {
            // During a transition with the per-zone guard in place, the area check is passed and
            // each object waits on its own zone instead.
            if (LoadMode.Active && ZoneGuarded) return true;
            return zones != null && zones.IsActiveAreaLoaded();
        }

        public static bool ZoneGate(ZoneSystem zones, Vector2s sector, ZDO.ObjectType type)
        {
            if (zones == null) return false;
            if (!zones.IsZoneReadyForType(sector, type)) return false;
            // During a transition a zone must also be loaded, not only ready for the type.
            if (LoadMode.Active && !zones.IsZoneLoaded(sector)) return false;
            return true;
        }

        internal static bool CatchUpApplied { get; set; }

        // While catching up outside a transition, the number created per pass is
        // bounded by a time budget, never below the cap nor above vanilla's limit.
        public static int PassLimit(int adaptive, int cap)
        {
            // What vanilla's Mathf.Max would have given, which this call replaces.
            int vanilla = UnityEngine.Mathf.Max(adaptive, cap);
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value ||
                LoadMode.Active || !LoadMode.CatchingUp) return vanilla;
            double budget = Tuning.CatchUpBudgetMs;
            if (budget <= 0) return vanilla;
            // The floor of 0.01 ms keeps the division finite when no spawn cost has been measured
            // yet.
            double msPerObject = Math.Max(0.01, ObjectLoading.SpawnCost.MsPerObject);
            // For example a 2 ms budget at 0.05 ms per object allows 40, then clamped between cap
            // and vanilla.
            return UnityEngine.Mathf.Clamp((int)(budget / msPerObject), cap, vanilla);
        }

    }


    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    internal static class Patch_ZNetScene_CreateObjectsSorted_PassLimit
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            System.Reflection.MethodInfo vanilla = AccessTools.Method(typeof(Mathf), nameof(Mathf.Max),
                new[] { typeof(int), typeof(int) });
            System.Reflection.MethodInfo ours = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.PassLimit));
            if (vanilla == null || ours == null) { SteadyFramePlugin.Log.LogError("[portal] Mathf.Max(int,int) unavailable; catch-up limit disabled"); return code; }
            int found = 0;
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Callvirt) && i.operand as System.Reflection.MethodInfo == vanilla) found++;
            if (found != 1) { SteadyFramePlugin.Log.LogError($"[portal] expected one Mathf.Max(int,int) in CreateObjectsSorted, found {found}; catch-up limit disabled"); return code; }
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Callvirt) && i.operand as System.Reflection.MethodInfo == vanilla)
                { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = ours; break; }
            SpawnRush.CatchUpApplied = true;
            return code;
        }
    }


    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    internal static class Patch_ZNetScene_CreateObjectsSorted
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            System.Reflection.MethodInfo vanilla = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsActiveAreaLoaded));
            System.Reflection.MethodInfo ours = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.AreaGate));
            if (vanilla == null || ours == null) { SteadyFramePlugin.Log.LogError("[portal] IsActiveAreaLoaded unavailable; active-area gate unchanged"); return code; }
            int areaCalls = 0;
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == vanilla) areaCalls++;
            if (areaCalls != 1) { SteadyFramePlugin.Log.LogError($"[portal] expected one IsActiveAreaLoaded call in CreateObjectsSorted, found {areaCalls}; active-area gate unchanged"); return code; }
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == vanilla)
                { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = ours; break; }
            // The area gate is replaced first; if the zone check cannot be replaced, ZoneGuarded
            // stays false and AreaGate keeps the vanilla area check.
            bool guarded = GuardZoneCheck(code);
            SpawnRush.ZoneGuarded = guarded;
            if (!guarded) SteadyFramePlugin.Log.LogError("[portal] sector guard unavailable; active-area gate remains unchanged");
            return code;
        }

        // The per-zone readiness check becomes one that, during a transition, also
        // waits for the zone itself to be loaded.
        static bool GuardZoneCheck(System.Collections.Generic.List<CodeInstruction> code)
        {
            System.Reflection.MethodInfo vanilla = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneReadyForType));
            System.Reflection.MethodInfo ours = AccessTools.Method(typeof(SpawnRush), nameof(SpawnRush.ZoneGate));
            if (vanilla == null || ours == null) return false;
            int readyCalls = 0;
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == vanilla) readyCalls++;
            if (readyCalls != 1) { SteadyFramePlugin.Log.LogError($"[portal] expected one IsZoneReadyForType call in CreateObjectsSorted, found {readyCalls}"); return false; }
            foreach (CodeInstruction i in code)
                if ((i.opcode == System.Reflection.Emit.OpCodes.Callvirt || i.opcode == System.Reflection.Emit.OpCodes.Call) && i.operand as System.Reflection.MethodInfo == vanilla)
                { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = ours; return true; }
            return false;
        }
    }
}
