/*
 * Rewrites the IL of ZNetScene.CreateDestroyObjects so that its one read of the synced simulation
 * distance calls LoadRange.ForStreaming instead, then sets LoadRange.Applied. The transpiler
 * counts matching calls first and changes nothing, logging an error, unless exactly one is found.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace SteadyFrame.SceneStreaming
{
    // Replaces the synced simulation distance that CreateDestroyObjects reads with the
    // streaming range.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    static class Patch_ZNetScene_CreateDestroyObjects_Range
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var syncedDistance = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetSyncedSimulationDistance));
            var streamingRange = AccessTools.Method(typeof(LoadRange), nameof(LoadRange.ForStreaming));
            // If either method cannot be resolved, no call can be matched, so the IL is returned
            // as it came in.
            if (syncedDistance == null || streamingRange == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] GetSyncedSimulationDistance unavailable; narrow range disabled");
                return code;
            }

            int calls = 0;
            foreach (CodeInstruction ins in code)
            {
                // A call already swapped to ForStreaming by the patch in LoadRange counts too.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && (ins.operand as System.Reflection.MethodInfo == syncedDistance
                        || ins.operand as System.Reflection.MethodInfo == streamingRange))
                {
                    calls++;
                }
            }
            // With zero or several matches it is unclear which read to swap, so the method is left
            // as is and Applied stays false.
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError(
                    $"[portal] expected one GetSyncedSimulationDistance call in CreateDestroyObjects, found {calls}; narrow range disabled");
                return code;
            }

            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == syncedDistance)
                {
                    ins.opcode = OpCodes.Call; // instance method, instance is still on the stack
                    ins.operand = streamingRange;
                    // Only the first match is swapped. If the one counted call was already
                    // ForStreaming, this loop finds nothing and still reaches Applied.
                    break;
                }
            }
            // This is reached only when the count check passed.
            LoadRange.Applied = true;
            return code;
        }
    }
}
