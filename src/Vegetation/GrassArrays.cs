/*
 * Lets grass renderers share their 1024-matrix instance arrays. The constructor patch replaces the
 * allocation with a call to Rent. The OnDisable postfix records a renderer's array in Disabled,
 * and the OnEnable postfix takes it out again. Tick scans Disabled for renderers Unity now reports
 * as destroyed and moves their arrays into Pool, where Rent pops and clears them. Arrays reach the
 * pool only when Tick runs, so the pool stays empty unless Tick is called regularly.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using SteadyFrame.Core;

namespace SteadyFrame.Vegetation
{
    /// <summary>
    /// Every InstanceRenderer allocates its own array of 1024 matrices. Here the arrays of
    /// renderers that were disabled and then destroyed go into a pool (at most 512 arrays),
    /// and a new renderer takes a cleared array from that pool instead of allocating one.
    /// Arrays are only reused on the thread that applied the patch and only while the mod
    /// and the setting are on; otherwise a fresh array is allocated, as the game does.
    /// </summary>
    internal static class GrassArrays
    {
        /// <summary>
        /// Length must match the constant the constructor patch looks for. Matrix4x4 is 16 floats,
        /// or 64 bytes, so one array is 1024 × 64 = 64 KB, and a full pool of 512 holds 32 MB.
        /// </summary>
        const int Length = 1024, MaxPooled = 512;

        /// <summary>
        /// These counters only grow and are never reset here. GrassDraw's verification report logs
        /// them.
        /// </summary>
        internal static long Reused, Allocated;

        /// <summary>
        /// Rent and Tick read this on every call, so turning the setting off stops reuse at once
        /// and lets arrays of destroyed renderers go to the garbage collector.
        /// </summary>
        static bool Active => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value
            && SteadyFramePlugin.Cfg.GrassArrays.Value;

        /// <summary>
        /// Reads and writes the private m_instances field without a reflection lookup on each
        /// access.
        /// </summary>
        static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices =
            AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
        static readonly Stack<Matrix4x4[]> Pool = new Stack<Matrix4x4[]>(MaxPooled);
        /// <summary>
        /// Keys are compared by reference. A destroyed renderer stays in the dictionary as a
        /// managed object, which is how Tick can still find it and remove it.
        /// </summary>
        static readonly Dictionary<InstanceRenderer, Matrix4x4[]> Disabled =
            new Dictionary<InstanceRenderer, Matrix4x4[]>(ReferenceComparer<InstanceRenderer>.Instance);
        /// <summary>
        /// A scratch list, because Disabled cannot be changed while it is being enumerated. It is
        /// reused across ticks and cleared after each one.
        /// </summary>
        static readonly List<InstanceRenderer> Released = new List<InstanceRenderer>();

        // The thread the constructor patch was applied on; arrays are only reused there.
        static int _mainThread = -1;

        /// <summary>
        /// Drops every pooled and recorded array. The counters and the recorded thread are left
        /// unchanged.
        /// </summary>
        internal static void ResetState()
        {
            Pool.Clear();
            Disabled.Clear();
        }

        public static Matrix4x4[] Rent()
        {
            // The cheap count check comes first. Off the recorded thread, or while inactive, a new
            // array is allocated even if the pool holds some.
            if (Pool.Count > 0 && Thread.CurrentThread.ManagedThreadId == _mainThread && Active)
            {
                var reused = Pool.Pop();
                // A pooled array still holds the previous renderer's matrices. Clearing it makes
                // it equal to the zeroed array that new would give.
                Array.Clear(reused, 0, reused.Length);
                Reused++;
                return reused;
            }

            Allocated++;
            return new Matrix4x4[Length];
        }

        // Arrays of disabled renderers that have since been destroyed go back to the pool.
        internal static void Tick()
        {
            // Skips the enumeration when no disabled renderer is waiting.
            if (Disabled.Count == 0) return;
            // For a Unity object, == null is also true once the object is destroyed. That is the
            // test here, since the reference itself is never null.
            foreach (var kv in Disabled)
                if (kv.Key == null) Released.Add(kv.Key);

            foreach (var r in Released)
            {
                // The reference comparer still finds the destroyed object's entry.
                var array = Disabled[r];
                Disabled.Remove(r);
                // When inactive, or when the pool already has 512 arrays, the array is dropped and
                // left to the garbage collector.
                if (Active && _mainThread >= 0 && Pool.Count < MaxPooled) Pool.Push(array);
            }
            // Cleared so the next tick starts with an empty list.
            Released.Clear();
        }

        // Every InstanceRenderer takes its instance array from Rent.
        [HarmonyPatch(typeof(InstanceRenderer), MethodType.Constructor)]
        static class Patch_Constructor
        {
            // `new Matrix4x4[1024]` stored in m_instances becomes a call to Rent.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Recorded when Harmony runs this patch. Until then _mainThread is -1, which
                // matches no thread, so Rent always allocates.
                _mainThread = Thread.CurrentThread.ManagedThreadId;

                var code = new List<CodeInstruction>(instructions);
                var storedIn = AccessTools.Field(typeof(InstanceRenderer), "m_instances");

                var allocations = new List<int>();
                // The search starts at 2 so that i - 2 is valid. It looks for the sequence: load
                // 1024, newarr Matrix4x4, stfld m_instances. LoadsConstant accepts any
                // integer-load form of 1024.
                for (int i = 2; i < code.Count; i++)
                    if (code[i].opcode == OpCodes.Stfld && Equals(code[i].operand, storedIn)
                        && code[i - 1].opcode == OpCodes.Newarr && Equals(code[i - 1].operand, typeof(Matrix4x4))
                        && code[i - 2].LoadsConstant(Length))
                        allocations.Add(i - 2);

                // Anything other than exactly one such allocation leaves the constructor as the game's.
                if (allocations.Count != 1)
                {
                    SteadyFramePlugin.Log.LogError($"[grass] InstanceRenderer constructor has {allocations.Count} " +
                        "instance array allocations (expected 1); grass arrays are allocated the game's way");
                    // The unchanged list keeps the game's allocation, so Rent is never called and
                    // Reused stays zero; -1 also keeps Tick from pooling arrays nothing rents.
                    _mainThread = -1;
                    return code;
                }

                // This is the index of the constant load. The newarr follows it, and the stfld
                // follows that.
                int at = allocations[0];
                // The instructions are turned into a nop and a call instead of being removed, so
                // any labels or blocks attached to them stay valid. Rent takes no arguments and
                // returns an array, so the renderer loaded before the constant is still on the
                // stack under the result when stfld runs.
                code[at].opcode = OpCodes.Nop;      // drop the length it would have been built with
                code[at].operand = null;
                code[at + 1].opcode = OpCodes.Call;
                code[at + 1].operand = AccessTools.Method(typeof(GrassArrays), nameof(Rent));
                return code;
            }
        }

        // A disabled renderer's array is remembered; Tick pools it once the renderer is destroyed.
        [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
        static class Patch_OnDisable
        {
            /// <summary>
            /// A second disable overwrites the entry with the renderer's current array.
            /// </summary>
            static void Postfix(InstanceRenderer __instance)
            {
                var array = Matrices(__instance);
                // Null arrays, or arrays of any other length, are not tracked, so the pool only
                // ever holds 1024-length arrays.
                if (array != null && array.Length == Length)
                    Disabled[__instance] = array;
            }
        }

        /// <summary>
        /// Removing a renderer that was never recorded does nothing.
        /// </summary>
        [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
        static class Patch_OnEnable
        {
            // Shown again: its array is in use, so it is no longer spare.
            static void Postfix(InstanceRenderer __instance) => Disabled.Remove(__instance);
        }
    }
}
