using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using static SteadyFrame.SteadyFramePlugin;

namespace BrateRix.Shared
{
    /// <summary>
    /// Opt-in confirmation that the grass renderings agree. The shader path is
    /// Valheim's own grass shader, copied; no need to trust the copy, just compare.
    /// Four more cameras, copying the game camera, render the same view: with the
    /// game's shader, with the copy, with the copy as the GPU path draws it, and
    /// without the grass. Disagreeing pixels are counted, and where they cluster
    /// the pictures are saved.
    /// </summary>
    internal static class GrassCheck
    {
        internal const bool Exists = true;

        // Seconds between two checks; the first one comes half a minute in.
        private const float Every = 20f;
        private const int Width = 1280;
        private const int Height = 720;

        // The share of differing pixels the carried-over shader may show, and the
        // count of clustered differing pixels the GPU path may show, before the
        // renderings are said to disagree.
        private const float ShaderTolerance = 0.0001f;
        private const int ClusterTolerance = 200;

        private static Camera _main, _game, _shader, _none;
        private static bool _saveNext;
        private static int _count;
        /// <summary>
        /// The first check waits until the game has run for 30 seconds; after that the gap is
        /// Every.
        /// </summary>
        private static float _next = 30f;

        /// <summary>
        /// Whether the GPU grass check is switched on.
        /// </summary>
        internal static bool GameLogicToo => Cfg.VerifyGpuGrass.On;

        internal static bool BuffersCheck => Cfg.VerifyGpuGrassBuffers.On;

        internal static bool Frame { get; private set; }

        internal static Camera Gpu { get; private set; }

        internal static void ResetState()
        {
            Frame = false;
            // Destroying the GameObject removes the camera along with it. DontDestroyOnLoad means
            // nothing else would destroy it.
            foreach (var c in new[] { _game, _shader, Gpu, _none })
                if (c != null) Object.Destroy(c.gameObject);
            // Nulling _game makes BeginPass create all four cameras again on the next due check.
            _none = _shader = _game = Gpu = null;
            _saveNext = false;
        }

        /// <summary>
        /// Early in Update: while a verification is asked for, somebody stands in
        /// the world and the next check is due, this frame is marked as a check
        /// frame, to be rendered and compared in LateUpdate.
        /// </summary>
        internal static void BeginPass()
        {
            Frame = false;
            if (!Cfg.VerifyGpuGrass.On || Player.m_localPlayer == null || Time.time < _next)
                return;
            _main = Utils.GetMainCamera();
            if (_main == null) return;
            if (_game == null)
            {
                _game = Make("A");
                _shader = Make("B1");
                Gpu = Make("B2");
                _none = Make("C");
            }
            _next = Time.time + Every;
            Frame = true;
        }

        private static Camera Make(string name)
        {
            var go = new GameObject("SteadyFrame grass check " + name);
            Object.DontDestroyOnLoad(go);
            var camera = go.AddComponent<Camera>();
            // Kept disabled so the camera renders only when Render is called, never on its own in
            // the frame loop.
            camera.enabled = false;
            return camera;
        }

        /// <summary>
        /// One batch of grass, three renderings: the game's own camera, and two
        /// cameras of the check, the last one with the copy of the shader. Same mesh,
        /// same matrices, same placement, so that a difference is about the shader
        /// and not about the scene.
        /// </summary>
        internal static void DrawGame(Mesh mesh, Material material, Material copy, Matrix4x4[] matrices, int count,
            ShadowCastingMode shadows, bool receive, int layer)
        {
            // The game camera and _game draw with the original material, and _shader with the
            // copy. Gpu and _none get nothing here, which leaves _none without this grass.
            Graphics.DrawMeshInstanced(mesh, 0, material, matrices, count, null, shadows, receive, layer, _main);
            Graphics.DrawMeshInstanced(mesh, 0, material, matrices, count, null, shadows, receive, layer, _game);
            Graphics.DrawMeshInstanced(mesh, 0, copy, matrices, count, null, shadows, receive, layer, _shader);
        }

        internal static void LateUpdate()
        {
            if (!Frame) return;
            Frame = false;
            if (_main == null) return;

            var game = Render(_game);
            var shader = Render(_shader);
            var gpu = Render(Gpu);
            var none = Render(_none);
            _count++;
            // The request is taken and cleared here, so it serves exactly one check, whether or
            // not that check gets counted.
            var imagesAsked = _saveNext;
            _saveNext = false;

            // First of all whether there is grass in view at all: with none, the
            // comparisons below are between renderings that cannot differ. Unless
            // the pictures were asked for, such a frame is not counted.
            Compare(game, none, out var gameGrass, out _);
            // At 1280x720, that is 921600 pixels, 0.0005 is about 461 pixels of grass. Below that
            // the frame is skipped unless the images were asked for.
            if (gameGrass < 0.0005f && !imagesAsked)
            {
                Log.LogInfo($"[grass] GPU check {_count}: grass covers {gameGrass * 100:0.000}% of the view, not counted");
                return;
            }

            // The game's own shader against its copy, which says whether this is
            // still the game's shader at all; then the copy against the GPU path.
            Compare(game, shader, out var copied, out _);
            Compare(shader, gpu, out var share, out var clustered);
            var summary = $"check {_count}: grass covers {gameGrass * 100:0.000}% of the view; " +
                          $"carried-over shader differs on {copied * 100:0.000}%, " +
                          $"GPU path on {share * 100:0.000}% ({clustered} clustered pixels)";
            Log.LogInfo("[grass] GPU " + summary);

            // Agreeing, and no pictures asked for: nothing to save.
            var agreed = copied <= ShaderTolerance && clustered <= ClusterTolerance;
            if (agreed && !imagesAsked)
            {
                Cfg.VerifyGpuGrass.Agreed();
                return;
            }

            // And, when they do disagree or the pictures are asked for, four images of
            // one spot.
            var dir = Path.Combine(Paths.CachePath, "SteadyFrame", "grass-check");
            Directory.CreateDirectory(dir);
            // The running check number, padded to three digits, groups the four images of one
            // check together.
            Save(Path.Combine(dir, $"{_count:000}-A-game.png"), game);
            Save(Path.Combine(dir, $"{_count:000}-B1-shader.png"), shader);
            Save(Path.Combine(dir, $"{_count:000}-B2-gpu.png"), gpu);
            Save(Path.Combine(dir, $"{_count:000}-C-nograss.png"), none);
            if (agreed)
            {
                // The pictures were asked for at a spot where the renderings agree.
                Cfg.VerifyGpuGrass.Agreed();
                Log.LogInfo($"[grass] GPU check {_count} images saved on request in {dir}");
            }
            else
            {
                Cfg.VerifyGpuGrass.Diverged($"{summary}; images in {dir}");
            }
        }

        /// <summary>
        /// Checks the next frame that is due, and saves its images.
        /// </summary>
        internal static void CheckNextAndSave()
        {
            // A zero time makes the very next BeginPass due at once, as long as the player and
            // camera are there.
            _next = 0f;
            _saveNext = true;
        }

        private static Color[] Render(Camera camera)
        {
            var target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGBHalf);
            // Each check copies the main camera's current settings, so all four renderings share
            // the same position, projection and culling.
            camera.CopyFrom(_main);
            camera.enabled = false; // CopyFrom copies the flag with the rest
            camera.targetTexture = target;
            camera.Render();
            camera.targetTexture = null;

            // The half-float format keeps the values as they are read back from the ARGBHalf
            // target. The linear flag keeps the texture from applying a color conversion of its
            // own.
            var texture = new Texture2D(Width, Height, TextureFormat.RGBAHalf, false, true);
            // RenderTexture.active is restored afterwards so the game's rendering does not
            // continue into this target.
            var backup = RenderTexture.active;
            RenderTexture.active = target;
            texture.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
            RenderTexture.active = backup;
            RenderTexture.ReleaseTemporary(target);
            var pixels = texture.GetPixels();
            Object.Destroy(texture);
            return pixels;
        }

        private static void Compare(Color[] x, Color[] y, out float share, out int clustered)
        {
            // Measured by brightness, on the same scale the comparison is made on.
            var coverage = 0;
            var differs = new bool[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                var difference = Mathf.Max(Mathf.Abs(x[i].r - y[i].r), Mathf.Max(Mathf.Abs(x[i].g - y[i].g), Mathf.Abs(x[i].b - y[i].b)));
                // Differences are divided by the brighter channel, but never by less than 1, so
                // below 1 they are judged absolutely and above 1 relatively. A difference of 0.003
                // on a value of 0.5 counts as a disagreement, while the same 0.003 on an HDR value
                // of 3 gives 0.001 and does not.
                var brightness = Mathf.Max(1f, Mathf.Max(x[i].r, Mathf.Max(x[i].g, x[i].b)));
                if (difference / brightness > 0.002f)
                {
                    differs[i] = true;
                    coverage++;
                }
            }
            share = (float)coverage / x.Length;

            // And where they occur: chance disagreement of two details of grass is
            // scattered pixels, while a pass that does not match covers whatever it
            // covers in a continuous way.
            clustered = 0;
            // The outer row and column are skipped so that the eight neighbour indices below
            // always stay inside the array. This assumes both arrays hold exactly Width times
            // Height pixels, as Render returns.
            for (int y0 = 1; y0 < Height - 1; y0++)
            for (int x0 = 1; x0 < Width - 1; x0++)
            {
                var i = y0 * Width + x0;
                if (!differs[i]) continue;
                var neighbours = 0;
                for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    if ((dx != 0 || dy != 0) && differs[i + dy * Width + dx]) neighbours++;
                }
                // A differing pixel counts as clustered only when at least 3 of its 8 neighbours
                // differ too, so lone specks never add to the count.
                if (neighbours >= 3) clustered++;
            }
        }

        private static void Save(string path, Color[] px)
        {
            var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            var data = new Color32[px.Length];
            var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            for (int i = 0; i < px.Length; i++)
            {
                // In linear color space the readback is linear, so it is converted to gamma for
                // the PNG. Clamping is needed because half-float values can exceed 1, and alpha is
                // forced to 1 so the picture is opaque.
                var c = linear ? px[i].gamma : px[i];
                data[i] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
            }
            texture.SetPixels32(data);
            File.WriteAllBytes(path, texture.EncodeToPNG());
            Object.Destroy(texture);
        }
    }

    /// <summary>
    /// The buffers of one frame, each taken through a pass of the snapshot copy of
    /// the grass shader in GrassBundle and saved as a picture, next to a screenshot
    /// of the same frame.
    ///
    /// Only while the GPU grass check is on, and only when the key is pressed: it
    /// creates one more buffer per stage and rereads them, which is not for every
    /// evening.
    /// </summary>
    internal static class GrassSnapshot
    {
        private static readonly BepInEx.Configuration.KeyboardShortcut Key = new(KeyCode.Home, KeyCode.LeftControl);
        private static readonly string[] Names =
        {
            "depthnormals", "motion", "albedo", "specular", "smoothness", "normals", "depth"
        };
        private static bool _asked;
        private static bool _audit;
        private static Camera _camera;
        private static CommandBuffer _grab;
        private static RenderTexture[] _targets;
        private static Material _copy;
        private static string _name;

        internal static void ResetState()
        {
            Detach();
            if (_copy != null) Object.Destroy(_copy);
            _copy = null;
            _asked = _audit = false;
        }

        /// <summary>
        /// True once after a snapshot was saved, then false again.
        /// </summary>
        internal static bool TakeAudit()
        {
            // Reading the flag clears it, so every saved snapshot is reported once.
            var audit = _audit;
            _audit = false;
            return audit;
        }

        /// <summary>
        /// In LateUpdate: save what the frame grabbed, a frame later, and have
        /// GrassCheck check and save the next frame; otherwise arm the grab when the
        /// key is pressed while the GPU grass check is on.
        /// </summary>
        internal static void LateUpdate(bool active, bool checkFrame)
        {
            // Targets exist only while a grab is armed. When this runs, the command buffer has
            // already run in the previous frame, so the buffers are read one frame after arming.
            if (_targets != null)
            {
                if (_camera != null) Save();
                Detach();
                // The grass check of the next frame goes with the snapshot
                GrassCheck.CheckNextAndSave();
                _audit = true;
                return;
            }
            if (Cfg.VerifyGpuGrass.On) { if (Key.IsDown()) _asked = true; }

            // Not on a frame of the grass check, and only when the snapshot copy of
            // the shader is there.
            if (!_asked || checkFrame || GrassBundle.Snapshot == null) return;
            var main = Utils.GetMainCamera();
            if (main == null) return;
            // The request is cleared only once a camera is found; without a camera it waits for a
            // later frame.
            _asked = false;
            Arm(main, active);
        }

        private static void Arm(Camera main, bool active)
        {
            // The material copy is made once and reused until ResetState destroys it.
            if (_copy == null) _copy = new Material(GrassBundle.Snapshot);
            var width = main.pixelWidth;
            var height = main.pixelHeight;
            _targets = new RenderTexture[Names.Length];
            _grab = new CommandBuffer { name = "SteadyFrame grass snapshot" };
            for (int i = 0; i < Names.Length; i++)
            {
                // The targets take the camera's pixel size, not the fixed 1280x720 of the check.
                _targets[i] = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // Target i is made with pass i of the copy, so the order of Names has to follow
                // the pass order of the snapshot shader.
                _grab.Blit(BuiltinRenderTextureType.CameraTarget, _targets[i], _copy, i);
            }
            // The grab is taken before image effects, which means before post-processing changes
            // the camera target.
            main.AddCommandBuffer(CameraEvent.BeforeImageEffects, _grab);
            _camera = main;

            var dir = Path.Combine(Paths.CachePath, "SteadyFrame", "grass-snapshot");
            Directory.CreateDirectory(dir);
            // Names are made to the second, so two snapshots within the same second write over
            // each other.
            _name = Path.Combine(dir, System.DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // The screen as the player sees it, beside the buffers
            ScreenCapture.CaptureScreenshot(_name + "-screen.png");
            var t = main.transform;
            Log.LogInfo($"[grass] snapshot {Path.GetFileName(_name)}: GPU drawing {(active ? "on" : "off")}, camera at {t.position:F2} " +
                        $"looking {t.forward:F3}, {width}x{height}, depth modes {main.depthTextureMode}, path {main.actualRenderingPath}; files in {dir}");
        }

        private static void Save()
        {
            for (int i = 0; i < _targets.Length; i++)
            {
                var target = _targets[i];
                var texture = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false, true);
                var backup = RenderTexture.active;
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                RenderTexture.active = backup;
                File.WriteAllBytes(_name + "-" + Names[i] + ".png", texture.EncodeToPNG());
                Object.Destroy(texture);
            }
        }

        private static void Detach()
        {
            // The buffer is detached from the camera before it is released, so the camera never
            // holds a released buffer.
            if (_camera != null && _grab != null) _camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _grab);
            _camera = null;
            _grab?.Release();
            _grab = null;
            if (_targets != null)
                foreach (var target in _targets)
                    if (target != null) { target.Release(); Object.Destroy(target); }
            _targets = null;
        }
    }
}
