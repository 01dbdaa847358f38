using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // A pass is answerable from the last one when nothing has moved. The player
    // has to change zone, simulation distance or transition state for the range
    // to change. A ZDO has to be added to or removed from a sector in the area,
    // be marked created, or the portal objects be dirtied for the area to hold
    // anything new. Each of those bumps a counter that the next pass checks.
    // A pass that follows an idle one and finds all of them unchanged returns
    // before doing any work.
    //
    // Every SafetyEvery passes one runs regardless. With verification on, every
    // pass predicted idle runs anyway and is compared against what it did.
    internal static class IdlePass
    {
        internal static long Skipped { get; private set; }

        static bool Active
        {
            get
            {
                return SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value &&
                       SteadyFramePlugin.Cfg.SkipIdlePasses.Value;
            }
        }

        /// <summary>
        /// A pass is forced after this many consecutive skips, so a change no counter caught is
        /// acted on within thirty passes at most.
        /// </summary>
        const int SafetyEvery = 30;
        static long _areaVersion, _createdVersion, _portalVersion;
        static bool _areaKnown;
        static int _minX, _maxX, _minY, _maxY;
        static bool _idle;
        static ZNetScene _scene;
        static Vector2s _zone;
        static SimulationDistance _distance;
        static bool _transition;
        static long _areaAt, _createdAt, _portalAt;
        static int _skips;

        // Before the first pass we cannot say where the area is, so a change is
        // taken for evidence that something might have moved in it.
        static void Touched(ZoneSystem.SectorIndex sectorIndex)
        {
            // Before the first real pass the area bounds are unset, so every sector change counts;
            // otherwise a skip could follow a change anywhere.
            if (!_areaKnown) { _areaVersion++; return; }
            Vector2s sector = ZoneSystem.IndexToSector(sectorIndex.Sector);
            // The bounds are inclusive on both ends, matching the square of zone plus and minus
            // the total simulation distance.
            if (sector.x >= _minX && sector.x <= _maxX && sector.y >= _minY && sector.y <= _maxY) _areaVersion++;
        }

        // A ZDO the scene has a prefab for and has not been given an object yet. The
        // lists hold what is within simulation distance, which is the area being
        // checked for.
        static bool Pending(ZNetScene scene, List<ZDO> listed)
        {
            for (int i = 0; i < listed.Count; i++)
            {
                ZDO zdo = listed[i];
                // A ZDO with no prefab in the scene can never be given an object, so it does not
                // count as pending work.
                if (!zdo.Created && scene.GetPrefab(zdo.GetPrefab()) != null) return true;
            }
            return false;
        }

        static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> NearList =
            AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
        static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> DistantList =
            AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Another patch on FindSectorObjects can add to the lists the pass walks by means no
        /// counter sees, so its presence keeps a pass from being marked idle.
        /// </summary>
        static readonly ForeignPatches ListsExtended = new ForeignPatches(
            new System.Reflection.MethodBase[] { AccessTools.Method(typeof(ZDOMan), "FindSectorObjects") });
        internal static bool ListsExtendedByOthers => ListsExtended.Present;

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
        static class Patch_AddToSector
        {
            static void Postfix(ZoneSystem.SectorIndex sectorIndex) { Touched(sectorIndex); }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemoveFromSector))]
        static class Patch_RemoveFromSector
        {
            static void Postfix(ZoneSystem.SectorIndex sectorIndex) { Touched(sectorIndex); }
        }

        // A ZDO whose created flag is set or cleared changes what a vanilla pass
        // would act on.
        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Created), MethodType.Setter)]
        static class Patch_Created
        {
            static void Postfix() { _createdVersion++; }
        }

        // Anything returned to the set of portals waiting can show up from now in
        // the nearby sectors, in either list the pass walks and at distance zero.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DirtyPortalObjects), MethodType.Setter)]
        static class Patch_Portals
        {
            static void Postfix() { _portalVersion++; }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
        static class Patch_Pass
        {
            static bool Prepare() { return Module.Initialises(typeof(ZoneUnload)); }

            static bool Prefix(ZNetScene __instance)
            {
                // Taken before anything else so that the verification overhead includes the
                // predicate itself.
                long entered = System.Diagnostics.Stopwatch.GetTimestamp();
                // Always, and regardless of whether this pass does any work: the pass
                // may find nothing to remove, and without a reset the figure it leaves
                // behind is last pass's, which a later diagnostics comparison reads as
                // this pass's cost.
                SceneTiming.CollectTicksThisPass = 0;
                _ran = false;
                // Clearing the idle flag here means the first pass after the feature is turned
                // back on always runs.
                if (!Active || ZNet.instance == null || ZoneSystem.instance == null) { _idle = false; return true; }

                Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                SimulationDistance distance = LoadRange.Effective(ZNet.instance);
                bool transition = LoadMode.Active;

                // Every input to the pass must equal what the last real pass saw; comparing the
                // scene by reference also covers a new scene after a reload.
                bool predict = _idle && ReferenceEquals(__instance, _scene) && zone == _zone && distance.Equals(_distance) &&
                               transition == _transition && _areaVersion == _areaAt && _createdVersion == _createdAt &&
                               _portalVersion == _portalAt && _skips < SafetyEvery;
                Verification verify = SteadyFramePlugin.Cfg.VerifyIdlePass;
                // Skipping returns false, so the original and this type's postfix bookkeeping do
                // not run; the postfix sees the cleared run flag and returns.
                if (predict && !verify.On) { _skips++; Skipped++; return false; }

                // The recorded area is the square of side 2 * total + 1 zones, for example 11 by
                // 11 zones around the player for a total of 5.
                int total = distance.TotalSimulationDistance;
                _minX = zone.x - total; _maxX = zone.x + total; _minY = zone.y - total; _maxY = zone.y + total;
                _areaKnown = true;
                // Recorded even when predicted idle under verification, so the verified pass
                // becomes the new baseline.
                _scene = __instance; _zone = zone; _distance = distance; _transition = transition;
                _areaAt = _areaVersion; _createdAt = _createdVersion; _portalAt = _portalVersion;
                _skips = 0;
                _ran = true; _predicted = predict; _idle = false;

                // Taken before the original runs, so the postfix can tell whether any instance was
                // added or removed during it.
                _instancesBefore = Instances(__instance).Count;
                if (verify.On)
                {
                    _prefixEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                    SceneTiming.OverheadTicks += _prefixEnd - entered;
                }
                return true;
            }

            static bool _ran, _predicted;
            static int _instancesBefore;
            static long _prefixEnd;

            static void Postfix(ZNetScene __instance)
            {
                // Guards against a postfix after a skipped or disabled pass, and against running
                // twice for one prefix.
                if (!_ran) return;
                _ran = false;
                long entered = System.Diagnostics.Stopwatch.GetTimestamp();
                // Only a prefix under verification sets the end time, so timing is gathered only
                // on verified passes.
                bool timed = _prefixEnd != 0;

                // The question this answers is whether the pass did anything, so every
                // one of what it might have done counts; the count of objects is the
                // only way a zone the index did not know about turns into work, because
                // the unpaired sweep goes through AddInstance.
                bool changed = _areaVersion != _areaAt || _createdVersion != _createdAt || _portalVersion != _portalAt ||
                               Instances(__instance).Count != _instancesBefore;
                bool pending = Pending(__instance, NearList(__instance)) || Pending(__instance, DistantList(__instance));

                if (_predicted)
                {
                    Verification verify = SteadyFramePlugin.Cfg.VerifyIdlePass;
                    if (changed || pending) verify.Diverged($"pass predicted idle did work (changed {changed}, pending {pending}) at zone {_zone.x},{_zone.y}");
                    else verify.Agreed();
                }

                // Only a pass that did nothing, left nothing pending, has no unload backlog or
                // kept entries, and ran with the whole active area loaded may let the next one be
                // skipped.
                _idle = !changed && !pending && !ZoneUnload.Backlog && ZoneUnload.KeptListed == 0 &&
                        !ListsExtended.Present && ZoneSystem.instance.IsActiveAreaLoaded();

                // Again at the end, because a prefix can wait on the main-thread lock
                // and a creation between the two would otherwise carry into the next
                // pass's predicate.
                _areaAt = _areaVersion;
                _createdAt = _createdVersion;
                _portalAt = _portalVersion;

                if (timed)
                {
                    SceneTiming.Passes++;
                    if (_predicted)
                    {
                        SceneTiming.PredictedIdle++;
                        // The pass's own time, less the loaded-zone collection, which has its own
                        // figure.
                        SceneTiming.IdlePassTicks += entered - _prefixEnd - SceneTiming.CollectTicksThisPass;
                    }
                    SceneTiming.OverheadTicks += System.Diagnostics.Stopwatch.GetTimestamp() - entered;
                    // Reset so the next pass is timed only if its prefix records a fresh end time.
                    _prefixEnd = 0;
                }
            }
        }
    }
}
