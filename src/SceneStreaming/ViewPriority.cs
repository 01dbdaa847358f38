/*
 * Two transpiler steps on ZNetScene.CreateObjectsSorted route its distance weighting through
 * Weight and its list sort through ViewPriority.Sort. While LoadMode is active, Weight scales each
 * object's squared distance by how far the object lies behind the main camera, and it adds
 * DeferMark for deferrable objects. Compare then puts every marked object after all unmarked ones.
 * Compare reads the mark from m_tempSortValue, so it relies on the weight having been stored there
 * before sorting. With the plugin disabled or outside a load, both steps fall back to the plain
 * distance and the original comparison.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // During a load the creation queue is weighed by view: objects behind the camera
    // count as farther away. Plain scenery away from the arrival's neighbourhood is
    // deferred to the end of the queue, never dropped.
    internal static class ViewPriority
    {
        /// <summary>
        /// Counts each Weight call that returned a deferred value. Nothing here resets it, so it
        /// keeps growing across loads and frames.
        /// </summary>
        public static int Deferred { get; private set; }

        private const float BehindPenalty = 4.0f;
        /// <summary>
        /// Compare treats any weight at or above this value as deferred. An unmarked squared
        /// distance reaches it only beyond about 31,623 units.
        /// </summary>
        private const float DeferMark = 1e9f;

        // The sort loop asks once per creatable object; the camera is read once a frame.
        private static int _viewFrame = -1;
        /// <summary>
        /// This is false when Camera.main was null at the frame's first call, and the whole frame
        /// then uses plain distance.
        /// </summary>
        private static bool _haveView;
        private static Vector3 _eye, _forward;
        /// <summary>
        /// Keyed by prefab hash. Entries are never removed, so each prefab's answer is worked out
        /// once and then reused.
        /// </summary>
        private static readonly Dictionary<int, bool> _neverDefer = new Dictionary<int, bool>();

        public static float Weight(Vector3 refPos, Vector3 objPos, ZDO zdo)
        {
            float distSqr = Utils.DistanceSqr(refPos, objPos);
            // Outside a load the result equals the plain squared distance the original code used.
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value
                || !LoadMode.Active)
                return distSqr;

            // The deferral test runs before the camera read, so deferred objects get no view
            // penalty, only plain distance plus the mark.
            if (Deferrable(zdo, objPos))
            {
                Deferred++;
                return distSqr + DeferMark;
            }

            // frameCount changes once a frame, so the camera transform is read on the first call
            // of each frame and cached for the rest of it.
            if (_viewFrame != Time.frameCount)
            {
                _viewFrame = Time.frameCount;
                var cam = Camera.main;
                _haveView = cam != null;
                if (_haveView)
                {
                    _eye = cam.transform.position;
                    _forward = cam.transform.forward;
                }
            }
            if (!_haveView)
                return distSqr;

            var toObj = objPos - _eye;
            // An object at the eye has no usable direction, so normalising is skipped and plain
            // distance is used.
            if (toObj.sqrMagnitude < 0.001f) return distSqr;

            float dot = Vector3.Dot(_forward, toObj.normalized); // -1 behind .. +1 ahead
            // At dot 1 (straight ahead) the factor is 1, at dot 0 (to the side) it is 2.5, and at
            // dot -1 (behind) it is 4. An object 10 m directly behind therefore weighs 400, the
            // same as one 20 m ahead.
            float penalty = Mathf.Lerp(BehindPenalty, 1f, (dot + 1f) * 0.5f);
            return distSqr * penalty;
        }

        // Only outside the 3×3 zones around the load's target, and only default-type
        // objects whose prefab is not a piece, building part or terrain change.
        private static bool Deferrable(ZDO zdo, Vector3 objPos)
        {
            // Cfg is not null-checked here, because Weight only calls this after its own check.
            if (zdo == null || !SteadyFramePlugin.Cfg.PortalDeferNature.Value) return false;

            Vector2s target = ZoneSystem.GetZone(LoadMode.Target);
            Vector2s sector = ZoneSystem.GetZone(objPos);
            // A Chebyshev distance of at most one zone from the target's zone covers the 3×3
            // block, which is never deferred.
            if (Mathf.Abs(sector.x - target.x) <= 1 && Mathf.Abs(sector.y - target.y) <= 1)
                return false;

            if (zdo.Type != ZDO.ObjectType.Default) return false;
            return !NeverDefer(zdo.GetPrefab());
        }

        // Cached per prefab hash; an unknown prefab is never deferred.
        private static bool NeverDefer(int prefabHash)
        {
            bool cached;
            if (_neverDefer.TryGetValue(prefabHash, out cached)) return cached;

            // The default is never-defer, so with no ZNetScene instance or an unknown prefab the
            // object keeps its place. That answer is cached as well.
            bool neverDefer = true;
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                // A prefab with any of these four components is never deferred; only a prefab with
                // none of them may be.
                neverDefer = prefab == null
                    || prefab.GetComponent<Piece>() != null
                    || prefab.GetComponent<WearNTear>() != null
                    || prefab.GetComponent<TerrainComp>() != null
                    || prefab.GetComponent<TerrainModifier>() != null;
            }
            _neverDefer[prefabHash] = neverDefer;
            return neverDefer;
        }

        // Deferral on during a load uses the deferring comparer; otherwise the original
        // sort runs.
        public static void Sort(List<ZDO> list, System.Comparison<ZDO> vanilla)
        {
            if (list == null) return;
            // With PortalDeferNature off the original comparison runs, although during a load
            // Weight's view penalty has still shaped the sort values.
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value
                || !SteadyFramePlugin.Cfg.PortalDeferNature.Value || !LoadMode.Active)
            {
                list.Sort(vanilla);
                return;
            }
            list.Sort(Compare);
        }

        private static int Compare(ZDO x, ZDO y)
        {
            // A sort value at or above DeferMark marks a deferred object.
            bool xDef = x.m_tempSortValue >= DeferMark;
            bool yDef = y.m_tempSortValue >= DeferMark;
            // Deferred objects always sort after non-deferred ones, whatever their type.
            if (xDef != yDef) return xDef ? 1 : -1;
            // Within the same deferral group, higher ObjectType values come first, then smaller
            // weights.
            if (x.Type != y.Type) return ((int)y.Type).CompareTo((int)x.Type);
            return Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue);
        }
    }

    /// <summary>
    /// Applies the weighting swap first and the sort swap second. Any failure in the weighting step
    /// returns before the sort is touched.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    static class Patch_ZNetScene_CreateObjectsSorted_View
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var dist = AccessTools.Method(typeof(Utils), nameof(Utils.DistanceSqr));
            var weight = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Weight));
            if (dist == null || weight == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] Utils.DistanceSqr unavailable; view priority disabled");
                return code;
            }

            int calls = 0;
            foreach (var ins in code)
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == dist)
                    calls++;
            // Without exactly one DistanceSqr call it is unclear which weighting to replace, so
            // the IL is returned unchanged.
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError(
                    $"[portal] expected one DistanceSqr call in CreateObjectsSorted, found {calls}; view priority disabled");
                return code;
            }

            // The weigher needs the object's ZDO: the load of the ZDO that precedes the
            // GetPosition call before DistanceSqr is duplicated as its third argument.
            var getPosition = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetPosition));
            for (int i = 0; i < code.Count; i++)
            {
                var ins = code[i];
                if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt) continue;
                if (ins.operand as System.Reflection.MethodInfo != dist) continue;

                // The expected IL is a load of the ZDO, then GetPosition, then DistanceSqr. The
                // check i < 2 keeps the lookup two instructions back inside the list.
                if (i < 2 || getPosition == null
                    || (code[i - 1].opcode != OpCodes.Call && code[i - 1].opcode != OpCodes.Callvirt)
                    || code[i - 1].operand as System.Reflection.MethodInfo != getPosition)
                {
                    SteadyFramePlugin.Log.LogError(
                        "[portal] DistanceSqr in CreateObjectsSorted is not preceded by ZDO.GetPosition; view priority disabled");
                    return code;
                }

                var load = code[i - 2];
                if (!IsPlainLoad(load))
                {
                    SteadyFramePlugin.Log.LogError(
                        "[portal] the ZDO before GetPosition in CreateObjectsSorted is not a plain load; view priority disabled");
                    return code;
                }
                // Inserting the copy at i pushes the ZDO after the position, so the stack holds
                // refPos, objPos and zdo in Weight's parameter order. The old DistanceSqr call
                // moves to i + 1.
                code.Insert(i, new CodeInstruction(load.opcode, load.operand));
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = weight;
                break;
            }

            // The sort is only replaced once the weighting swap has gone in.
            return ReplaceSort(code);
        }

        private static bool IsPlainLoad(CodeInstruction ins)
        {
            OpCode op = ins.opcode;
            // Only plain loads of a local or an argument qualify, since repeating them with the
            // same operand pushes the same value again.
            return op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3
                || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc
                || op == OpCodes.Ldarg_0 || op == OpCodes.Ldarg_1 || op == OpCodes.Ldarg_2 || op == OpCodes.Ldarg_3
                || op == OpCodes.Ldarg_S || op == OpCodes.Ldarg;
        }

        // The one sort in the method: List<ZDO>.Sort(Comparison<ZDO>) on the candidate
        // list, routed through ViewPriority.Sort with the original comparison.
        private static System.Collections.Generic.List<CodeInstruction> ReplaceSort(
            System.Collections.Generic.List<CodeInstruction> code)
        {
            var listSort = AccessTools.Method(typeof(System.Collections.Generic.List<ZDO>), "Sort",
                new[] { typeof(System.Comparison<ZDO>) });
            var deferred = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Sort));
            if (listSort == null || deferred == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] List<ZDO>.Sort unavailable; nature deferral disabled");
                return code;
            }

            int calls = 0;
            foreach (var ins in code)
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == listSort)
                    calls++;
            // Zero or several Sort calls leave the sort unchanged, while the weighting swap
            // already made stays in place.
            if (calls != 1)
            {
                SteadyFramePlugin.Log.LogError(
                    $"[portal] expected one Sort call in CreateObjectsSorted, found {calls}; nature deferral disabled");
                return code;
            }

            foreach (var ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand as System.Reflection.MethodInfo == listSort)
                {
                    // The list and the original comparison on the stack become ViewPriority.Sort's
                    // two arguments.
                    ins.opcode = OpCodes.Call; // instance still on the stack
                    ins.operand = deferred;
                    break;
                }
            }
            return code;
        }
    }
}
