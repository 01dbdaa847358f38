/*
 * Temporarily widens the ZDO send window for chosen peers. Open stores a deadline per peer uid.
 * The transpiler finds two places in ZDOMan.SendZDOs that load the window value and injects a call
 * to Budget right after each load. Budget multiplies the window only when the peer being sent to
 * has an unexpired deadline. KeepOnly drops peers that are gone. PeerOf reads ZDOPeer.m_peer
 * through reflection, so Budget can get from the ZDOPeer argument to the peer's uid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Transitions
{
    internal static class SendBoost
    {
        /// <summary>
        /// Used only to compare against the window found in SendZDOs when writing log messages.
        /// </summary>
        internal const int Vanilla = 10240;
        private const int MaxFactor = 16;
        private const int Ceiling = 262144;

        internal static bool Applied { get; set; }

        // Reflection rather than a direct reference: if the running build changed this shape, SteadyFrame must
        // still type-load and let every other hook apply.
        private static AccessTools.FieldRef<object, ZNetPeer> ResolvePeer()
        {
            var type = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            try { return type != null ? AccessTools.FieldRefAccess<ZNetPeer>(type, "m_peer") : null; }
            catch (Exception) { return null; }
        }

        public static void Open(long uid)
        {
            if (SteadyFramePlugin.Cfg == null) return;
            // Opening again overwrites the earlier deadline rather than extending it. A negative
            // duration is clamped to 0, which gives a window that ends at once.
            _until[uid] = Time.realtimeSinceStartup + Mathf.Max(0f, Tuning.SendBoostSeconds);
        }

        // Drops the windows of peers that are no longer present.
        public static void KeepOnly(HashSet<long> present)
        {
            if (_until.Count == 0) return;
            // Uids are collected first and removed afterwards, because removing keys while
            // enumerating the dictionary would throw.
            foreach (var uid in _until.Keys)
                if (!present.Contains(uid)) _gone.Add(uid);
            foreach (var uid in _gone) _until.Remove(uid);
            _gone.Clear();
        }

        // Called from inside SendZDOs with the peer that send already resolved.
        public static int Budget(int window, object peer)
        {
            // Every case where the boost is disabled or not ready returns the window unchanged, so
            // the patched method then behaves as it did before.
            if (window <= 0 || _until.Count == 0 || peer == null || PeerOf == null || SteadyFramePlugin.Cfg == null
                || !SteadyFramePlugin.Cfg.Enabled.Value || !SteadyFramePlugin.Cfg.PortalSendBoost.Value) return window;
            var z = PeerOf(peer);
            if (z == null || !_until.TryGetValue(z.m_uid, out float end)) return window;
            // An expired entry is removed lazily here, on the first send after its deadline.
            if (Time.realtimeSinceStartup > end) { _until.Remove(z.m_uid); return window; }

            // The factor is clamped to 1..16 and the product is computed in long before capping,
            // so it cannot overflow. The cap is max(window, 262144), so the result is never below
            // the window. Example: 10240 × 8 gives 81920. A window of 300000 already exceeds the
            // ceiling, so it stays 300000.
            return (int)Math.Min((long)window * Mathf.Clamp(Tuning.SendBoostFactor, 1, MaxFactor), Math.Max(window, Ceiling));
        }

        /// <summary>
        /// Maps a peer uid to a realtimeSinceStartup deadline.
        /// </summary>
        private static readonly Dictionary<long, float> _until = new Dictionary<long, float>();

        // Null when the running build lacks the nested type, which disables this hook like every other miss
        // instead of taking the mod's type initialiser down with it.
        internal static readonly AccessTools.FieldRef<object, ZNetPeer> PeerOf = ResolvePeer();

        /// <summary>
        /// Reused scratch list for KeepOnly, so pruning allocates nothing.
        /// </summary>
        private static readonly List<long> _gone = new List<long>();
    }

    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_ZDOMan_SendZDOs_Boost
    {
        /// <summary>
        /// Harmony supplies the original method so the ZDOPeer parameter's argument index can be
        /// found.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var code = new List<CodeInstruction>(instructions);
            var hook = AccessTools.Method(typeof(SendBoost), nameof(SendBoost.Budget));
            int peerArg = PeerArgument(original);
            if (hook == null || SendBoost.PeerOf == null || peerArg < 0)
            {
                SteadyFramePlugin.Log.LogError("[portal] SendZDOs peer or send budget hook unavailable; send boost disabled");
                return code;
            }

            // The queue local may be -1 (not found). The budget search then accepts only a single
            // candidate, and the gate is skipped.
            int queue = QueueLocal(code);
            int budget = BudgetSite(code, queue);
            if (budget < 0)
            {
                SteadyFramePlugin.Log.LogError("[portal] the round budget in SendZDOs is not a plain value minus the send queue size; another mod has rewritten the method; send boost disabled");
                return code;
            }
            int gate = queue < 0 ? -1 : GateSite(code, queue);

            // The window is described before the insertions, which shift the indices.
            string found = Describe(code[budget]);
            var sites = new List<int> { budget };
            if (gate >= 0) sites.Add(gate);
            sites.Sort();
            // Inserting from the highest index keeps the lower site's index valid. After each
            // window load, the stack holds the window; the peer argument and the call then replace
            // it with Budget's result.
            for (int i = sites.Count - 1; i >= 0; i--)
                code.InsertRange(sites[i] + 1, new[] { LoadArgument(peerArg), new CodeInstruction(OpCodes.Call, hook) });

            if (gate < 0)
                SteadyFramePlugin.Log.LogWarning($"[portal] send boost raises the round budget of {found} only: the round threshold in SendZDOs is not a comparison against a plain value; another mod has changed it");
            else if (found != SendBoost.Vanilla.ToString())
                SteadyFramePlugin.Log.LogInfo($"[portal] send window is {found}, not the vanilla {SendBoost.Vanilla}; send boost multiplies what is there");
            SendBoost.Applied = true;
            return code;
        }

        /// <summary>
        /// Finds the first call to a method named GetSendQueueSize whose result is stored straight
        /// into a local, and returns that local's index.
        /// </summary>
        private static int QueueLocal(List<CodeInstruction> code)
        {
            for (int i = 0; i + 1 < code.Count; i++)
                if ((code[i].opcode == OpCodes.Callvirt || code[i].opcode == OpCodes.Call)
                    && code[i].operand is MethodInfo ask && ask.Name == "GetSendQueueSize"
                    && TryStore(code[i + 1], out int local))
                    return local;
            return -1;
        }

        /// <summary>
        /// Looks for the pattern window value, load local, subtract. When the queue local is known,
        /// the loaded local must be that one.
        /// </summary>
        private static int BudgetSite(List<CodeInstruction> code, int queue)
        {
            int first = -1;
            int subtractions = 0;
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!IsWindow(code[i]) || !TryLoad(code[i + 1], out int local) || (queue >= 0 && local != queue)
                    || (code[i + 2].opcode != OpCodes.Sub && code[i + 2].opcode != OpCodes.Sub_Ovf))
                    continue;
                subtractions++;
                if (first < 0) first = i;
            }
            // With the send queue known, the first site subtracting it is the budget; without it, only a single
            // candidate is trusted.
            return (queue >= 0 || subtractions == 1) ? first : -1;
        }

        /// <summary>
        /// Looks for the pattern load queue local, window value, compare or branch. It returns the
        /// window instruction's index so the hook is inserted right after that value.
        /// </summary>
        private static int GateSite(List<CodeInstruction> code, int queue)
        {
            for (int i = 0; i + 2 < code.Count; i++)
                if (TryLoad(code[i], out int local) && local == queue
                    && IsWindow(code[i + 1]) && Array.IndexOf(Compares, code[i + 2].opcode) >= 0)
                    return i + 1;
            return -1;
        }

        // Argument indices are instance-inclusive, hence the offset.
        private static int PeerArgument(MethodBase method)
        {
            // Returns -1 when the method or the ZDOPeer type is missing or no parameter has that
            // type. The transpiler then turns the boost off.
            var type = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            if (method == null || type == null) return -1;
            foreach (var param in method.GetParameters())
                if (param.ParameterType == type) return param.Position + (method.IsStatic ? 0 : 1);
            return -1;
        }

        /// <summary>
        /// Indices above 3 use the short form with a byte operand, which covers arguments up to
        /// 255.
        /// </summary>
        private static CodeInstruction LoadArgument(int index)
        {
            switch (index)
            {
                case 0: return new CodeInstruction(OpCodes.Ldarg_0);
                case 1: return new CodeInstruction(OpCodes.Ldarg_1);
                case 2: return new CodeInstruction(OpCodes.Ldarg_2);
                case 3: return new CodeInstruction(OpCodes.Ldarg_3);
                default: return new CodeInstruction(OpCodes.Ldarg_S, (byte)index);
            }
        }

        // A window value is a constant, a static int field or a parameterless static int call.
        private static bool IsWindow(CodeInstruction ins)
        {
            if (TryConst(ins, out _)) return true;
            if (ins.opcode == OpCodes.Ldsfld) return (ins.operand as FieldInfo)?.FieldType == typeof(int);
            if (ins.opcode == OpCodes.Call && ins.operand is MethodInfo call)
                return call.IsStatic && call.ReturnType == typeof(int) && call.GetParameters().Length == 0;
            return false;
        }

        /// <summary>
        /// A constant gives its number, a field or method gives Type.Member, and anything else
        /// gives the opcode name. Only the log messages use it.
        /// </summary>
        private static string Describe(CodeInstruction ins)
        {
            if (TryConst(ins, out int value)) return value.ToString();
            if (ins.operand is MemberInfo member)
                return member.DeclaringType?.Name + "." + member.Name;
            return ins.opcode.Name;
        }

        /// <summary>
        /// Covers ldc.i4 and ldc.i4.s with an operand, ldc.i4.0 to ldc.i4.8 through their position
        /// in Small (ldc.i4.5 gives 5), and ldc.i4.m1.
        /// </summary>
        private static bool TryConst(CodeInstruction ins, out int value)
        {
            value = 0;
            if (ins.opcode == OpCodes.Ldc_I4 || ins.opcode == OpCodes.Ldc_I4_S)
            {
                if (ins.operand == null) return false;
                value = Convert.ToInt32(ins.operand);
                return true;
            }
            for (int i = 0; i < Small.Length; i++)
                if (ins.opcode == Small[i]) { value = i; return true; }
            if (ins.opcode == OpCodes.Ldc_I4_M1) { value = -1; return true; }
            return false;
        }

        private static bool TryLoad(CodeInstruction ins, out int local)
            => Local(ins, out local, OpCodes.Ldloc, OpCodes.Ldloc_S, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3);

        private static bool TryStore(CodeInstruction ins, out int local)
            => Local(ins, out local, OpCodes.Stloc, OpCodes.Stloc_S, OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3);

        /// <summary>
        /// Maps the fixed-slot opcodes to 0..3 and reads the index from the operand for the long
        /// and short forms.
        /// </summary>
        private static bool Local(CodeInstruction ins, out int local, OpCode full, OpCode compact, OpCode zero, OpCode one, OpCode two, OpCode three)
        {
            local = -1;
            if (ins.opcode == zero) local = 0;
            else if (ins.opcode == one) local = 1;
            else if (ins.opcode == two) local = 2;
            else if (ins.opcode == three) local = 3;
            else if (ins.opcode == full || ins.opcode == compact) local = Index(ins.operand);
            return local >= 0;
        }

        private static int Index(object operand)
        {
            // Harmony operands for locals may be a LocalBuilder, which derives from
            // LocalVariableInfo, or a plain integer.
            if (operand is System.Reflection.LocalVariableInfo local) return local.LocalIndex;
            if (operand is int i) return i;
            if (operand is short s) return s;
            if (operand is byte b) return b;
            return -1;
        }

        private static readonly OpCode[] Small =
        {
            OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4,
            OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8,
        };

        /// <summary>
        /// Ordering branches and compare opcodes accepted as the gate; equality branches are not
        /// included.
        /// </summary>
        private static readonly OpCode[] Compares =
        {
            OpCodes.Ble, OpCodes.Ble_S, OpCodes.Ble_Un, OpCodes.Ble_Un_S,
            OpCodes.Bgt, OpCodes.Bgt_S, OpCodes.Bgt_Un, OpCodes.Bgt_Un_S,
            OpCodes.Bge, OpCodes.Bge_S, OpCodes.Bge_Un, OpCodes.Bge_Un_S,
            OpCodes.Blt, OpCodes.Blt_S, OpCodes.Blt_Un, OpCodes.Blt_Un_S,
            OpCodes.Cgt, OpCodes.Cgt_Un, OpCodes.Clt, OpCodes.Clt_Un,
        };
    }
}
