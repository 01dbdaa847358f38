/*
 * Swaps the one call to ZNet.GetSyncedSimulationDistance inside ZNetScene.CreateDestroyObjects for
 * ForStreaming, which resolves the range the pass streams with. Effective returns the synced
 * distance unchanged unless the swap took hold, the option is on and a transition is active.
 * During a transition it keeps that distance when origin and target zones are close enough,
 * otherwise it returns the smallest tier if that is nearer. ForStreaming counts the outcome each
 * pass, while the uncounted Effective lets other code ask for the same range without inflating the
 * counts.
 */
using HarmonyLib;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // The range to load with during a transition. Unless the destination is
    // already inside the loaded area, the pass is narrowed to the smallest
    // simulation distance, so it does not create everything between the player
    // and the destination.
    internal static class LoadRange
    {
        /// <summary>
        /// Set only by the transpiler after a successful swap, so without it Effective never
        /// narrows and any caller's range matches what the unpatched pass uses.
        /// </summary>
        internal static bool Applied { get; set; }
        static bool Enabled
        {
            get { return SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value &&
                         SteadyFramePlugin.Cfg.PortalNarrowRange.Value; }
        }
        public static int Narrowed { get; private set; }
        public static int Skipped { get; private set; }

        static bool AlreadyLoaded(SimulationDistance actual)
        {
            // With no recorded origin the overlap cannot be judged, so the narrowing goes ahead.
            if (!LoadMode.HasFrom) return false;
            Vector2s from = ZoneSystem.GetZone(LoadMode.From);
            Vector2s to = ZoneSystem.GetZone(LoadMode.Target);
            // Example: a near distance of 3 gives a span of 2, so origin (0,0) and target (2,-1)
            // count as already loaded and (3,0) does not; a near distance of 0 gives -1 and never
            // matches.
            int span = actual.NearSimulationDistance - 1;
            return span >= 0 && System.Math.Abs(to.x - from.x) <= span && System.Math.Abs(to.y - from.y) <= span;
        }

        public static SimulationDistance ForStreaming(ZNet net)
        {
            SimulationDistance distance = Effective(net, out bool narrowed, out bool skipped);
            if (narrowed) Narrowed++;
            if (skipped) Skipped++;
            return distance;
        }

        // The same resolution, without counting: the idle pass bounds its
        // prediction by its extent, which is the area that was loaded when the
        // objects were made.
        public static SimulationDistance Effective(ZNet net)
        {
            return Effective(net, out _, out _);
        }

        static SimulationDistance Effective(ZNet net, out bool narrowed, out bool skipped)
        {
            narrowed = skipped = false;
            SimulationDistance actual = net.GetSyncedSimulationDistance();
            if (!Applied || !Enabled || !LoadMode.Active) return actual;
            if (AlreadyLoaded(actual)) { skipped = true; return actual; }

            SimulationDistance narrow = SimulationDistance.GetSimulationDistance(0);
            // A smallest tier no nearer than the actual one gives no gain, so the actual range is
            // returned and nothing is counted.
            if (narrow.NearSimulationDistance >= actual.NearSimulationDistance) return actual;
            narrowed = true;
            return narrow;
        }


        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
        internal static class Patch_ZNetScene_CreateDestroyObjects_Range
        {
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
                System.Reflection.MethodInfo from = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetSyncedSimulationDistance));
                System.Reflection.MethodInfo to = AccessTools.Method(typeof(LoadRange), nameof(ForStreaming));
                if (from == null || to == null) { SteadyFramePlugin.Log.LogError("[portal] GetSyncedSimulationDistance unavailable; narrow range disabled"); return code; }
                int count = 0;
                // A call already swapped to ForStreaming by another copy of this patch counts too.
                foreach (CodeInstruction i in code)
                    if ((i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Callvirt) && (i.operand as System.Reflection.MethodInfo == from || i.operand as System.Reflection.MethodInfo == to)) count++;
                // Zero or several matches leave the method untouched and Applied false, so the
                // range is never narrowed.
                if (count != 1) { SteadyFramePlugin.Log.LogError($"[portal] expected one GetSyncedSimulationDistance call in CreateDestroyObjects, found {count}; narrow range disabled"); return code; }
                // The opcode becomes Call because ForStreaming is static: the ZNet reference
                // already on the stack turns into its argument.
                foreach (CodeInstruction i in code)
                    if ((i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Callvirt) && i.operand as System.Reflection.MethodInfo == from)
                    { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = to; break; }
                Applied = true;
                return code;
            }
        }

    }
}
