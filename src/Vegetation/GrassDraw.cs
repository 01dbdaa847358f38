/*
 * Caches the camera, frustum and transform reads that the grass update repeats for every renderer.
 * Patch_Pass opens a pass only when MonoUpdatersExtra.CustomUpdate runs over the
 * InstanceRenderer.Instances list while the feature is on. At the start of each pass it clears the
 * cached camera and position, and its finalizer closes the pass. The patched
 * InstanceRenderer.CustomUpdate calls PassCamera, Inside, CameraPosition and OwnTransform instead of its
 * own reads. With no pass open, each of them does the live read. The camera, position and frustum
 * planes are cached for one pass only, while a renderer's transform is kept until it is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using SteadyFrame.Core;

namespace SteadyFrame.Vegetation
{
    /// <summary>
    /// During the grass renderers' update, InstanceRenderer.CustomUpdate reads the main camera,
    /// the camera's position and its own transform for every renderer. Within one pass the
    /// camera and its position are read once, and each renderer's transform is remembered.
    /// With verification on, the live values are read as well, compared with the remembered
    /// ones and used.
    /// </summary>
    internal static class GrassDraw
    {
        /// <summary>
        /// The "have" flags are cleared at each pass start, so the first read in a pass is
        /// always live.
        /// </summary>
        static bool _inPass, _verify, _haveCamera, _havePosition, _havePlanes;
        static Camera _camera;
        static Plane _p0, _p1, _p2, _p3, _p4, _p5;
        static Vector3 _cameraPosition;
        /// <summary>
        /// This starts at 0, so the first verifying pass logs at once.
        /// </summary>
        static float _nextReport;        // realtime

        internal static long LeanPasses;
        /// <summary>
        /// Keyed by renderer identity, with room for 4096 entries before it grows. Entries persist
        /// across passes and are dropped only by OnDisable or ResetState.
        /// </summary>
        static readonly Dictionary<InstanceRenderer, Transform> Transforms =
            new Dictionary<InstanceRenderer, Transform>(4096, ReferenceComparer<InstanceRenderer>.Instance);

        static bool Active => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value
            && SteadyFramePlugin.Cfg.GrassDraw.Value;

        /// <summary>
        /// Forgets every remembered transform. The next pass reads each one live again.
        /// </summary>
        internal static void ResetState() => Transforms.Clear();

        // Any form of loading a local variable.
        static bool IsLoadLocal(OpCode op) =>
            op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 ||
            op == OpCodes.Ldloc_3 || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc;

        // The main camera, read once per grass pass; outside the pass, the game's own read.
        public static Camera PassCamera()
        {
            // Outside a pass, the game's read is made directly.
            if (!_inPass) return Utils.GetMainCamera();
            // The separate flag means a null camera is also cached, and returned for the rest of
            // the pass.
            if (!_haveCamera) { _camera = Utils.GetMainCamera(); _haveCamera = true; }
            // While verifying, the live value is returned, so the cache is checked but never
            // relied on.
            if (_verify)
            {
                var now = Utils.GetMainCamera();
                Compare(ReferenceEquals(now, _camera), "main camera changed within the grass pass");
                return now;
            }
            return _camera;
        }

        // The pass camera's position, read once per pass; any other camera is read as the game does.
        public static Vector3 CameraPosition(Camera camera)
        {
            // Only the camera PassCamera handed out this pass is cached. The prefix nulls _camera,
            // so a camera from an earlier pass never matches.
            if (!_inPass || !ReferenceEquals(camera, _camera)) return camera.transform.position;
            // The first position read in a pass is stored and reused for every later renderer.
            if (!_havePosition) { _cameraPosition = camera.transform.position; _havePosition = true; }
            if (_verify)
            {
                var now = camera.transform.position;
                // Compare bit-exact: it is cached, not recalculated.
                Compare(Same(now, _cameraPosition), $"camera position {now} vs remembered {_cameraPosition}");
                return now;
            }
            return _cameraPosition;
        }

        // The renderer's own transform object, remembered for the renderer while it is enabled.
        public static Transform OwnTransform(InstanceRenderer r)
        {
            // Outside a pass, the renderer's transform is read live.
            if (!_inPass) return r.transform;

            // The first lookup while the renderer is enabled caches its transform. Later passes
            // reuse it without calling into the engine.
            if (!Transforms.TryGetValue(r, out var transform))
            {
                transform = r.transform;
                // Add cannot meet a duplicate here, because TryGetValue has just failed for this
                // key.
                Transforms.Add(r, transform);
            }

            if (_verify)
            {
                var now = r.transform;
                Compare(ReferenceEquals(now, transform), "renderer transform object changed");
                return now;
            }
            return transform;
        }

        // The frustum test against the main camera's six planes, read once per pass.
        public static bool Inside(BoundingSphere b)
        {
            if (!_inPass) return Utils.InsideMainCamera(b);
            if (!_havePlanes)
            {
                var planes = Utils.GetMainCameraFrustumPlanes();
                // Without a set of six planes each test falls back to the game's own for this pass.
                if (planes == null || planes.Length != 6) return Utils.InsideMainCamera(b);
                _p0 = planes[0]; _p1 = planes[1]; _p2 = planes[2];
                _p3 = planes[3]; _p4 = planes[4]; _p5 = planes[5];
                _havePlanes = true;
            }
            var center = b.position;
            // Outside when the centre lies more than the radius behind any plane; written as
            // !(d < limit) so that a NaN distance counts as inside.
            float limit = -b.radius;
            bool inside = !(_p0.GetDistanceToPoint(center) < limit) && !(_p1.GetDistanceToPoint(center) < limit)
                && !(_p2.GetDistanceToPoint(center) < limit) && !(_p3.GetDistanceToPoint(center) < limit)
                && !(_p4.GetDistanceToPoint(center) < limit) && !(_p5.GetDistanceToPoint(center) < limit);
            if (_verify)
            {
                bool now = Utils.InsideMainCamera(b);
                Compare(now == inside, $"frustum test at {b.position} r={b.radius}: game {now}");
                return now;
            }
            return inside;
        }

        // Reports each comparison to the verification setting.
        static void Compare(bool agreed, string detail)
        {
            // Cfg is not null here, because Compare runs only when _verify is set, and _verify is
            // set only after Active has confirmed Cfg.
            if (agreed) SteadyFramePlugin.Cfg.VerifyGrassDraw.Agreed();
            else SteadyFramePlugin.Cfg.VerifyGrassDraw.Diverged(detail);
        }

        // NaN equals NaN here: what matters is matching the value the game would have read.
        static bool Same(Vector3 a, Vector3 b) =>
            BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x) &&
            BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y) &&
            BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z);

        // Marks the update of the grass renderers as one pass.
        [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.CustomUpdate))]
        static class Patch_Pass
        {
            static void Prefix(List<IMonoUpdater> source)
            {
                // Other updater lists also go through this method, but they are not grass passes.
                // When inactive, _inPass stays false, so the helpers do live reads; turning the
                // setting off takes effect on the next pass.
                if (!ReferenceEquals(source, InstanceRenderer.Instances) || !Active) return;

                _inPass = true;
                // Read on every pass, so changing the setting takes effect at once
                _verify = SteadyFramePlugin.Cfg.VerifyGrassDraw.On;
                // The flags are reset so that this pass reads the camera, its position and the
                // frustum live the first time.
                _haveCamera = _havePosition = _havePlanes = false;
                // Nulled so CameraPosition cannot match a camera from an earlier pass.
                _camera = null;
                LeanPasses++;

                // While verifying, the pass count and cache sizes are logged every ten minutes.
                if (_verify && Time.realtimeSinceStartup >= _nextReport)
                {
                    // 600 seconds, or ten minutes, between reports.
                    _nextReport = Time.realtimeSinceStartup + 600f;
                    SteadyFramePlugin.Log.LogInfo($"[grass] lean draw passes {LeanPasses}, " +
                        $"remembered transforms {Transforms.Count}; " +
                        $"instance arrays reused {GrassArrays.Reused}, allocated {GrassArrays.Allocated}");
                }
            }

            // A pass that threw is still a pass over.
            static void Finalizer()
            {
                // Harmony runs a finalizer whether or not the method threw, and one returning void
                // lets the exception continue. This keeps _inPass from staying true after a failed
                // pass. It also runs when the prefix did not open a pass, and clearing the fields
                // then does nothing.
                _inPass = false;
                _camera = null;
            }
        }

        // Replaces the camera read, the camera position reads and the renderer's own transform
        // reads; counts other than expected leave the method as the game's.
        [HarmonyPatch(typeof(InstanceRenderer), nameof(InstanceRenderer.CustomUpdate))]
        static class Patch_CustomUpdate
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Looks for three call shapes, checks their counts, and then rewrites the calls in
                // place.
                var code = new List<CodeInstruction>(instructions);
                var getMainCamera = AccessTools.Method(typeof(Utils), "GetMainCamera");
                var insideMainCamera = AccessTools.Method(typeof(Utils), "InsideMainCamera", new[] { typeof(BoundingSphere) });
                var transform = AccessTools.PropertyGetter(typeof(Component), "transform");
                var position = AccessTools.PropertyGetter(typeof(Transform), "position");

                // viaLocal collects reads of a local's .transform.position, where the local holds
                // the camera. viaParam collects reads of this.transform.position.
                var viaLocal = new List<int>();     // <load camera local>, get_transform, get_position
                var viaParam = new List<int>();     // ldarg this,           get_transform, get_position
                int cameraCalls = 0, insideCalls = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    // GetMainCamera calls are only counted here; they are rewritten later.
                    if (code[i].Calls(getMainCamera)) cameraCalls++;
                    else if (code[i].Calls(insideMainCamera)) insideCalls++;
                    else if (code[i].Calls(transform) && i > 0 && i + 1 < code.Count && code[i + 1].Calls(position))
                    {
                        // Any local-load form counts. Argument 0 is the renderer itself.
                        if (IsLoadLocal(code[i - 1].opcode)) viaLocal.Add(i);
                        else if (code[i - 1].IsLdarg(0)) viaParam.Add(i);
                    }
                }

                // One camera read, one frustum test and two of each position read; any other shape
                // is left alone.
                if (cameraCalls != 1 || insideCalls != 1 || viaLocal.Count != 2 || viaParam.Count != 2)
                {
                    // An unchanged list leaves the whole method as the game's. The other patches
                    // in this class still run, but nothing calls the helpers.
                    SteadyFramePlugin.Log.LogError($"[grass] InstanceRenderer.CustomUpdate has {cameraCalls} " +
                        $"camera reads, {insideCalls} frustum tests, {viaLocal.Count}/{viaParam.Count} camera/own position reads (expected 1, 1, 2/2); " +
                        "grass draw pass unchanged");
                    return code;
                }

                // The camera: GetMainCamera becomes PassCamera.
                foreach (var c in code) if (c.Calls(getMainCamera)) {
                    // PassCamera is static with no arguments and returns a Camera, so it fits the
                    // stack exactly where GetMainCamera was.
                    c.opcode = OpCodes.Call;
                    c.operand = AccessTools.Method(typeof(GrassDraw), nameof(PassCamera));
                }
                // The frustum test: InsideMainCamera becomes Inside, which takes the same sphere.
                else if (c.Calls(insideMainCamera)) {
                    c.opcode = OpCodes.Call;
                    c.operand = AccessTools.Method(typeof(GrassDraw), nameof(Inside));
                }

                // The camera's position: get_transform becomes CameraPosition, get_position is dropped.
                foreach (var at in viaLocal) {
                    // The camera is already on the stack. CameraPosition takes it and returns the
                    // Vector3 that transform.position would have given, so the get_position
                    // instruction turns into a nop.
                    code[at].opcode = OpCodes.Call;
                    code[at].operand = AccessTools.Method(typeof(GrassDraw), nameof(CameraPosition));
                    // Turned into a nop rather than removed, so no label is lost.
                    code[at + 1].opcode = OpCodes.Nop;
                    code[at + 1].operand = null;
                }

                // The renderer's own transform: get_transform becomes OwnTransform.
                foreach (var at in viaParam) {
                    // The renderer is already on the stack as the argument. OwnTransform returns a
                    // Transform, so the following get_position still runs on it.
                    code[at].opcode = OpCodes.Call;
                    code[at].operand = AccessTools.Method(typeof(GrassDraw), nameof(OwnTransform));
                }

                return code;
            }
        }

        // A disabled renderer's remembered transform is dropped.
        [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
        static class Patch_OnDisable
        {
            /// <summary>
            /// GrassArrays patches the same method. Both postfixes run, one releasing the array and
            /// this one forgetting the transform. A re-enabled renderer gets its transform read
            /// live on its first pass.
            /// </summary>
            static void Postfix(InstanceRenderer __instance) => Transforms.Remove(__instance);
        }
    }
}
