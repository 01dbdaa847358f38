using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    /// <summary>While a transition is loading, orders object creation by view direction and
    ///          moves objects that are not structures and lie outside the target's
    ///          neighbouring zones to the back of the queue, with vanilla's distance order
    ///          intact behind them.</summary>
    internal static class ViewPriority
    {
        /// <summary>
        /// Weight multiplier for an object straight behind the camera; one straight ahead keeps its
        /// plain squared distance.
        /// </summary>
        private const float BehindPenalty = 4f;

        /// <summary>Added to the deferred group's weight, so any deferred object sorts
        ///          after any unpenalised one.</summary>
        private const float DeferMark = 1000000000f;

        private static bool _haveView;
        private static Vector3 _eye;
        private static Vector3 _forward;
        private static int _viewFrame = -1;

        /// <summary>Cached per prefab, so the prefab lookup runs once per prefab rather than
        ///          once per object.</summary>
        private static readonly Dictionary<int, bool> _isPiece = new Dictionary<int, bool>();

        public static int Deferred { get; private set; }

        /// <summary>The sort value replacing vanilla's squared distance. Smaller spawns first.
        ///          A deferred object gets DeferMark added; otherwise the distance is scaled
        ///          up to BehindPenalty for objects behind the camera.</summary>
        public static float Weight(Vector3 refPos, Vector3 objPos, ZDO zdo)
        {
            // Computed first so every early return gives exactly the value the replaced
            // DistanceSqr call gave.
            float dist = Utils.DistanceSqr(refPos, objPos);
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value
                || !Transitions.LoadMode.Active)
            {
                return dist;
            }

            // Tested before the view scaling, so deferred objects are ordered among themselves by
            // plain distance alone.
            if (Deferrable(zdo, objPos))
            {
                Deferred++;
                return dist + DeferMark;
            }

            // The camera is read once per frame and shared by every object weighed in that frame;
            // -1 matches no frame, so the first call always samples.
            if (_viewFrame != Time.frameCount)
            {
                _viewFrame = Time.frameCount;
                Camera cam = Camera.main;
                _haveView = cam != null;
                if (_haveView)
                {
                    _eye = cam.transform.position;
                    _forward = cam.transform.forward;
                }
            }

            if (!_haveView)
            {
                return dist;
            }

            Vector3 toObj = objPos - _eye;
            // Within about 0.03 units of the camera the direction means nothing, so the distance
            // goes unscaled.
            if (toObj.sqrMagnitude < 0.001f)
            {
                return dist;
            }

            float cos = Vector3.Dot(_forward, toObj.normalized);
            // Ahead, cos 1 gives weight 1; side-on, cos 0 gives 2.5; behind, cos -1 gives 4.
            // Squared distance 100 straight behind becomes 400.
            float weight = Mathf.Lerp(BehindPenalty, 1f, (cos + 1f) * 0.5f);
            return dist * weight;
        }

        /// <summary>Default-type objects outside the zones next to the load target, unless
        ///          they are structures.</summary>
        private static bool Deferrable(ZDO zdo, Vector3 objPos)
        {
            if (zdo == null || !SteadyFramePlugin.Cfg.PortalDeferNature.Value)
            {
                return false;
            }

            Vector2s target = ZoneSystem.GetZone(Transitions.LoadMode.Target);
            Vector2s zone = ZoneSystem.GetZone(objPos);
            // The 3x3 block of zones centred on the target's zone is never deferred; for target
            // zone (5,-2) that is x 4 to 6, y -3 to -1.
            if (Mathf.Abs(zone.x - target.x) <= 1 && Mathf.Abs(zone.y - target.y) <= 1)
            {
                return false;
            }

            if (zdo.Type != ZDO.ObjectType.Default)
            {
                return false;
            }

            return !NeverDefer(zdo.GetPrefab());
        }

        /// <summary>Structures and terrain edits are never deferred, and a prefab that cannot
        ///          be found counts as one. Deciding on the component rather than a name list
        ///          covers custom structures too.</summary>
        private static bool NeverDefer(int prefabHash)
        {
            // The cache is never cleared, so the first answer for a hash holds from then on,
            // including the fallback below.
            if (_isPiece.TryGetValue(prefabHash, out bool cached))
            {
                return cached;
            }

            // With no scene yet, or no prefab for the hash, the object stays in normal order.
            bool structure = true;
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                structure = prefab == null
                    || prefab.GetComponent<Piece>() != null
                    || prefab.GetComponent<WearNTear>() != null
                    || prefab.GetComponent<TerrainComp>() != null
                    || prefab.GetComponent<TerrainModifier>() != null;
            }
            _isPiece[prefabHash] = structure;
            return structure;
        }

        /// <summary>Deferred last, then by type with the higher value first, then the
        ///          weight.</summary>
        public static void Sort(List<ZDO> list, System.Comparison<ZDO> vanilla)
        {
            if (list == null)
            {
                return;
            }
            // Without the defer option Weight never adds DeferMark, so vanilla's own comparison is
            // kept.
            if (SteadyFramePlugin.Cfg == null || !SteadyFramePlugin.Cfg.Enabled.Value
                || !SteadyFramePlugin.Cfg.PortalDeferNature.Value || !Transitions.LoadMode.Active)
            {
                list.Sort(vanilla);
                return;
            }
            list.Sort(Compare);
        }

        private static int Compare(ZDO x, ZDO y)
        {
            // Anything at or above DeferMark counts as deferred, so an undeferred weight must stay
            // below it; with the 4x penalty that holds up to a distance of about 15,800.
            bool xDeferred = x.m_tempSortValue >= DeferMark;
            bool yDeferred = y.m_tempSortValue >= DeferMark;
            if (xDeferred != yDeferred)
            {
                return xDeferred ? 1 : -1;
            }
            if (x.Type != y.Type)
            {
                return ((int)y.Type).CompareTo((int)x.Type);
            }
            return Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    internal static class Patch_ZNetScene_CreateObjectsSorted_View
    {
        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);

            var distance = AccessTools.Method(typeof(Utils), nameof(Utils.DistanceSqr));
            var weight = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Weight));
            if (distance == null || weight == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] Utils.DistanceSqr unavailable; view priority disabled");
                return code;
            }

            // Exactly one call is required; any other count means the method differs from what the
            // rewrite expects, and it is left untouched.
            int sites = 0;
            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand is MethodInfo m && m == distance)
                {
                    sites++;
                }
            }
            if (sites != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one DistanceSqr call in CreateObjectsSorted, found {sites}; view priority disabled");
                return code;
            }

            var getPosition = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetPosition));
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction ins = code[i];
                if (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt)
                {
                    continue;
                }
                if (!(ins.operand is MethodInfo m) || m != distance)
                {
                    continue;
                }

                // Expected shape: load ZDO, call GetPosition, call DistanceSqr. The i < 2 test
                // keeps code[i - 2] in range.
                if (i < 2 || getPosition == null
                    || (code[i - 1].opcode != OpCodes.Call && code[i - 1].opcode != OpCodes.Callvirt)
                    || !(code[i - 1].operand is MethodInfo gp) || gp != getPosition)
                {
                    SteadyFramePlugin.Log.LogError("[portal] DistanceSqr in CreateObjectsSorted is not preceded by ZDO.GetPosition; view priority disabled");
                    return code;
                }
                // The ZDO load is emitted a second time, which only a local or argument load can
                // do, since it takes nothing from the stack and has no side effects.
                if (!IsPlainLoad(code[i - 2]))
                {
                    SteadyFramePlugin.Log.LogError("[portal] the ZDO before GetPosition in CreateObjectsSorted is not a plain load; view priority disabled");
                    return code;
                }

                CodeInstruction zdo = code[i - 2];
                // The copy goes after GetPosition, so the stack reads refPos, objPos, zdo,
                // matching Weight's parameters; it carries no labels, so jumps land where they
                // did.
                code.Insert(i, new CodeInstruction(zdo.opcode, zdo.operand));
                // Rewritten in place, so labels and blocks on the original call stay on it.
                code[i + 1].opcode = OpCodes.Call;
                code[i + 1].operand = weight;
                break;
            }

            // Reached only when the weight rewrite succeeded, so the sort is never replaced
            // without the weights it reads.
            return ReplaceSort(code);
        }

        private static bool IsPlainLoad(CodeInstruction ins)
        {
            OpCode op = ins.opcode;
            return op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2
                || op == OpCodes.Ldloc_3 || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc
                || op == OpCodes.Ldarg_0 || op == OpCodes.Ldarg_1 || op == OpCodes.Ldarg_2
                || op == OpCodes.Ldarg_3 || op == OpCodes.Ldarg_S || op == OpCodes.Ldarg;
        }

        /// <summary>Replaces the single List&lt;ZDO&gt;.Sort(Comparison) call with
        ///          ViewPriority.Sort, which takes the same list and comparison from the
        ///          stack.</summary>
        private static System.Collections.Generic.List<CodeInstruction>
            ReplaceSort(System.Collections.Generic.List<CodeInstruction> code)
        {
            // The instance call leaves the list and then the comparison on the stack, which is
            // what the static ViewPriority.Sort takes.
            var sort = AccessTools.Method(typeof(System.Collections.Generic.List<ZDO>), "Sort",
                new[] { typeof(System.Comparison<ZDO>) });
            var ours = AccessTools.Method(typeof(ViewPriority), nameof(ViewPriority.Sort));
            if (sort == null || ours == null)
            {
                SteadyFramePlugin.Log.LogError("[portal] List<ZDO>.Sort unavailable; nature deferral disabled");
                return code;
            }

            int sites = 0;
            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && ins.operand is MethodInfo m && m == sort)
                {
                    sites++;
                }
            }
            if (sites != 1)
            {
                SteadyFramePlugin.Log.LogError($"[portal] expected one Sort call in CreateObjectsSorted, found {sites}; nature deferral disabled");
                return code;
            }

            foreach (CodeInstruction ins in code)
            {
                if ((ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt)
                    || !(ins.operand is MethodInfo m) || m != sort)
                {
                    continue;
                }
                // Call, not Callvirt, because the target is static.
                ins.opcode = OpCodes.Call;
                ins.operand = ours;
                break;
            }
            return code;
        }
    }
}
