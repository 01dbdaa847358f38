using System.Collections.Generic;
using System.Reflection.Emit;
using SteadyFrame.Core;
using HarmonyLib;
using UnityEngine;
using static SteadyFrame.SteadyFramePlugin;

namespace SteadyFrame.Vegetation;

// The main camera, its position, its six frustum planes and each renderer's transform
// are read once per grass draw pass instead of once per renderer. Outside a pass every
// request is answered by the game, so nothing else can borrow a stale camera. With
// verification on, every remembered answer is compared with the game's, and the game's
// is the one used.
internal static class GrassDraw {
    /// <summary>
    /// Every remembered value is valid only while _inPass is set, and each flag is cleared at the
    /// start of each pass.
    /// </summary>
    static bool _inPass, _verify, _haveCamera, _havePlanes, _havePosition;
    static Camera _camera;
    static Plane _p0, _p1, _p2, _p3, _p4, _p5;
    static Vector3 _cameraPosition;
    static float _nextReport;
    internal static long LeanPasses;

    static readonly Dictionary<InstanceRenderer, Transform> Transforms =
        new(4096, ReferenceComparer<InstanceRenderer>.Instance);

    // Toggling in a mod settings menu lands on the next draw pass.
    static bool Active => Cfg != null && Cfg.Enabled.Value && Cfg.GrassDraw.Value;

    internal static void ResetState() {
        Transforms.Clear();
    }

    static bool IsLoadLocal(OpCode op) =>
        op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3
        || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc;

    public static Camera PassCamera() {
        // Outside a pass every call goes to the game, so a caller from elsewhere never gets a
        // remembered camera.
        if (!_inPass) return Utils.GetMainCamera();
        if (!_haveCamera) {
            _camera = Utils.GetMainCamera();
            _haveCamera = true;
        }
        if (_verify) {
            var vanilla = Utils.GetMainCamera();
            Compare(ReferenceEquals(vanilla, _camera), "main camera changed within the grass pass");
            return vanilla;
        }
        return _camera;
    }

    public static Vector3 CameraPosition(Camera camera) {
        // Only the pass camera's position is remembered; any other camera is always read directly.
        if (!_inPass || !ReferenceEquals(camera, _camera)) return camera.transform.position;
        if (!_havePosition) {
            _cameraPosition = camera.transform.position;
            _havePosition = true;
        }
        if (_verify) {
            var vanilla = camera.transform.position;
            Compare(Same(vanilla, _cameraPosition), $"camera position {vanilla} vs remembered {_cameraPosition}");
            return vanilla;
        }
        return _cameraPosition;
    }

    public static Transform OwnTransform(InstanceRenderer r) {
        if (!_inPass) return r.transform;
        // Transforms are kept between passes, since a renderer's transform object does not change
        // while it lives.
        if (!Transforms.TryGetValue(r, out var remembered)) {
            remembered = r.transform;
            Transforms.Add(r, remembered);
        }
        if (_verify) {
            var vanilla = r.transform;
            Compare(ReferenceEquals(vanilla, remembered), "renderer transform object changed");
            return vanilla;
        }
        return remembered;
    }

    public static bool Inside(BoundingSphere b) {
        if (!_inPass) return Utils.InsideMainCamera(b);
        if (!_havePlanes) {
            var planes = Utils.GetMainCameraFrustumPlanes();
            // When the game gives no set of six planes, each test falls back to the game's own for
            // this pass.
            if (planes == null || planes.Length != 6) return Utils.InsideMainCamera(b);
            _p0 = planes[0];
            _p1 = planes[1];
            _p2 = planes[2];
            _p3 = planes[3];
            _p4 = planes[4];
            _p5 = planes[5];
            _havePlanes = true;
        }
        var center = b.position;
        // A sphere is outside when its centre lies more than its radius behind any plane, e.g. a
        // distance of -3 with radius 2.
        float limit = -b.radius;
        // Written as !(d < limit) so that a NaN distance counts as inside.
        bool inside = !(_p0.GetDistanceToPoint(center) < limit) && !(_p1.GetDistanceToPoint(center) < limit)
            && !(_p2.GetDistanceToPoint(center) < limit) && !(_p3.GetDistanceToPoint(center) < limit)
            && !(_p4.GetDistanceToPoint(center) < limit) && !(_p5.GetDistanceToPoint(center) < limit);
        if (_verify) {
            bool vanilla = Utils.InsideMainCamera(b);
            Compare(vanilla == inside, $"frustum test at {b.position} r={b.radius}: vanilla {vanilla}");
            return vanilla;
        }
        return inside;
    }

    static void Compare(bool agreed, string detail) {
        if (agreed) {
            Cfg.VerifyGrassDraw.Agreed();
            return;
        }
        Cfg.VerifyGrassDraw.Diverged(detail);
    }

    /// <summary>
    /// Positions are compared bit for bit, so even a -0 against +0 is counted as a divergence.
    /// </summary>
    static bool Same(Vector3 a, Vector3 b) =>
        System.BitConverter.SingleToInt32Bits(a.x) == System.BitConverter.SingleToInt32Bits(b.x)
        && System.BitConverter.SingleToInt32Bits(a.y) == System.BitConverter.SingleToInt32Bits(b.y)
        && System.BitConverter.SingleToInt32Bits(a.z) == System.BitConverter.SingleToInt32Bits(b.z);

    [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomUpdate))]
    static class Patch_Pass {
        static void Prefix(List<IMonoUpdater> source) {
            // Only the grass renderer list starts a pass; other calls of CustomUpdate are left as
            // they are.
            if (source != InstanceRenderer.Instances || !Active) return;
            _inPass = true;
            _verify = Cfg.VerifyGrassDraw.On;
            _havePosition = _havePlanes = _haveCamera = false;
            _camera = null;
            LeanPasses++; // counted per draw pass
            if (_verify && Time.realtimeSinceStartup >= _nextReport) {
                // With verification on, the counts are logged at most once every 600 seconds.
                _nextReport = Time.realtimeSinceStartup + 600f;
                Log.LogInfo($"[grass] lean draw passes {LeanPasses}, remembered transforms {Transforms.Count}; " +
                    $"instance arrays reused {GrassArrays.Reused}, allocated {GrassArrays.Allocated}");
            }
        }
        /// <summary>
        /// As a finalizer it runs even when the pass throws, so _inPass is never left set.
        /// </summary>
        static void Finalizer() {
            _inPass = false;
            _camera = null;
        }
    }

    [HarmonyPatch(typeof(InstanceRenderer), nameof(InstanceRenderer.CustomUpdate))]
    static class Patch_CustomUpdate {
        // The camera read, the frustum test and the position reads of each renderer's
        // draw are sent to the per-pass answers above.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var list = new List<CodeInstruction>(instructions);
            var mainCamera = AccessTools.Method(typeof(Utils), nameof(Utils.GetMainCamera));
            var inside = AccessTools.Method(typeof(Utils), nameof(Utils.InsideMainCamera), new[] { typeof(BoundingSphere) });
            // `camera.transform` and `this.transform` call the same getter, so they are told
            // apart by the instruction that loads the object
            var transformGet = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            var positionGet = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            var camera = new List<int>(); // `transform.position` on a local: the camera
            var own = new List<int>(); // `transform.position` on `Ldarg_0`: the renderer itself
            int mainCameraCalls = 0, insideCalls = 0;
            for (int i = 0; i < list.Count; i++) {
                if (list[i].Calls(mainCamera)) mainCameraCalls++;
                else if (list[i].Calls(inside)) insideCalls++;
                else if (list[i].Calls(transformGet) && i > 0 && i + 1 < list.Count && list[i + 1].Calls(positionGet)) {
                    // The loading instruction tells the two getter calls apart: a local is the
                    // camera, argument 0 is the renderer.
                    if (IsLoadLocal(list[i - 1].opcode)) camera.Add(i);
                    else if (list[i - 1].IsLdarg(0)) own.Add(i);
                }
            }
            // Another mod's transpiler may already have changed the method; anything but
            // the expected shape leaves the pass as the game has it
            if (mainCameraCalls != 1 || insideCalls != 1 || camera.Count != 2 || own.Count != 2) {
                Log.LogError($"[grass] InstanceRenderer.CustomUpdate has {mainCameraCalls} camera reads, {insideCalls} frustum tests, " +
                    $"{camera.Count}/{own.Count} camera/own position reads (expected 1, 1, 2/2); grass draw pass unchanged");
                return list;
            }
            foreach (var ins in list) {
                if (ins.Calls(mainCamera)) {
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(GrassDraw), nameof(GrassDraw.PassCamera));
                } else if (ins.Calls(inside)) {
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(GrassDraw), nameof(GrassDraw.Inside));
                }
            }
            // A Nop rather than dropped: another transpiler may have its own labels on
            // either instruction of each pair, and Nop accepts and carries them over.
            foreach (int i in camera) { // `camera.transform.position` → the remembered position
                list[i].opcode = OpCodes.Call;
                list[i].operand = AccessTools.Method(typeof(GrassDraw), nameof(GrassDraw.CameraPosition));
                // CameraPosition returns the position itself, so the following position getter
                // becomes a Nop.
                list[i + 1].opcode = OpCodes.Nop;
                list[i + 1].operand = null;
            }
            foreach (int i in own) { // `transform.position` on `this` gets its transform object only once
                // Here only the transform getter is replaced, and the game's position getter still
                // runs on the returned transform.
                list[i].opcode = OpCodes.Call;
                list[i].operand = AccessTools.Method(typeof(GrassDraw), nameof(GrassDraw.OwnTransform));
            }
            return list;
        }
    }

    // Dropping the transform when the renderer goes keeps the map from holding on to
    // renderers that are gone
    [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
    static class Patch_OnDisable {
        static void Postfix(InstanceRenderer __instance) {
            Transforms.Remove(__instance);
        }
    }
}
