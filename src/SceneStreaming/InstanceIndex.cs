using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // The loaded instances by zone, so the list walk can choose a zone by looking
    // it up instead of by asking every instance where it is.
    internal static class InstanceIndex
    {
        static readonly Dictionary<Vector2s, HashSet<ZDO>> ByZone = new Dictionary<Vector2s, HashSet<ZDO>>();
        /// <summary>
        /// Keyed by reference so a ZDO is found as the same object whatever its own equality says.
        /// </summary>
        static readonly Dictionary<ZDO, Vector2s> ZoneOf = new Dictionary<ZDO, Vector2s>(ReferenceComparer<ZDO>.Instance);
        /// <summary>
        /// Emptied sets are kept for reuse, so zones coming and going do not allocate a new set
        /// each time.
        /// </summary>
        static readonly Stack<HashSet<ZDO>> Pool = new Stack<HashSet<ZDO>>();

        // True while the index holds every loaded instance. The walks fall back to
        // the whole-dictionary scan when it does not.
        internal static bool Complete { get; private set; } = true;

        internal static Dictionary<Vector2s, HashSet<ZDO>>.Enumerator Zones() { return ByZone.GetEnumerator(); }
        internal static int Count { get { return ZoneOf.Count; } }
        internal static void MarkComplete() { Complete = true; }
        internal static bool TryGetFiled(ZDO zdo, out Vector2s zone) { return ZoneOf.TryGetValue(zdo, out zone); }

        static readonly System.Func<ZDO, bool> OutsideZones =
            AccessTools.MethodDelegate<System.Func<ZDO, bool>>(
                AccessTools.PropertyGetter(typeof(ZDO), "OutsideZones"));

        internal static Vector2s ZoneOfZdo(ZDO zdo)
        {
            // A ZDO outside the zones is filed under sector zero rather than its recorded sector.
            return ZoneSystem.IndexToSector(OutsideZones(zdo) ? ZoneSystem.SectorZero.Sector : zdo.GetSectorIndex().Sector);
        }

        static void File(ZDO zdo, Vector2s zone)
        {
            if (ZoneOf.TryGetValue(zdo, out Vector2s old))
            {
                // Already filed at this zone: nothing to move, and the set and map stay as they
                // are.
                if (old == zone) return;
                // Moving a ZDO takes it out of its old zone first, so it is never in two sets at
                // once.
                Unfile(zdo, old);
            }
            if (!ByZone.TryGetValue(zone, out HashSet<ZDO> set))
            {
                set = Pool.Count > 0 ? Pool.Pop() : new HashSet<ZDO>(ReferenceComparer<ZDO>.Instance);
                ByZone.Add(zone, set);
            }
            set.Add(zdo);
            ZoneOf[zdo] = zone;
        }

        // An empty zone is returned to the pool rather than kept. Without this the
        // table holds every zone that has ever been loaded; with it the table is
        // sized to what is loaded now.
        static void Unfile(ZDO zdo, Vector2s zone)
        {
            ZoneOf.Remove(zdo);
            if (ByZone.TryGetValue(zone, out HashSet<ZDO> set) && set.Remove(zdo) && set.Count == 0)
            {
                ByZone.Remove(zone);
                Pool.Push(set);
            }
        }

        internal static void Remove(ZDO zdo)
        {
            if (ZoneOf.TryGetValue(zdo, out Vector2s zone)) Unfile(zdo, zone);
        }

        internal static void Clear()
        {
            // Sets are cleared before pooling, so a set taken from the pool is always empty.
            foreach (HashSet<ZDO> set in ByZone.Values) { set.Clear(); Pool.Push(set); }
            ByZone.Clear();
            ZoneOf.Clear();
            AddedDuringPass.Clear();
        }

        // While the unload is off the index is not kept up to date, so it is
        // emptied and marked incomplete until something marks it complete again.
        static void Suspend()
        {
            // Only the first call while the unload is off empties the index; later ones return at
            // once.
            if (!Complete) return;
            Clear();
            Complete = false;
        }

        // Whatever is in the instance dictionary but not in the index, filed at
        // where it is now - not where the index last thought it was: a sector
        // change without an AddToSector call would otherwise leave instances
        // filed at their old zone and invisible to their nearby.
        internal static int Reconcile(Dictionary<ZDO, ZNetView> instances)
        {
            int filed = 0;
            foreach (ZDO zdo in instances.Keys)
            {
                // Already filed entries are left where they are; only missing ones are placed by
                // their current sector.
                if (!ZoneOf.ContainsKey(zdo)) { File(zdo, ZoneOfZdo(zdo)); filed++; }
            }
            return filed;
        }

        internal static readonly List<ZDO> AddedDuringPass = new List<ZDO>();

        [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
        static class Patch_AddInstance
        {
            static bool Prepare() { return Module.Initialises(typeof(ZoneUnload)); }

            static void Postfix(ZDO zdo)
            {
                if (zdo == null) return;
                if (!ZoneUnload.Active) { InstanceIndex.Suspend(); return; }
                // It goes in where it is now, not where the caller says: at a
                // boundary the sector it was sent from can be the wrong side of
                // the zone it actually ended up in.
                InstanceIndex.File(zdo, ZoneOfZdo(zdo));
                // The object being created by CreateObject itself is left out; only instances
                // added on the side during the create pass are recorded.
                if (_inCreatePass && zdo != _creating) AddedDuringPass.Add(zdo);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        static class Patch_CreateObjects
        {
            static void Prefix()
            {
                AddedDuringPass.Clear();
                _inCreatePass = true;
            }

            /// <summary>
            /// A finalizer so the flag is cleared even when the pass throws.
            /// </summary>
            static void Finalizer() { _inCreatePass = false; }
        }

        static bool _inCreatePass;
        static ZDO _creating;

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        static class Patch_CreateObject
        {
            static void Prefix(ZDO zdo, out ZDO __state)
            {
                __state = _creating;
                // The previous value is saved, so nested creations restore the outer one on exit.
                _creating = zdo;
            }

            /// <summary>
            /// Runs on throw as well, so a failing creation does not leave its ZDO marked as being
            /// created.
            /// </summary>
            static void Finalizer(ZDO __state) { _creating = __state; }
        }

        // Re-file only instances we already have.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
        static class Patch_AddToSector
        {
            static void Postfix(ZDO zdo)
            {
                // A ZDO not yet in the index is left to AddInstance or Reconcile, so sector moves
                // of unloaded ZDOs do not add them. It is filed as AddInstance files it, outside
                // the zones under sector zero.
                if (zdo != null && ZoneOf.ContainsKey(zdo)) File(zdo, ZoneOfZdo(zdo));
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        static class Patch_Shutdown
        {
            /// <summary>
            /// After shutdown nothing is loaded, so an empty index is complete.
            /// </summary>
            static void Postfix() { Clear(); Complete = true; }
        }
    }
}
