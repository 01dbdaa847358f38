/*
 * Installs through Harmony a snapshot copy of ZNetScene.CreateObjectsSorted and a first-priority
 * prefix on the original, so that while LoadMode is active or catching up the copy runs in place
 * of the original. A snapshot reverse patch copies the original together with the transpilers
 * already applied to it. The copy is made before the prefix is added. Install must finish both
 * steps before _ready is set, and until then the prefix lets every call through.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SteadyFrame.SceneStreaming
{
    // While a load or its catch-up is in progress, a snapshot copy of CreateObjectsSorted
    // runs ahead of every other prefix and the original is skipped.
    internal static class QueueShare
    {
        /// <summary>
        /// This stays false unless both patches went in, so First never calls Ours while Ours still
        /// has its throwing stub body.
        /// </summary>
        private static bool _ready;

        internal static long Passes { get; private set; }

        internal static bool Install(Harmony harmony)
        {
            var original = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted));
            if (original == null) return false;

            try
            {
                harmony.CreateReversePatcher(original,
                        new HarmonyMethod(AccessTools.Method(typeof(QueueShare), nameof(Ours))))
                    .Patch(HarmonyReversePatchType.Snapshot);
            }
            catch (System.Exception e)
            {
                SteadyFramePlugin.Log.LogWarning(
                    "[vcp] a copy of CreateObjectsSorted could not be made: " + e.GetBaseException().Message);
                return false;
            }

            try
            {
                harmony.Patch(original,
                    new HarmonyMethod(AccessTools.Method(typeof(QueueShare), nameof(First))) { priority = Priority.First });
            }
            catch (System.Exception e)
            {
                SteadyFramePlugin.Log.LogWarning(
                    "[vcp] the arrival's object pass could not be put before VCP's: " + e.GetBaseException().Message);
                return false;
            }

            _ready = true;
            return true;
        }

        // Body replaced by the reverse patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Ours(ZNetScene instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
        {
            // This runs only if Ours is called without the reverse patch in place, which the
            // _ready check in First prevents.
            throw new System.InvalidOperationException("the reverse patch of CreateObjectsSorted did not go in");
        }

        private static bool First(ZNetScene __instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame,
            ref int created, bool __runOriginal)
        {
            // Each failed gate returns true, so the original and later prefixes run. If
            // __runOriginal is false, an earlier prefix has already chosen to skip, and that
            // choice is kept.
            if (!_ready || !__runOriginal
                || SteadyFramePlugin.Cfg == null
                || !SteadyFramePlugin.Cfg.Enabled.Value
                || (!SteadyFrame.Transitions.LoadMode.Active && !SteadyFrame.Transitions.LoadMode.CatchingUp))
                return true;

            Ours(__instance, currentNearObjects, maxCreatedPerFrame, ref created);
            Passes++;
            // Returning false skips the original body, and created carries the copy's count back
            // through the ref.
            return false;
        }
    }
}
