/*
 * Applies several independent Harmony patches to game types, each of which reads a plugin switch
 * at run time so the game's own code or value is used again when the mod or its setting is off.
 * Every patch resolves the private fields or methods it needs in Prepare (or Resolve), logs a
 * warning and stays unapplied when a lookup fails, and the LiquidVolume patch also checks the
 * original body's call sequence. The call-swapping patches share Il.ReplaceCalls, which rewrites
 * call sites only when their count matches what was expected. CollisionCallbacks patches nothing;
 * its Apply has to be called whenever the settings change.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SteadyFrame.Core;
using Unity.Collections;
using UnityEngine;

namespace SteadyFrame.Housekeeping
{
    // Writing one package into another: the inner package's bytes are written
    // straight from its own stream buffer, prefixed with their length, instead
    // of being copied into an array first.
    [HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(ZPackage) })]
    internal static class ZPackageWrite
    {
        // Field refs into the private stream and writer, used on both the inner and the outer
        // package.
        static AccessTools.FieldRef<ZPackage, System.IO.MemoryStream> Stream;
        static AccessTools.FieldRef<ZPackage, System.IO.BinaryWriter> Writer;

        // Returning false makes Harmony skip this patch, so a renamed or retyped field leaves the
        // game's Write in place.
        static bool Prepare()
        {
            try
            {
                Stream = AccessTools.FieldRefAccess<ZPackage, System.IO.MemoryStream>("m_stream");
                Writer = AccessTools.FieldRefAccess<ZPackage, System.IO.BinaryWriter>("m_writer");
                return true;
            }
            catch (System.Exception e)
            {
                SteadyFramePlugin.Log.LogWarning(
                    "[housekeeping] nested package copy not removed: " + e.GetBaseException().Message);
                return false;
            }
        }

        // Returning false skips the original Write. Example: an inner package holding 12 bytes
        // produces a 4-byte int 12 followed by those 12 bytes in the outer writer.
        static bool Prefix(ZPackage __instance, ZPackage pkg)
        {
            if (!SteadyFramePlugin.On) return true;

            // The writer may still hold buffered bytes; flushing first makes stream.Length include
            // them.
            Writer(pkg).Flush();
            var stream = Stream(pkg);
            stream.Flush();
            int length = (int)stream.Length;
            var outer = Writer(__instance);
            outer.Write(length);
            // GetBuffer returns the whole backing array, which can be longer than the data, so
            // only the first length bytes are written.
            outer.Write(stream.GetBuffer(), 0, length);
            return false;
        }
    }

    // Turns on Physics.reuseCollisionCallbacks while the mod and the setting are
    // enabled, and puts back what the game had when either is turned off.
    internal static class CollisionCallbacks
    {
        /// <summary>
        /// Captured each time the value is switched on, so it is what the game had just before that
        /// switch.
        /// </summary>
        static bool _gameValue;   // what the game already had it set to
        /// <summary>
        /// True only while this class has overwritten the physics value; it makes Apply idempotent.
        /// </summary>
        static bool _applied;
        /// <summary>
        /// Keeps the info line to one per process even when the setting is toggled repeatedly.
        /// </summary>
        static bool _reported;

        /// <summary>
        /// Example: game has false, setting turned on, so 68 stores false and sets true; setting
        /// turned off, so 80 puts false back. Calling again with unchanged settings changes
        /// nothing.
        /// </summary>
        internal static void Apply()
        {
            bool wanted = SteadyFramePlugin.Cfg.Enabled.Value
                && SteadyFramePlugin.Cfg.ReuseCollisionCallbacks.Value;
            if (wanted && !_applied)
            {
                _gameValue = Physics.reuseCollisionCallbacks;
                Physics.reuseCollisionCallbacks = true;
                _applied = true;
                if (!_reported)
                {
                    _reported = true;
                    SteadyFramePlugin.Log.LogInfo("[housekeeping] collision data reuse was "
                        + (_gameValue ? "already on" : "off") + " in the game");
                }
            }
            else if (!wanted && _applied)
            {
                Physics.reuseCollisionCallbacks = _gameValue;
                _applied = false;
            }
        }

    }

    // Loading waits until every object of the area has an instance. An object
    // whose instance was destroyed without the game being told would keep that
    // wait going for ever, so it is counted as present.
    internal static class LoadingHang
    {
        static System.Func<ZNetScene, ZDO, bool> IsPrefabZDOValid;
        static AccessTools.FieldRef<ZNetScene, List<ZDO>> TempObjects;
        static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances;

        /// <summary>
        /// Real-time threshold for the next warning; it starts at 0, so the first warning is logged
        /// at once.
        /// </summary>
        static float _nextReport;

        /// <summary>
        /// Shared by the patch's Prepare; a failed lookup returns false so the postfix is never
        /// installed.
        /// </summary>
        static bool Resolve()
        {
            try
            {
                IsPrefabZDOValid = AccessTools.MethodDelegate<System.Func<ZNetScene, ZDO, bool>>(
                    AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid"));
                TempObjects = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
                Instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
                return true;
            }
            catch (System.Exception e)
            {
                SteadyFramePlugin.Log.LogWarning(
                    "[housekeeping] loading-screen fix not applied: " + e.GetBaseException().Message);
                return false;
            }
        }

        // Applied only where the point's zone is loaded.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        static class Patch_IsAreaReady
        {
            static bool Prepare() => Resolve();

            /// <summary>
            /// Acts only when the original reported not ready, and reads the scene's temporary
            /// object list as it stands after the original ran.
            /// </summary>
            static void Postfix(ZNetScene __instance, Vector3 point, ref bool __result)
            {
                if (__result) return;
                if (SteadyFramePlugin.Cfg == null
                    || !SteadyFramePlugin.Cfg.Enabled.Value
                    || ZoneSystem.instance == null
                    || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return;

                var instances = Instances(__instance);
                string first = null;
                foreach (var zdo in TempObjects(__instance))
                {
                    // Objects the game itself treats as invalid prefabs are ignored, matching its
                    // own check.
                    if (!IsPrefabZDOValid(__instance, zdo)) continue;
                    // An object with no instance entry at all is genuinely not loaded yet, so the
                    // original false is kept.
                    if (!instances.TryGetValue(zdo, out var view)) return; // not created yet; leave as is
                    // Unity's bool conversion is false for a destroyed object, so only an entry
                    // whose view was destroyed falls through.
                    if (view) continue;             // still alive
                    // Only the first such object is kept, for the log message.
                    first = first ?? $"{zdo.GetPrefab()} at {zdo.GetPosition()}";
                }
                // Every valid object still has a live instance, so the area is unready for some
                // other reason and the result stays false.
                if (first == null) return;  // none of them are gone

                __result = true;
                if (Time.realtimeSinceStartup >= _nextReport)
                {
                    // Limits the warning to one per 10 seconds of real time while loading keeps
                    // polling.
                    _nextReport = Time.realtimeSinceStartup + 10f;
                    SteadyFramePlugin.Log.LogWarning(
                        "[housekeeping] loading would have waited for ever on an object destroyed "
                        + $"without the game being told ({first}); counted it as present");
                }
            }
        }
    }

    // Stops the mesh builder thread, joins it, destroys the mesh and disposes
    // both native arrays. Guarded by reading the shipped method's calls: a
    // different body leaves the patch off.
    [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
    internal static class LiquidVolumeDispose
    {
        static AccessTools.FieldRef<LiquidVolume, bool> StopThread;
        static AccessTools.FieldRef<LiquidVolume, System.Threading.Thread> Builder;
        static AccessTools.FieldRef<LiquidVolume, Mesh> MeshField;
        static AccessTools.FieldRef<LiquidVolume, NativeArray<RaycastHit>> Results;
        static AccessTools.FieldRef<LiquidVolume, NativeArray<RaycastCommand>> Commands;

        /// <summary>
        /// Harmony calls Prepare once with null before calling it per target method; the field
        /// lookups and body check run only on the per-method call.
        /// </summary>
        static bool Prepare(System.Reflection.MethodBase original)
        {
            if (original == null) return true; // Harmony's own dry run; the gate follows
            try
            {
                StopThread = AccessTools.FieldRefAccess<LiquidVolume, bool>("m_stopThread");
                Builder = AccessTools.FieldRefAccess<LiquidVolume, System.Threading.Thread>("m_builder");
                MeshField = AccessTools.FieldRefAccess<LiquidVolume, Mesh>("m_mesh");
                Results = AccessTools.FieldRefAccess<LiquidVolume, NativeArray<RaycastHit>>("m_raycastResults");
                Commands = AccessTools.FieldRefAccess<LiquidVolume, NativeArray<RaycastCommand>>("m_raycastCommands");
            }
            catch (System.Exception e)
            {
                SteadyFramePlugin.Log.LogWarning(
                    "[housekeeping] tar pit fix not applied: " + e.GetBaseException().Message);
                return false;
            }

            var calls = new List<string>();
            // Collects the names of method operands in IL order; constructors are ConstructorInfo,
            // not MethodInfo, so they are not counted.
            foreach (var pair in PatchProcessor.ReadMethodBody(original))
                if (pair.Value is MethodInfo m) calls.Add(m.Name);
            // Requires exactly Join, Destroy, Dispose, Dispose in that order; any added, removed
            // or reordered call disables the patch.
            bool ok = calls.Count == 4 && calls[0] == "Join" && calls[1] == "Destroy"
                && calls[2] == "Dispose" && calls[3] == "Dispose";
            if (!ok) SteadyFramePlugin.Log.LogWarning(
                "[housekeeping] LiquidVolume.OnDestroy changed ("
                + string.Join(", ", calls) + "); tar pit fix not applied");
            return ok;
        }

        /// <summary>
        /// Follows the checked body's order. The null and IsCreated checks let it run on a volume
        /// whose thread, mesh or arrays were never created.
        /// </summary>
        static bool Prefix(LiquidVolume __instance)
        {
            if (!SteadyFramePlugin.On) return true; // the game's method

            // The field ref is assignable, so this writes the volume's own flag.
            StopThread(__instance) = true;
            var builder = Builder(__instance);
            if (builder != null) builder.Join();
            var mesh = MeshField(__instance);
            if (mesh != null) Object.Destroy(mesh);
            // Dispose is called through the field ref, so the stored struct itself is disposed and
            // reads IsCreated false afterwards.
            if (Results(__instance).IsCreated) Results(__instance).Dispose();
            if (Commands(__instance).IsCreated) Commands(__instance).Dispose();
            return false;
        }
    }

    // A zero direction gets the identity rotation directly, provided Unity
    // itself gives identity for it; every other direction goes to Unity.
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class ProjectileRotation
    {
        /// <summary>
        /// Filled lazily on the first zero direction and then reused for the rest of the session.
        /// </summary>
        static System.Nullable<bool> _unityGivesIdentity;

        /// <summary>
        /// Example: with the mod on, (0,0,0) returns identity when Unity does too, while (0,0,1e-9)
        /// has a non-zero component and goes to Unity.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Negative zero compares equal to 0f, so (-0,0,0) also counts as a zero direction.
            if (!SteadyFramePlugin.On || forward.x != 0f || forward.y != 0f || forward.z != 0f)
                return Quaternion.LookRotation(forward);
            if (_unityGivesIdentity == null)
                _unityGivesIdentity = Quaternion.LookRotation(Vector3.zero) == Quaternion.identity;
            return _unityGivesIdentity.Value ? Quaternion.identity : Quaternion.LookRotation(forward);
        }

        /// <summary>
        /// Exactly one LookRotation(Vector3) call is expected in FixedUpdate; any other count
        /// leaves the method unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var from = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation),
                new[] { typeof(Vector3) });
            var to = AccessTools.Method(typeof(ProjectileRotation), nameof(LookRotation));
            return Il.ReplaceCalls(instructions, from, to, 1, "Projectile.FixedUpdate");
        }
    }

    // The container RPCs' log lines are dropped while the mod is on; the
    // socket's send failures are logged at most once every 10 seconds, with
    // the number of times they happened.
    internal static class LogSpam
    {
        /// <summary>
        /// The object overload of ZLog.Log, whose call sites in the patched methods are redirected.
        /// </summary>
        static readonly MethodInfo ZLogLog = AccessTools.Method(typeof(ZLog), nameof(ZLog.Log), new[] { typeof(object) });

        static float _nextSendFailure;
        static int _sendFailures;

        /// <summary>
        /// Takes the same argument as ZLog.Log, so a redirected call site needs no other IL change.
        /// </summary>
        public static void Drop(object message)
        {
            if (!SteadyFramePlugin.On) ZLog.Log(message);
        }

        /// <summary>
        /// Every failure is counted, but one is logged only when the window has run out. Example:
        /// failures at 0, 2, 4, 6 and 12 s log the first alone at 0 s, then at 12 s log the latest
        /// message with "4 times", and the count resets.
        /// </summary>
        public static void SendFailure(object message)
        {
            // With the mod off the counter is left alone and each message goes straight to the
            // game log.
            if (!SteadyFramePlugin.On) { ZLog.Log(message); return; }
            _sendFailures++;
            if (Time.realtimeSinceStartup < _nextSendFailure) return;
            _nextSendFailure = Time.realtimeSinceStartup + 10f;
            ZLog.Log(_sendFailures > 1
                ? $"{message} ({_sendFailures} times in the last 10 s)" : message);
            _sendFailures = 0;
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        static class Patch_Open
        {
            /// <summary>
            /// -1 accepts any non-zero number of log calls, so every one in the method is
            /// redirected.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
                => Il.ReplaceCalls(i, ZLogLog,
                    AccessTools.Method(typeof(LogSpam), nameof(Drop)), -1, "Container.RPC_RequestOpen");
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        static class Patch_Stack
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
                => Il.ReplaceCalls(i, ZLogLog,
                    AccessTools.Method(typeof(LogSpam), nameof(Drop)), -1, "Container.RPC_RequestStack");
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        static class Patch_TakeAll
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
                => Il.ReplaceCalls(i, ZLogLog,
                    AccessTools.Method(typeof(LogSpam), nameof(Drop)), -1, "Container.RPC_RequestTakeAll");
        }

        [HarmonyPatch(typeof(ZSteamSocket), "SendQueuedPackages")]
        static class Patch_Send
        {
            /// <summary>
            /// Exactly one log call is expected here; a different count leaves this method
            /// unchanged.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> i)
                => Il.ReplaceCalls(i, ZLogLog,
                    AccessTools.Method(typeof(LogSpam), nameof(SendFailure)), 1, "ZSteamSocket.SendQueuedPackages");
        }
    }

    // Shared by the patches that replace one call with another. Replacing only
    // when exactly the expected number of call sites are found keeps the patch
    // off after a game change that alters the IL.
    internal static class Il
    {
        /// <summary>
        /// The replacement must be static and take the same arguments as from, because only the
        /// call's target changes while the argument loading stays as it was.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceCalls(
            IEnumerable<CodeInstruction> instructions, MethodInfo from, MethodInfo to, int expected,
            string where)
        {
            // Copied so the call sites can be counted before anything is modified.
            var list = new List<CodeInstruction>(instructions);
            if (from == null || to == null)
            {
                SteadyFramePlugin.Log.LogWarning("[housekeeping] " + where + ": method not found; unchanged");
                return instructions;
            }
            int count = 0;
            foreach (var i in list)
                if (i.operand as MethodInfo == from) count++;
            // Zero matches is always rejected; a non-negative expected must match exactly, and -1
            // accepts any positive count.
            if (count == 0 || (expected >= 0 && count != expected))
            {
                SteadyFramePlugin.Log.LogWarning("[housekeeping] " + where + ": " + count
                    + " calls to " + from.Name + " (expected " + (expected >= 0 ? "" + expected : "some")
                    + "); unchanged");
                return instructions;
            }
            foreach (var i in list)
                if (i.operand as MethodInfo == from)
                {
                    // Forced to Call, because the static replacement cannot be the target of
                    // callvirt.
                    i.opcode = OpCodes.Call;
                    i.operand = to;
                }
            // Instructions are changed in place, so their labels and exception blocks stay
            // attached.
            return list;
        }
    }
}
