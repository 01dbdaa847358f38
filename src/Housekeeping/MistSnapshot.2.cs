using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Housekeeping
{
    // While ParticleMist.Update runs, the mist tests read the mists' positions
    // from one snapshot instead of each mist's transform on every call. The
    // snapshot is rebuilt when the list changes or GetDemistersSorted was
    // called. Only applies while no other mod patches the mist tests. In verify
    // mode the game's own answer is kept and compared with the snapshot's.
    internal static class MistSnapshot
    {
        static readonly AccessTools.FieldRef<List<Mister>> Instances =
            AccessTools.StaticFieldRefAccess<List<Mister>>(AccessTools.Field(typeof(Mister), "m_instances"));

        static readonly ForeignPatches Others = new ForeignPatches(
            AccessTools.Method(typeof(Mister), nameof(Mister.InsideMister)),
            AccessTools.Method(typeof(Mister), nameof(Mister.IsInsideOtherMister)),
            AccessTools.Method(typeof(Mister), nameof(Mister.IsCompletelyInsideOtherMister)));
        /// <summary>
        /// The array grows by doubling and is never shrunk. Only the first _count entries are
        /// valid.
        /// </summary>
        static Vector3[] _positions = new Vector3[128];

        static bool _inUpdate;
        static bool _verify;
        static bool _fresh;
        static List<Mister> _list;
        static int _count;

        /// <summary>
        /// If another mod patches a mist test, the snapshot is bypassed so that mod's behaviour is
        /// not skipped.
        /// </summary>
        static bool _clean => !Others.Present;
        static bool Active => SteadyFramePlugin.Cfg != null
            && SteadyFramePlugin.Cfg.Enabled.Value && SteadyFramePlugin.Cfg.MistSnapshot.Value;

        // The mists' positions for the rest of this Update, rebuilt when the
        // list changed or the snapshot is no longer fresh.
        static Vector3[] Positions(out List<Mister> list, out int count)
        {
            list = null; count = 0;
            if (!_inUpdate || !_clean) return null;
            var inst = Instances();
            // A different list instance, a changed count, or a cleared _fresh flag each force the
            // positions to be rebuilt.
            if (!_fresh || inst != _list || inst.Count != _count)
            {
                _list = inst;
                _count = inst.Count;
                if (_positions.Length < _count)
                    _positions = new Vector3[System.Math.Max(_count, _positions.Length * 2)];
                for (int i = 0; i < _count; i++) _positions[i] = inst[i].transform.position;
                _fresh = true;
            }
            list = inst;
            count = _count;
            return _positions;
        }

        // Fills the snapshot for the verify path, which otherwise leaves it unused.
        static void Prepare()
        {
            // _inUpdate is only false here in verify mode; it is raised briefly so Positions fills
            // the snapshot, then put back so the prefixes keep deferring to the game.
            bool was = _inUpdate;
            _inUpdate = true;
            Positions(out _, out _);
            _inUpdate = was;
        }

        static void Report(bool agreed, string detail)
        {
            if (agreed) SteadyFramePlugin.Cfg.VerifyMistSnapshot.Agreed();
            else SteadyFramePlugin.Cfg.VerifyMistSnapshot.Diverged(detail);
        }

        [HarmonyPatch(typeof(ParticleMist), "Update")]
        static class Patch_Update
        {
            static void Prefix()
            {
                // Verify and snapshot modes exclude each other. In verify mode the prefixes return
                // true, so the game answers and the postfixes compare.
                _inUpdate = Active && !SteadyFramePlugin.Cfg.VerifyMistSnapshot.On;
                _verify = Active && SteadyFramePlugin.Cfg.VerifyMistSnapshot.On;
                // Every Update starts from a fresh read of the positions, because mists may have
                // moved since the last frame.
                _fresh = false;
            }

            // Scoped to the call of the patched method, and off on a throw too.
            static void Finalizer()
            {
                // A finalizer runs even when Update throws, so the flags can never leak into mist
                // tests called outside Update.
                _inUpdate = _verify = false;
                _fresh = false;
                // The list reference is dropped so that the next Update cannot take a stale list
                // for an unchanged one.
                _list = null;
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.GetDemistersSorted))]
        static class Patch_Sorted
        {
            /// <summary>
            /// GetDemistersSorted may reorder the list without changing its count, which would
            /// leave the positions misaligned by index.
            /// </summary>
            static void Postfix() => _fresh = false;
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.InsideMister))]
        static class Patch_InsideMister
        {
            static bool Prefix(Vector3 p, float radius, ref bool __result)
            {
                var pos = Positions(out var inst, out int count);
                if (pos == null) return true;
                for (int i = 0; i < count; i++)
                {
                    var d = inst[i];
                    // Both bounds are strict, matching the verify comparison: a point exactly at
                    // radius plus radius counts as outside.
                    if (Vector3.Distance(pos[i], p) >= d.m_radius + radius) continue;
                    if (p.y - radius >= pos[i].y + d.m_height) continue;
                    __result = true;
                    return false;
                }
                __result = false;
                return false;
            }

            static void Postfix(Vector3 p, float radius, bool __result)
            {
                if (!_verify || !_clean) return;
                Prepare();
                bool inside = false;
                for (int i = 0; i < _count && !inside; i++)
                    inside = Vector3.Distance(_positions[i], p) < _list[i].m_radius + radius
                        && p.y - radius < _positions[i].y + _list[i].m_height;
                Report(inside == __result,
                    $"InsideMister({p}, {radius}): snapshot {inside}, game {__result}");
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.IsInsideOtherMister))]
        static class Patch_IsInsideOtherMister
        {
            static bool Prefix(Vector3 p, Mister ignore, ref bool __result)
            {
                var pos = Positions(out var inst, out int count);
                if (pos == null) return true;
                for (int i = 0; i < count; i++)
                {
                    var d = inst[i];
                    if (d == ignore) continue;
                    if (Vector3.Distance(p, pos[i]) >= d.m_radius) continue;
                    if (p.y >= pos[i].y + d.m_height) continue;
                    __result = true;
                    return false;
                }
                __result = false;
                return false;
            }

            static void Postfix(Vector3 p, Mister ignore, bool __result)
            {
                if (!_verify || !_clean) return;
                Prepare();
                bool inside = false;
                for (int i = 0; i < _count && !inside; i++)
                    inside = _list[i] != ignore
                        && Vector3.Distance(p, _positions[i]) < _list[i].m_radius
                        && p.y < _positions[i].y + _list[i].m_height;
                Report(inside == __result,
                    $"IsInsideOtherMister({p}): snapshot {inside}, game {__result}");
            }
        }

        [HarmonyPatch(typeof(Mister), nameof(Mister.IsCompletelyInsideOtherMister))]
        static class Patch_IsCompletelyInsideOtherMister
        {
            static bool Prefix(Mister __instance, float thickness, ref bool __result)
            {
                var pos = Positions(out var inst, out int count);
                if (pos == null) return true;
                var at = __instance.transform.position;
                for (int i = 0; i < count; i++)
                {
                    var d = inst[i];
                    if (d == __instance) continue;
                    // The mist counts as completely inside only when its far edge plus the
                    // thickness falls strictly within the other mist's radius.
                    if (Vector3.Distance(at, pos[i]) + __instance.m_radius + thickness >= d.m_radius) continue;
                    if (at.y + __instance.m_height >= pos[i].y + d.m_height) continue;
                    __result = true;
                    return false;
                }
                __result = false;
                return false;
            }

            static void Postfix(Mister __instance, float thickness, bool __result)
            {
                if (!_verify || !_clean) return;
                Prepare();
                var at = __instance.transform.position;
                bool inside = false;
                for (int i = 0; i < _count && !inside; i++)
                    inside = _list[i] != __instance
                        && Vector3.Distance(at, _positions[i]) + __instance.m_radius + thickness < _list[i].m_radius
                        && at.y + __instance.m_height < _positions[i].y + _list[i].m_height;
                Report(inside == __result,
                    $"IsCompletelyInsideOtherMister: snapshot {inside}, game {__result}");
            }
        }
    }
}
