/*
 * Takes over three Mister containment checks while ParticleMist.Update runs, looping over one
 * cached array of instance positions instead of reading each transform on every call. The Update
 * prefix sets _inUpdate for replacement or _verify for comparison, and the finalizer clears both.
 * Positions refills the array when it is not fresh or when the list's reference or count has
 * changed. The GetDemistersSorted postfix marks the array stale. Outside Update, or while another
 * mod patches a check, Positions returns null and the game's method runs. In verify mode the
 * game's checks run, and each postfix recomputes the answer from a snapshot and reports whether
 * they match.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Housekeeping
{
    /// <summary>
    /// While ParticleMist updates, it asks the Mister checks many times, and each check reads every instance's
    /// position through its transform. Here the positions are read once per update and the checks are
    /// evaluated from that snapshot exactly as the game does. In verification mode the game's checks run and
    /// the snapshot's answer is compared with theirs.
    /// </summary>
    internal static class MistSnapshot
    {
        /// <summary>
        /// Holds the game's static instance list. Positions compares its reference and Count with
        /// those it last read.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Mister>> Instances =
            AccessTools.StaticFieldRefAccess<List<Mister>>(AccessTools.Field(typeof(Mister), "m_instances"));

        // The three checks this replaces, watched for other mods' patches.
        private static readonly ForeignPatches Others = new ForeignPatches(
            AccessTools.Method(typeof(Mister), nameof(Mister.InsideMister)),
            AccessTools.Method(typeof(Mister), nameof(Mister.IsInsideOtherMister)),
            AccessTools.Method(typeof(Mister), nameof(Mister.IsCompletelyInsideOtherMister)));

        /// <summary>
        /// The array only grows, and only its first _count entries are valid.
        /// </summary>
        private static Vector3[] _positions = new Vector3[128];
        /// <summary>
        /// _inUpdate and _verify are never both set, because one requires the verify setting off
        /// and the other requires it on.
        /// </summary>
        private static bool _inUpdate;
        private static bool _verify;

        /// <summary>
        /// False while another mod has patched one of the checks; the snapshot then stands down.
        /// </summary>
        private static bool Clean => !Others.Present;

        /// <summary>
        /// Whether the mod and this feature are switched on.
        /// </summary>
        private static bool Active => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value &&
                                      SteadyFramePlugin.Cfg.MistSnapshot.Value;

        /// <summary>
        /// Whether the positions held are those of the current list, read in this update; anything that
        /// disagrees is read again.
        /// </summary>
        private static bool _fresh;
        /// <summary>
        /// _list and _count are the list and count the positions were read from, so _positions[i]
        /// belongs to _list[i].
        /// </summary>
        private static List<Mister> _list;
        private static int _count;

        /// <summary>
        /// Returns null outside an update or while a foreign patch is present, so callers fall back
        /// to the game. For growth, a 128-slot array with 200 instances becomes max(200, 256) = 256
        /// slots, and with 300 instances it becomes 300.
        /// </summary>
        private static Vector3[] Positions(out List<Mister> list, out int count)
        {
            list = null;
            count = 0;
            if (!_inUpdate || !Clean)
            {
                return null;
            }

            var instances = Instances();
            // Even while fresh, a new list object or a changed count forces the positions to be
            // read again.
            if (!_fresh || !ReferenceEquals(instances, _list) || instances.Count != _count)
            {
                _list = instances;
                _count = instances.Count;
                if (_positions.Length < _count)
                {
                    _positions = new Vector3[Math.Max(_count, _positions.Length * 2)];
                }

                for (var i = 0; i < _count; i++)
                {
                    // Each instance's transform is read once per refill rather than once per
                    // check.
                    _positions[i] = instances[i].transform.position;
                }

                _fresh = true;
            }

            list = instances;
            count = _count;
            return _positions;
        }

        /// <summary>
        /// Takes the snapshot for the verification, as the update would, and leaves the update state as it was.
        /// </summary>
        private static void Prepare()
        {
            // Restores _inUpdate afterwards, so a verification call does not leave later prefixes
            // taking the snapshot path.
            var inUpdate = _inUpdate;
            _inUpdate = true;
            Positions(out _, out _);
            _inUpdate = inUpdate;
        }

        [HarmonyPatch(typeof(ParticleMist), "Update")]
        private static class Patch_Update
        {
            private static void Prefix()
            {
                // Both flags are worked out again every update, so a change to the settings takes
                // effect on the next frame.
                _inUpdate = Active && !SteadyFramePlugin.Cfg.VerifyMistSnapshot.On;
                _verify = Active && SteadyFramePlugin.Cfg.VerifyMistSnapshot.On;
                _fresh = false;
            }

            /// <summary>
            /// Harmony runs a finalizer even when Update throws, so the flags never remain set for
            /// calls made outside Update.
            /// </summary>
            private static void Finalizer()
            {
                _inUpdate = _verify = false;
                _fresh = false;
                _list = null; // no single frame's list held as a cache in all the time that follows
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.GetDemistersSorted))]
        private static class Patch_Sorted
        {
            // After a sort, the next check reads the positions again.
            private static void Postfix()
            {
                // The list's reference and count may be the same after this call, so only clearing
                // _fresh makes the next check read again.
                _fresh = false;
            }
        }

        /// <summary>
        /// Tells the verification setting whether the snapshot's answer agreed with the game's.
        /// </summary>
        private static void Report(bool agreed, string detail)
        {
            // Only the verify setting's Agreed or Diverged is called here; any further effect is
            // decided there.
            if (agreed)
            {
                SteadyFramePlugin.Cfg.VerifyMistSnapshot.Agreed();
            }
            else
            {
                SteadyFramePlugin.Cfg.VerifyMistSnapshot.Diverged(detail);
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.InsideMister))]
        private static class Patch_InsideMister
        {
            private static bool Prefix(Vector3 p, float radius, ref bool __result)
            {
                // The list and count come from the same snapshot as the positions, so their
                // indices line up.
                var positions = Positions(out var list, out var count);
                if (positions == null)
                {
                    return true;
                }

                for (var i = 0; i < count; i++)
                {
                    var m = list[i];
                    // For a Mister at the origin with radius 10 and height 5, and p=(8,3,0) with
                    // radius 1, the distance is about 8.54, which is less than 11, and 3-1=2 is
                    // less than 5, so the result is true.
                    if (Vector3.Distance(positions[i], p) < m.m_radius + radius && p.y - radius < positions[i].y + m.m_height)
                    {
                        __result = true;
                        // Returning false skips the game's method and hands __result to the
                        // caller. The first match ends the loop.
                        return false;
                    }
                }

                // An empty list gives false.
                __result = false;
                return false;
            }

            private static void Postfix(Vector3 p, float radius, bool __result)
            {
                // The game's method has run by this point, so __result holds its answer.
                if (!_verify || !Clean)
                {
                    return;
                }

                Prepare();
                var agreed = false;
                // The loop stops at the first hit, so agreed is the OR over all instances.
                for (var i = 0; i < _count && !agreed; i++)
                {
                    agreed = Vector3.Distance(_positions[i], p) < _list[i].m_radius + radius &&
                             p.y - radius < _positions[i].y + _list[i].m_height;
                }

                // Only the two booleans are compared, and the detail text is passed only when they
                // differ.
                Report(agreed == __result, $"InsideMister({p}, {radius}): snapshot {agreed}, game {__result}");
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.IsInsideOtherMister))]
        private static class Patch_IsInsideOtherMister
        {
            private static bool Prefix(Vector3 p, Mister ignore, ref bool __result)
            {
                var positions = Positions(out var list, out var count);
                if (positions == null)
                {
                    return true;
                }

                for (var i = 0; i < count; i++)
                {
                    var m = list[i];
                    // Unlike InsideMister, the probe has no radius of its own, and the ignored
                    // instance is skipped.
                    if (!(m == ignore) && Vector3.Distance(p, positions[i]) < m.m_radius &&
                        p.y < positions[i].y + m.m_height)
                    {
                        __result = true;
                        return false;
                    }
                }

                __result = false;
                return false;
            }

            private static void Postfix(Vector3 p, Mister ignore, bool __result)
            {
                if (!_verify || !Clean)
                {
                    return;
                }

                Prepare();
                var agreed = false;
                for (var i = 0; i < _count && !agreed; i++)
                {
                    agreed = !(_list[i] == ignore) &&
                             Vector3.Distance(p, _positions[i]) < _list[i].m_radius &&
                             p.y < _positions[i].y + _list[i].m_height;
                }

                Report(agreed == __result, $"IsInsideOtherMister({p}): snapshot {agreed}, game {__result}");
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.IsCompletelyInsideOtherMister))]
        private static class Patch_IsCompletelyInsideOtherMister
        {
            private static bool Prefix(Mister __instance, float thickness, ref bool __result)
            {
                var positions = Positions(out var list, out var count);
                if (positions == null)
                {
                    return true;
                }

                // The queried instance's own position comes from its transform, not from the
                // snapshot.
                var p = __instance.transform.position;
                for (var i = 0; i < count; i++)
                {
                    var m = list[i];
                    // For an outer Mister at the origin with radius 20 and height 10, and this one
                    // at (5,0,0) with radius 10, height 4 and thickness 2, 5+10+2=17 is less than
                    // 20 and 4 is less than 10, so it is completely inside.
                    if (!(m == __instance) &&
                        Vector3.Distance(p, positions[i]) + __instance.m_radius + thickness < m.m_radius &&
                        p.y + __instance.m_height < positions[i].y + m.m_height)
                    {
                        __result = true;
                        return false;
                    }
                }

                __result = false;
                return false;
            }

            private static void Postfix(Mister __instance, float thickness, bool __result)
            {
                if (!_verify || !Clean)
                {
                    return;
                }

                Prepare();
                // The transform is read here in the same way the prefix reads it, so both paths
                // test the same point.
                var p = __instance.transform.position;
                var agreed = false;
                for (var i = 0; i < _count && !agreed; i++)
                {
                    agreed = !(_list[i] == __instance) &&
                             Vector3.Distance(p, _positions[i]) + __instance.m_radius + thickness < _list[i].m_radius &&
                             p.y + __instance.m_height < _positions[i].y + _list[i].m_height;
                }

                Report(agreed == __result, $"IsCompletelyInsideOtherMister: snapshot {agreed}, game {__result}");
            }
        }
    }
}
