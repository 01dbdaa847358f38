/*
 * Replaces fixed timing values in Player.TeleportTo and Player.UpdateTeleport with calls to static
 * hooks, so the values follow the config at run time. In TeleportTo, the 2f compared with
 * m_teleportCooldown becomes TeleportCooldown.Seconds. In UpdateTeleport, the 2f and 8f gates
 * become FloorGrace and DistantGate. The first m_distantTeleport read after the 15f deadline
 * becomes KeepWaiting. While the mod is disabled each hook returns the vanilla value or field.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    internal static class TeleportCooldown
    {
        internal const float Vanilla = 2f;

        internal static bool Applied { get; set; }

        public static float Seconds()
        {
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value) return Vanilla;
            // The clamp can only shorten the cooldown: a setting of 0.5 gives 0.5, a setting of 5
            // gives 2.
            return Mathf.Clamp(SteadyFramePlugin.Cfg.PortalCooldown.Value, 0.1f, Vanilla);
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class Patch_Player_TeleportTo_Cooldown
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var field = AccessTools.Field(typeof(Player), "m_teleportCooldown");
            var hook = AccessTools.Method(typeof(TeleportCooldown), nameof(TeleportCooldown.Seconds));
            if (field == null || hook == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] Player.m_teleportCooldown unavailable; cooldown unchanged");
                return code;
            }

            int replaced = 0;
            for (int i = 0; i < code.Count - 1; i++)
            {
                // Matches a load of m_teleportCooldown directly followed by the 2f constant. The
                // parameterless call takes the constant's place on the stack.
                if (code[i].opcode != OpCodes.Ldfld || (code[i].operand as FieldInfo) != field) continue;
                var next = code[i + 1];
                if (next.opcode == OpCodes.Ldc_R4 && next.operand is float value && Mathf.Approximately(value, TeleportCooldown.Vanilla))
                {
                    next.opcode = OpCodes.Call;
                    next.operand = hook;
                    replaced++;
                }
            }

            // Applied is set only for exactly one match; with several, each of them has already
            // been rewritten.
            if (replaced != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one cooldown comparison in TeleportTo, found {replaced}; cooldown may be unchanged");
                return code;
            }
            TeleportCooldown.Applied = true;
            return code;
        }
    }

    internal static class TeleportGates
    {
        internal const float VanillaFloorGate = 2f;
        internal const float VanillaDistantGate = 8f;

        private static bool Enabled => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value;

        internal static bool AbortGuarded { get; set; }

        public static float FloorGrace()
        {
            if (!Enabled) return VanillaFloorGate;
            if (LoadMode.ReadDistantNow()) return 0f;
            // Returns 0 when LoadMode reports a distant teleport. Otherwise it waits at least
            // DungeonFade.Seconds, and also Tuning.FloorGrace unless the abort branch was guarded.
            return Mathf.Max(DungeonFade.Seconds, AbortGuarded ? 0f : Tuning.FloorGrace);
        }

        /// <summary>
        /// Replaces the m_distantTeleport field load, so the Player instance already on the stack
        /// becomes its argument and its bool takes the field's place. Example: a FloorGrace of 2
        /// and a fade of 0.5 keep waiting while the timer is at most 2.5.
        /// </summary>
        public static bool KeepWaiting(Player player)
        {
            bool distant = LoadMode.ReadDistantNow();
            if (distant || !Enabled) return distant;
            float timer = LoadMode.ReadTimerNow(player);
            if (timer < 0f) return false;
            return timer <= Tuning.FloorGrace + DungeonFade.Seconds;
        }

        public static float DistantGate()
        {
            // Drops the 8f gate to 0 only when ArrivalFloor reports that it applied.
            if (!Enabled || !ArrivalFloor.Applied) return VanillaDistantGate;
            return 0f;
        }

        /// <summary>
        /// Exact float equality is enough here because the constants are compared with identical
        /// literals.
        /// </summary>
        internal static int Count(List<CodeInstruction> code, float value)
        {
            int count = 0;
            foreach (var ins in code)
                if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && f == value) count++;
            return count;
        }

        /// <summary>
        /// Rewrites only the first match, which is why the caller requires a count of exactly one.
        /// </summary>
        internal static bool Replace(List<CodeInstruction> code, float value, string hookName)
        {
            var hook = AccessTools.Method(typeof(TeleportGates), hookName);
            if (hook == null) return false;
            foreach (var ins in code)
                if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && f == value)
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = hook;
                    return true;
                }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class Patch_Player_UpdateTeleport
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int floor = TeleportGates.Count(code, TeleportGates.VanillaFloorGate);
            int distant = TeleportGates.Count(code, TeleportGates.VanillaDistantGate);
            // UpdateTeleport is left untouched unless each gate constant appears exactly once.
            if (floor != 1 || distant != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one 2f and one 8f gate in UpdateTeleport, found {floor} and {distant}; gates unchanged");
                return code;
            }

            TeleportGates.Replace(code, TeleportGates.VanillaFloorGate, nameof(TeleportGates.FloorGrace));
            TeleportGates.Replace(code, TeleportGates.VanillaDistantGate, nameof(TeleportGates.DistantGate));
            // FloorGrace reads this to decide whether the Tuning.FloorGrace wait is still needed.
            TeleportGates.AbortGuarded = GuardAbortBranch(code);
            return code;
        }

        // Replaces the first m_distantTeleport read after the 15 s timeout with TeleportGates.KeepWaiting.
        private static bool GuardAbortBranch(List<CodeInstruction> code)
        {
            var field = AccessTools.Field(typeof(Player), "m_distantTeleport");
            var hook = AccessTools.Method(typeof(TeleportGates), nameof(TeleportGates.KeepWaiting));
            if (field == null || hook == null) return false;

            int timeout = -1;
            for (int i = 0; i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float f && f == ArrivalFloor.VanillaDeadline)
                {
                    timeout = i;
                    break;
                }
            if (timeout < 0)
            {
                SteadyFramePlugin.Log.LogError("[portal] 15f timeout missing from UpdateTeleport; rollback guard unavailable");
                return false;
            }

            // The search starts at the timeout constant, so a read of the field before the
            // deadline check stays untouched.
            for (int i = timeout; i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldfld && ReferenceEquals(code[i].operand, field))
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = hook;
                    return true;
                }

            SteadyFramePlugin.Log.LogError("[portal] m_distantTeleport read after 15f not found; rollback guard unavailable");
            return false;
        }
    }
}
