/*
 * Replaces the unload pass of ZNetScene.RemoveObjects with a Harmony prefix that walks
 * InstanceIndex's zone buckets instead of every loaded instance. Collect gathers candidates
 * outside the near area, then KeepListed drops any that vanilla's near or distant lists still
 * hold. Execute then releases a budgeted share, or, with verification on, Compare checks the
 * candidates against vanilla's own rule and vanilla does the release while the prefix and postfix
 * time both. The static lists and sets are reused across passes, and Collect must run before
 * Execute or Compare, because both consume and clear Removed.
 */
using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    /// <summary>Replaces vanilla's unload pass, which walks every instance, with one that
    ///          walks the zone index and tests only objects outside the near area.
    ///
    ///          With VerifyUnload on, both run on every pass and their results are compared,
    ///          and vanilla does the release.</summary>
    internal static class ZoneUnload
    {
        /// <summary>
        /// Outside loading, a pass releases at most this many. With 600 candidates, 250 go and
        /// Backlog is set; the other 350 stay loaded and are collected again next pass.
        /// </summary>
        private const int FrameBudget = 250;
        /// <summary>
        /// Once the index is complete, a full reconcile against the instances runs on every 300th
        /// pass.
        /// </summary>
        private const int ReconcileEvery = 300;

        private static int _passesSinceReconcile;
        /// <summary>
        /// Set only on verifying passes; a value of zero tells the postfix there is nothing to
        /// time.
        /// </summary>
        private static long _vanillaStart;
        /// <summary>
        /// Hands the prefix's collect time and vanilla's removal count to the postfix.
        /// </summary>
        private static long _oursTicks;
        private static int _vanillaRemoved;

        /// <summary>Classified but not destroyed this pass; the rest of the backlog carries.</summary>
        internal static bool Backlog { get; private set; }

        /// <summary>
        /// Not reset by the prefix, so it keeps the count from the last pass that ran Execute.
        /// </summary>
        internal static int LastRemoved { get; private set; }

        /// <summary>Candidates still in vanilla's near or distant lists; left loaded.</summary>
        internal static int KeptListed { get; private set; }

        internal static bool Active
        {
            get
            {
                return SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value
                    && SteadyFramePlugin.Cfg.UnloadByZone.Value;
            }
        }

        /// <summary>With no local player, or while teleporting, the whole backlog is released
        ///          in one pass.</summary>
        private static bool InLoadingScreen
        {
            get
            {
                return Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();
            }
        }

        /// <summary>
        /// Reads ZNetScene's private instances dictionary itself, so removals made here change
        /// vanilla's own state.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Candidates for release, in order: this pass's index additions first, then the zone
        /// walk's finds.
        /// </summary>
        private static readonly List<ZDO> Removed = new List<ZDO>();
        /// <summary>
        /// Indexed objects that are no longer loaded, pruned from the index after the walk.
        /// </summary>
        private static readonly List<ZDO> Stale = new List<ZDO>();

        /// <summary>The verifier's working sets, reused between passes.</summary>
        private static readonly HashSet<ZDO> Ours = new HashSet<ZDO>(ReferenceComparer<ZDO>.Instance);
        private static readonly HashSet<ZDO> Listed = new HashSet<ZDO>(ReferenceComparer<ZDO>.Instance);

        /// <summary>Loaded objects taken from the index's additions this pass and queued for
        ///          release first.</summary>
        private static readonly HashSet<ZDO> Early = new HashSet<ZDO>(ReferenceComparer<ZDO>.Instance);

        /// <summary>Fills Removed with the loaded objects outside the near area, reconciling
        ///          the index with the instances every so many passes.</summary>
        private static void Collect(System.Collections.Generic.Dictionary<ZDO, ZNetView> instances,
            List<ZDO> near, List<ZDO> distant)
        {
            Removed.Clear();
            Stale.Clear();
            Early.Clear();

            // The first pass after the index becomes incomplete files every loaded object before
            // the walk and restarts the reconcile count.
            if (!InstanceIndex.Complete)
            {
                _passesSinceReconcile = 0;
                InstanceIndex.Reconcile(instances);
                InstanceIndex.MarkComplete();
            }
            else if (++_passesSinceReconcile >= ReconcileEvery)
            {
                _passesSinceReconcile = 0;
                // Reconcile returns how many loaded objects it had to file; only a nonzero count
                // is logged.
                int resynced = InstanceIndex.Reconcile(instances);
                if (resynced > 0)
                {
                    SteadyFramePlugin.Log.LogWarning(
                        $"[streaming] {resynced} loaded objects were missing from the zone index; filed them");
                }
            }

            // Additions join Removed whatever their zone, and only KeepListed can keep them; Early
            // stops the zone walk from adding them a second time.
            foreach (ZDO added in InstanceIndex.AddedDuringPass)
            {
                if (instances.ContainsKey(added) && Early.Add(added))
                {
                    Removed.Add(added);
                }
            }
            InstanceIndex.AddedDuringPass.Clear();

            // Membership is judged on each zone's offset from the zone holding the reference
            // position.
            Vector2s centre = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            SimulationDistance range = LoadRange.Effective(ZNet.instance);
            // With no Game instance, portals is null and distant-flagged portals stay like any
            // other distant object.
            List<int> portals = Game.instance != null ? Game.instance.PortalPrefabHash : null;

            Dictionary<Vector2s, HashSet<ZDO>>.Enumerator zones = InstanceIndex.Zones();
            while (zones.MoveNext())
            {
                KeyValuePair<Vector2s, HashSet<ZDO>> bucket = zones.Current;
                Vector2s zone = bucket.Key;
                StreamingGeometry.Membership membership = StreamingGeometry.Of(zone.x - centre.x,
                    zone.y - centre.y, range.NearSimulationDistance, range.TotalSimulationDistance,
                    range.IsClassic);
                // Objects in near zones are never candidates from the walk.
                if (membership == StreamingGeometry.Membership.Near)
                {
                    continue;
                }

                foreach (ZDO zdo in bucket.Value)
                {
                    // In the distant ring an object flagged distant stays, unless it is a portal.
                    if (!instances.ContainsKey(zdo))
                    {
                        // Removing stale entries is deferred until the walk ends, so the buckets
                        // are not changed while they are enumerated.
                        Stale.Add(zdo);
                    }
                    else if (!Early.Contains(zdo) && (membership != StreamingGeometry.Membership.Distant
                        || !zdo.Distant || (portals != null && portals.Contains(zdo.GetPrefab()))))
                    {
                        // For example, in the distant ring an object flagged Distant stays unless
                        // its prefab is a portal. Outside both rings, the object goes whatever its
                        // flag.
                        Removed.Add(zdo);
                    }
                }
            }
            foreach (ZDO zdo in Stale)
            {
                InstanceIndex.Remove(zdo);
            }

            KeepListed(near, distant);
        }

        /// <summary>Objects vanilla still holds in its near or distant list stay loaded, so
        ///          they are dropped from Removed.</summary>
        private static void KeepListed(List<ZDO> near, List<ZDO> distant)
        {
            // With no candidates, KeptListed keeps the zero the prefix set.
            if (Removed.Count == 0)
            {
                return;
            }

            // Leaving starts as a copy of Removed, and Unlist strikes out anything listed. With 10
            // candidates, 3 of them in the near list, Leaving ends at 7, KeptListed is 3 and
            // RemoveAll keeps the 7.
            Leaving.Clear();
            foreach (ZDO zdo in Removed)
            {
                Leaving.Add(zdo);
            }
            Unlist(near);
            Unlist(distant);

            KeptListed = Removed.Count - Leaving.Count;
            if (KeptListed > 0)
            {
                // StaysListed is true for entries no longer in Leaving, which are the listed ones,
                // so those are dropped.
                Removed.RemoveAll(StaysListed);
            }
            Leaving.Clear();
        }

        private static readonly HashSet<ZDO> Leaving = new HashSet<ZDO>(ReferenceComparer<ZDO>.Instance);
        /// <summary>
        /// Held in a static field so every pass reuses the same delegate.
        /// </summary>
        private static readonly System.Predicate<ZDO> StaysListed = zdo => !Leaving.Contains(zdo);

        /// <summary>Stops as soon as no candidate is left to find.</summary>
        private static void Unlist(List<ZDO> listed)
        {
            // The Leaving.Count test ends the scan early once every candidate has been struck out.
            for (int i = 0; i < listed.Count && Leaving.Count > 0; i++)
            {
                Leaving.Remove(listed[i]);
            }
        }

        /// <summary>Releases up to FrameBudget objects a pass, or all of them while loading;
        ///          the rest are found again on the next pass.</summary>
        private static void Execute(ZNetScene scene, Dictionary<ZDO, ZNetView> instances)
        {
            // Because additions sit at the front of Removed, they are released first when the
            // budget applies.
            int releasing = InLoadingScreen ? Removed.Count : System.Math.Min(Removed.Count, FrameBudget);
            Backlog = releasing < Removed.Count;
            LastRemoved = releasing;

            for (int i = 0; i < releasing; i++)
            {
                ZDO zdo = Removed[i];
                // The indexer cannot miss, since Collect added only keys present in instances and
                // nothing removes them before this loop.
                Release(instances, zdo, instances[zdo]);
            }

            // Candidates past the budget are dropped here. They stay in instances and the index,
            // so the next Collect finds them again.
            Removed.Clear();
        }

        /// <summary>Destroys the view, destroys the ZDO when it is owned here and not
        ///          persistent, and drops it from the instances and the index together.</summary>
        internal static void Release(Dictionary<ZDO, ZNetView> instances, ZDO zdo, ZNetView view)
        {
            // The view may already be destroyed, and then only the ZDO side is handled.
            if (view != null)
            {
                if (view.GetZDO() != null)
                {
                    // The view is detached from its ZDO before its game object is destroyed.
                    view.ResetZDO();
                }
                UnityEngine.Object.Destroy(view.gameObject);
            }
            // A persistent ZDO, or one owned elsewhere, outlives its view.
            if (!zdo.Persistent && zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
            // Removing from both together keeps the index matching the instances between
            // reconciles.
            instances.Remove(zdo);
            InstanceIndex.Remove(zdo);
        }

        /// <summary>Both sides rule on the same instances dictionary before vanilla destroys
        ///          anything: vanilla removes every instance neither list holds, and that set
        ///          is compared with the one collected here.</summary>
        private static void Compare(Verification check, Dictionary<ZDO, ZNetView> instances, List<ZDO> near, List<ZDO> distant)
        {
            // Removed is moved into Ours and cleared, so nothing is released on a verifying pass.
            Ours.Clear();
            foreach (ZDO zdo in Removed)
            {
                Ours.Add(zdo);
            }
            Removed.Clear();

            Listed.Clear();
            foreach (ZDO zdo in near)
            {
                Listed.Add(zdo);
            }
            foreach (ZDO zdo in distant)
            {
                Listed.Add(zdo);
            }

            int missed = 0;
            int vanilla = 0;
            int extra = 0;
            string firstDifference = null;
            // Vanilla's rule is every instance in neither list. Each one struck from Ours is
            // agreement, each one absent from Ours is missed, and whatever remains in Ours is
            // extra.
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                if (Listed.Contains(kv.Key))
                {
                    continue;
                }
                vanilla++;
                if (!Ours.Remove(kv.Key))
                {
                    missed++;
                    // Only the first difference found is described.
                    firstDifference = firstDifference ?? $"missed {(kv.Value != null ? kv.Value.name : "destroyed view")} at {kv.Key.GetPosition()}";
                }
            }

            extra = Ours.Count;
            // Extras are described only when no miss was, and only the first extra is.
            if (extra > 0 && firstDifference == null)
            {
                foreach (ZDO key in Ours)
                {
                    instances.TryGetValue(key, out ZNetView view);
                    InstanceIndex.TryGetFiled(key, out Vector2s filed);
                    firstDifference = $"extra {(view != null ? view.name : "destroyed view")} (prefab {key.GetPrefab()}) at {key.GetPosition()}: " +
                        $"filed {filed.x},{filed.y}, sector now {InstanceIndex.ZoneOfZdo(key).x},{InstanceIndex.ZoneOfZdo(key).y}, " +
                        $"position zone {ZoneSystem.GetZone(key.GetPosition()).x},{ZoneSystem.GetZone(key.GetPosition()).y}, " +
                        $"centre {ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()).x},{ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()).y}, " +
                        $"listed {Listed.Contains(key)}";
                    break;
                }
            }
            Ours.Clear();
            Listed.Clear();

            // The postfix uses this to sort the pass into the no-removal totals.
            _vanillaRemoved = vanilla;
            if (missed == 0 && extra == 0)
            {
                check.Agreed();
            }
            else
            {
                check.Diverged($"vanilla removes {vanilla}, zone unload missed {missed} and added {extra}; {firstDifference}");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static class Patch_RemoveObjects
        {
            /// <summary>
            /// The patch is applied only when Module.Initialises returns true for InstanceIndex.
            /// </summary>
            private static bool Prepare() => Module.Initialises(typeof(InstanceIndex));

            private static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            {
                // Reset every pass, including those where vanilla does the work.
                Backlog = false;
                KeptListed = 0;

                if (!Active || ZNet.instance == null)
                {
                    // Returning true lets vanilla's RemoveObjects run unchanged.
                    return true;
                }

                Dictionary<ZDO, ZNetView> instances = Instances.Invoke(__instance);

                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                try
                {
                    Collect(instances, currentNearObjects, currentDistantObjects);
                }
                catch (System.Exception e)
                {
                    // Any exception in Collect falls back to vanilla for this pass only; the next
                    // Collect clears the partial lists.
                    SteadyFramePlugin.Log.LogError($"[streaming] zone unload failed, vanilla unload used this pass: {e.GetBaseException().Message}");
                    return true;
                }
                long ours = System.Diagnostics.Stopwatch.GetTimestamp() - start;

                Verification check = SteadyFramePlugin.Cfg.VerifyUnload;
                // On a verifying pass the prefix returns true so vanilla releases, and the postfix
                // records the timings.
                if (check.On)
                {
                    _oursTicks = ours;
                    SceneTiming.CollectTicksThisPass += ours;
                    Compare(check, instances, currentNearObjects, currentDistantObjects);
                    // Taken after Compare, so vanilla's time excludes the comparison.
                    _vanillaStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    return true;
                }

                // Returning false skips vanilla's RemoveObjects.
                Execute(__instance, instances);
                return false;
            }

            private static void Postfix(ZNetScene __instance)
            {
                // Zero unless this pass's prefix took the verifying path.
                if (_vanillaStart == 0)
                {
                    return;
                }

                long vanilla = System.Diagnostics.Stopwatch.GetTimestamp() - _vanillaStart;
                _vanillaStart = 0;

                SceneTiming.UnloadPasses++;
                SceneTiming.OursTicks += _oursTicks;
                SceneTiming.VanillaTicks += vanilla;

                // Passes where vanilla removed nothing are also totalled separately, keeping
                // idle-pass cost apart.
                if (_vanillaRemoved == 0)
                {
                    SceneTiming.UnloadPassesNoRemoval++;
                    SceneTiming.OursTicksNoRemoval += _oursTicks;
                    SceneTiming.VanillaTicksNoRemoval += vanilla;
                }
            }
        }
    }
}
