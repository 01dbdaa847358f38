/*
 * Rewrites Player.UpdateTeleport so that its one ZoneSystem.FindFloor(Vector3, out float) call
 * goes to ArrivalFloor.FloorReady instead. The instructions are scanned twice: once to count the
 * matching calls, then again to swap the one found. If either method is missing, or there is no
 * such call or more than one, an error is logged and the instructions come back unchanged.
 * ArrivalFloor.Applied is set only after the swap succeeds.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    /// <summary>
    /// Replaces the "is there floor at the arrival point" test in the teleport update.
    /// Only the one FindFloor call this method makes is replaced.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    internal static class Patch_Player_UpdateTeleport_Floor
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            var findFloor = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.FindFloor),
                new System.Type[] { typeof(Vector3), typeof(float).MakeByRefType() });
            var ready = AccessTools.Method(typeof(ArrivalFloor), nameof(ArrivalFloor.FloorReady));
            if (findFloor == null || ready == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] ZoneSystem.FindFloor unavailable; arrival floor check disabled");
                return code;
            }

            // Counting comes before any change, so a game method with no matching call, or a
            // second one, is left wholly untouched rather than patched at a guessed site.
            int matches = 0;
            foreach (var ci in code)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && ci.operand is MethodInfo m && m == findFloor)
                {
                    matches++;
                }
            }
            if (matches != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one FindFloor call in UpdateTeleport, found {matches}; arrival floor check disabled");
                return code;
            }

            foreach (var ci in code)
            {
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && ci.operand is MethodInfo m && m == findFloor)
                {
                    // The call is replaced in place, so FloorReady must accept exactly what
                    // FindFloor found on the stack and return the same type.
                    ci.opcode = OpCodes.Call;
                    ci.operand = ready;
                    break;
                }
            }
            ArrivalFloor.Applied = true;
            return code;
        }
    }
}
