using System.Collections.Generic;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using SteadyFrame.Core;
using UnityEngine;

namespace SteadyFrame.Vegetation;

// Reuses the instance matrix arrays of grass renderers: a disabled renderer keeps its
// array, and once that renderer is destroyed the array goes back to a pool that new
// renderers built on the main thread take from instead of allocating.
internal static class GrassArrays {
    /// <summary>
    /// A field reference reads the private array directly, without reflection on every disable.
    /// </summary>
    static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> Matrices =
        AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
    internal static long Reused, Allocated;

    // One 64 KiB array per renderer.
    static readonly Stack<Matrix4x4[]> Pool = new(512);
    static readonly Dictionary<InstanceRenderer, Matrix4x4[]> Disabled =
        new(ReferenceComparer<InstanceRenderer>.Instance);
    static readonly List<InstanceRenderer> Released = new();
    const int Length = 1024, MaxPooled = 512;
    static int _mainThread = -1;

    // Only renderers built on the main thread take from the pool. Switched off, nothing
    // is taken from or put into the pool.
    static bool Active => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value && SteadyFramePlugin.Cfg.GrassArrays.Value;

    // A reload starts with nothing pooled and no disabled renderers tracked.
    internal static void ResetState() {
        Pool.Clear();
        Disabled.Clear();
    }

    public static Matrix4x4[] Rent() {
        // Renderers built off the main thread always allocate, because the pool is not locked.
        if (Pool.Count > 0 && Thread.CurrentThread.ManagedThreadId == _mainThread && Active) {
            var reuse = Pool.Pop();
            System.Array.Clear(reuse, 0, reuse.Length); // a fresh array starts cleared too
            Reused++;
            return reuse;
        }
        Allocated++;
        return new Matrix4x4[Length];
    }

    // Return the arrays of renderers that went away while disabled — one that was
    // re-enabled has already been dropped from the map, so only real disposals remain
    internal static void Tick() {
        if (Disabled.Count == 0) return;
        foreach (var kv in Disabled)
            if (!kv.Key) Released.Add(kv.Key); // destroyed: Unity's own null, exactly
        foreach (var r in Released) {
            var arrays = Disabled[r];
            Disabled.Remove(r);
            // Arrays that do not fit, or arrive while switched off, are left to the garbage
            // collector.
            if (Active && Pool.Count < MaxPooled) Pool.Push(arrays);
        }
        Released.Clear();
    }

    [HarmonyPatch(typeof(InstanceRenderer), MethodType.Constructor)]
    static class Patch_Constructor {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            // The transpiler runs on the thread that applies the patches, taken here to be the
            // main thread.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            var list = new List<CodeInstruction>(instructions);
            var field = AccessTools.Field(typeof(InstanceRenderer), "m_instances");
            var ldc = new List<int>();
            for (int i = 2; i < list.Count; i++) // `this.m_instances = new Matrix4x4[1024]` is store-last in the IL
                if (list[i].opcode == OpCodes.Stfld && Equals(list[i].operand, field)
                 && list[i - 1].opcode == OpCodes.Newarr && Equals(list[i - 1].operand, typeof(Matrix4x4))
                 && list[i - 2].LoadsConstant(Length))
                    ldc.Add(i - 2);
            // Zero or several matches leave the constructor unchanged rather than guess which
            // store to replace.
            if (ldc.Count != 1) {
                SteadyFramePlugin.Log.LogError($"[grass] InstanceRenderer constructor has {ldc.Count} instance array allocations " +
                    $"(expected 1); grass arrays are allocated the game's way");
                return list;
            }
            int at = ldc[0];
            list[at].opcode = OpCodes.Nop;           // drop the `1024`
            list[at].operand = null;                 // (any label on it stays with the Nop)
            list[at + 1].opcode = OpCodes.Call;      // `newarr` becomes the rent
            list[at + 1].operand = AccessTools.Method(typeof(GrassArrays), nameof(Rent));
            return list;
        }
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
    static class Patch_OnDisable {
        // The array rides along with its disabled renderer until the renderer is
        // destroyed or enabled again.
        static void Postfix(InstanceRenderer __instance) {
            var arrays = Matrices(__instance);
            // Only arrays of the pooled length are kept, so Rent never hands out an array of a
            // different size.
            if (arrays != null && arrays.Length == Length) Disabled[__instance] = arrays;
        }
    }

    [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
    static class Patch_OnEnable {
        // An enabled renderer keeps using its own array
        static void Postfix(InstanceRenderer __instance) => Disabled.Remove(__instance);
    }
}
