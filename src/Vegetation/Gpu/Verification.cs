/*
 * Loads the embedded grass asset bundle, then checks at intervals whether the GPU grass drawing
 * matches the game's drawing, and saves buffer snapshots on a key press. GrassBundle.Load returns
 * a reason string on failure, or null when its shaders are ready for the other two classes. During
 * a check frame that GrassCheck.BeginPass marks, DrawGame draws the game's grass into check
 * cameras. LateUpdate then renders four cameras copied from the main camera and compares their
 * pixels. GrassSnapshot arms a command buffer on one frame, saves its targets on the next, and
 * then requests a check with saved images.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SteadyFrame.Vegetation.Gpu;

/// Opens the bundle and hands over its two shaders and compute file.
internal static class GrassBundle
{
    /// <summary>
    /// Kept so that Unload can release the bundle together with every asset loaded from it.
    /// </summary>
    private static AssetBundle _bundle;
    internal static Shader Shader { get; private set; }
    /// The shader used for snapshots.
    internal static Shader Snapshot { get; private set; }
    internal static ComputeShader Kernels { get; private set; }

    internal static string Load()
    {
        if (!SystemInfo.supportsComputeShaders) return "no compute shader support";
        // The Linux player loads its own bundle, and every other platform loads the same one.
        var file = Application.platform == RuntimePlatform.LinuxPlayer ? "grass-linux.bundle" : "grass.bundle";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SteadyFrame." + file);
        if (stream == null) return "missing embedded " + file;
        var bytes = new byte[stream.Length];
        // Stream.Read may return fewer bytes than requested, so the loop repeats until the buffer
        // is full. A zero return before that means the stream ended short of its Length.
        for (var read = 0; read < bytes.Length;)
        {
            var got = stream.Read(bytes, read, bytes.Length - read);
            if (got == 0) return "truncated embedded " + file;
            read += got;
        }
        _bundle = AssetBundle.LoadFromMemory(bytes);
        if (_bundle == null) return file + " does not load on this platform";
        Shader = _bundle.LoadAsset<Shader>("Assets/Shaders/Grass.shader");
        Snapshot = _bundle.LoadAsset<Shader>("Assets/Shaders/GrassSnapshot.shader");
        Kernels = _bundle.LoadAsset<ComputeShader>("Assets/Shaders/GrassGpu.compute");
        // Snapshot is not required here; when it is missing, GrassSnapshot simply never arms.
        if (Shader == null || Kernels == null) return "shader or kernels missing from " + file;
        if (!Shader.isSupported) return "grass shader not supported on " + SystemInfo.graphicsDeviceType;
        return null;
    }

    internal static void Unload()
    {
        // Unload(true) also destroys the loaded assets, which is why the three properties are
        // cleared below.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null;
        Shader = null;
        Snapshot = null;
        Kernels = null;
    }
}

/// Runtime check that the GPU grass path renders the same image as the game's own drawing.
internal static class GrassCheck
{
    private static Camera _main, _game, _shader, _none;
    /// <summary>
    /// The first check comes no earlier than 30 seconds of game time, and later checks follow every
    /// 20 seconds.
    /// </summary>
    private static float _next = 30f;
    private static bool _saveNext;
    private static int _count;
    /// <summary>
    /// True from BeginPass until the next LateUpdate consumes it.
    /// </summary>
    internal static bool Frame { get; private set; }
    /// Renders through the GPU path.
    internal static Camera Gpu { get; private set; }
    private const float Every = 20f;
    private const int Width = 1280, Height = 720;
    /// <summary>
    /// This is a share of pixels, so 0.0001 of 1280 by 720 (921600 pixels) is about 92 pixels.
    /// ClusterTolerance, by contrast, is a raw pixel count.
    /// </summary>
    private const float ShaderTolerance = 0.0001f;
    private const int ClusterTolerance = 200;

    /// <summary>
    /// Cameras are destroyed through their GameObjects, while _next and _count survive a reset.
    /// </summary>
    internal static void ResetState()
    {
        Frame = false;
        foreach (var camera in new[] { _game, _shader, Gpu, _none })
            if (camera != null) Object.Destroy(camera.gameObject);
        _none = _shader = _game = Gpu = null;
        _saveNext = false;
    }

    internal static void BeginPass()
    {
        Frame = false;
        // Frame is cleared first, so a pass that returns early never counts as a check frame.
        if (!SteadyFramePlugin.Cfg.VerifyGpuGrass.On || Player.m_localPlayer == null || Time.time < _next) return;
        _main = Utils.GetMainCamera();
        if (_main == null) return;
        // The four cameras are created together, so checking _game alone is enough.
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
        camera.enabled = false;
        return camera;
    }

    /// Draws the game's grass for the main camera and the game check camera, and the
    /// copy with the carried-over shader for the shader check camera.
    internal static void DrawGame(Mesh mesh, Material material, Material copy, Matrix4x4[] matrices,
        int count, UnityEngine.Rendering.ShadowCastingMode shadows, bool receive, int layer)
    {
        // The main camera still receives the grass so the visible frame is unchanged, while the C
        // camera receives none and serves as the grass-free reference.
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
        var snap = _saveNext;
        _saveNext = false;
        // Comparing against the grass-free render gives grass coverage, and 0.0005 of 921600
        // pixels is about 460 pixels.
        Compare(game, none, out var grass, out _);
        // A view with too little grass is logged but reported neither way, unless a snapshot asked
        // for this check.
        if (grass < 0.0005f && !snap)
        {
            SteadyFramePlugin.Log.LogInfo($"[grass] GPU check {_count}: grass covers " +
                                          $"{grass * 100f:0.000}% of the view, not counted");
            return;
        }
        Compare(game, shader, out var shaderDiff, out _);
        // For the GPU path, only the clustered count affects the verdict, while its share is just
        // logged.
        Compare(shader, gpu, out var renderDiff, out var clustered);
        var results = $"check {_count}: grass covers {grass * 100f:0.000}% of the view; " +
                      $"carried-over shader differs on {shaderDiff * 100f:0.000}%, " +
                      $"GPU path on {renderDiff * 100f:0.000}% ({clustered} clustered pixels)";
        SteadyFramePlugin.Log.LogInfo("[grass] GPU " + results);
        var agrees = shaderDiff <= ShaderTolerance && clustered <= ClusterTolerance;
        if (agrees && !snap)
        {
            SteadyFramePlugin.Cfg.VerifyGpuGrass.Agreed();
            return;
        }
        // Images are written when the paths diverge or when a snapshot requested them, and they
        // are numbered by check.
        var dir = Path.Combine(Paths.CachePath, "SteadyFrame", "grass-check");
        Directory.CreateDirectory(dir);
        Save(Path.Combine(dir, $"{_count:000}-A-game.png"), game);
        Save(Path.Combine(dir, $"{_count:000}-B1-shader.png"), shader);
        Save(Path.Combine(dir, $"{_count:000}-B2-gpu.png"), gpu);
        Save(Path.Combine(dir, $"{_count:000}-C-nograss.png"), none);
        if (agrees)
        {
            SteadyFramePlugin.Cfg.VerifyGpuGrass.Agreed();
            SteadyFramePlugin.Log.LogInfo($"[grass] GPU check {_count} images saved on request in {dir}");
        }
        else
            SteadyFramePlugin.Cfg.VerifyGpuGrass.Diverged(results + "; images in " + dir);
    }

    /// The snapshot key asks for its own check, even when both paths already agree.
    internal static void CheckNextAndSave()
    {
        // A zero _next lets the next BeginPass run at once, provided verification is on and a
        // local player exists.
        _next = 0f;
        _saveNext = true;
    }

    private static Color[] Render(Camera camera)
    {
        // The half-float format keeps values above 1, and the fixed size makes every check the
        // same pixel count as Compare's grid.
        var target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGBHalf);
        // CopyFrom also copies the main camera's enabled state, so the camera is disabled again to
        // keep Unity from rendering it on its own.
        camera.CopyFrom(_main);
        camera.enabled = false;
        camera.targetTexture = target;
        camera.Render();
        camera.targetTexture = null;
        // The texture is linear and half-float so readback keeps the rendered values unconverted.
        var tex = new Texture2D(Width, Height, TextureFormat.RGBAHalf, false, true);
        // The previously active target is restored so other rendering is not left pointing at the
        // temporary texture.
        var prev = RenderTexture.active;
        RenderTexture.active = target;
        tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(target);
        var px = tex.GetPixels();
        Object.Destroy(tex);
        return px;
    }

    /// Share of pixels whose largest channel difference exceeds 0.2% of the brighter
    /// value (taken as at least 1).
    /// Clustered counts only neighbouring disagreements: those are whole surfaces, and
    /// scattered ones are a few pixels sorted differently along grass edges.
    private static void Compare(Color[] x, Color[] y, out float share, out int clustered)
    {
        // Both arrays are expected to hold Width times Height pixels, which is what Render
        // returns.
        var differs = new bool[x.Length];
        var count = 0;
        for (var i = 0; i < x.Length; i++)
        {
            var delta = Mathf.Max(Mathf.Abs(x[i].r - y[i].r),
                Mathf.Max(Mathf.Abs(x[i].g - y[i].g), Mathf.Abs(x[i].b - y[i].b)));
            // The brightness floor of 1 makes dim pixels use an absolute threshold of 0.002. A
            // pixel at 4.0 differs only when its delta exceeds 0.008.
            var bright = Mathf.Max(1f, Mathf.Max(x[i].r, Mathf.Max(x[i].g, x[i].b)));
            if (delta / bright > 0.002f)
            {
                differs[i] = true;
                count++;
            }
        }
        share = (float)count / x.Length;
        clustered = 0;
        // Edge rows and columns are skipped so every neighbour index stays in range, so those
        // pixels count toward share but never toward clustered.
        for (var r = 1; r < Height - 1; r++)
            for (var c = 1; c < Width - 1; c++)
            {
                var i = r * Width + c;
                if (!differs[i]) continue;
                var neighbours = 0;
                for (var dr = -1; dr <= 1; dr++)
                    for (var dc = -1; dc <= 1; dc++)
                        if ((dr != 0 || dc != 0) && differs[i + dr * Width + dc]) neighbours++;
                // A pixel counts as clustered when at least 3 of its 8 neighbours also differ.
                if (neighbours >= 3) clustered++;
            }
    }

    /// Writes the pixels as a PNG, converted to gamma space when the project renders linear.
    private static void Save(string path, Color[] px)
    {
        var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
        var linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        var pixels = new Color32[px.Length];
        for (var i = 0; i < px.Length; i++)
        {
            var c = linear ? px[i].gamma : px[i];
            // Channels are clamped because HDR values can exceed 1, alpha is forced opaque, and
            // the Color is converted implicitly to Color32.
            pixels[i] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
        }
        tex.SetPixels32(pixels);
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Object.Destroy(tex);
    }
}

/// Snapshots on a key press: the screen and the main camera's buffers are saved as images,
/// and a grass check with saved images follows.
internal static class GrassSnapshot
{
    /// <summary>
    /// The snapshot key is Home pressed with Left Control held.
    /// </summary>
    private static readonly BepInEx.Configuration.KeyboardShortcut Key =
        new BepInEx.Configuration.KeyboardShortcut(KeyCode.Home, KeyCode.LeftControl);
    /// <summary>
    /// Each name's index is the pass of the snapshot material blitted into the matching target, so
    /// order matters.
    /// </summary>
    private static readonly string[] Names =
        { "depthnormals", "motion", "albedo", "specular", "smoothness", "normals", "depth" };
    /// <summary>
    /// _asked keeps a key press pending until a frame where arming can happen.
    /// </summary>
    private static bool _asked, _audit;
    private static Camera _camera;
    private static UnityEngine.Rendering.CommandBuffer _grab;
    private static RenderTexture[] _targets;
    private static Material _copy;
    private static string _name;

    /// Set for the frame after a snapshot was saved; reading it clears it.
    internal static bool TakeAudit() { var r = _audit; _audit = false; return r; }

    internal static void ResetState()
    {
        Detach();
        if (_copy != null) Object.Destroy(_copy);
        _copy = null;
        _asked = _audit = false;
    }

    internal static void LateUpdate(bool active, bool checkFrame)
    {
        // Non-null targets mean the buffer was armed last frame and has already run during that
        // frame's render, so they are saved now.
        if (_targets != null)
        {
            if (_camera != null) Save();
            Detach();
            GrassCheck.CheckNextAndSave();
            _audit = true;
            return;
        }
        if (SteadyFramePlugin.Cfg.VerifyGpuGrass.On && Key.IsDown()) _asked = true;
        // Arming waits for a frame that is not a grass check frame.
        if (!_asked || checkFrame || GrassBundle.Snapshot == null) return;
        var main = Utils.GetMainCamera();
        if (main == null) return;
        _asked = false;
        Arm(main, active);
    }

    private static void Arm(Camera main, bool active)
    {
        if (_copy == null)
            _copy = new Material(GrassBundle.Snapshot);
        // Targets match the main camera's pixel size, unlike the fixed check size.
        var w = main.pixelWidth;
        var h = main.pixelHeight;
        _targets = new RenderTexture[Names.Length];
        _grab = new UnityEngine.Rendering.CommandBuffer { name = "SteadyFrame grass snapshot" };
        for (var pass = 0; pass < Names.Length; pass++)
        {
            _targets[pass] = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            // Every blit reads the camera target through a different pass of the shared copy
            // material.
            _grab.Blit(UnityEngine.Rendering.BuiltinRenderTextureType.CameraTarget, _targets[pass], _copy, pass);
        }
        main.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, _grab);
        _camera = main;
        var dir = Path.Combine(Paths.CachePath, "SteadyFrame", "grass-snapshot");
        Directory.CreateDirectory(dir);
        _name = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // The screenshot is written at the end of this frame, before the buffers are saved on the
        // next one.
        ScreenCapture.CaptureScreenshot(_name + "-screen.png");
        var t = main.transform;
        SteadyFramePlugin.Log.LogInfo($"[grass] snapshot {Path.GetFileName(_name)}: GPU drawing " +
                                      $"{(active ? "on" : "off")}, camera at {t.position:F2} " +
                                      $"looking {t.forward:F3}, {w}x{h}, depth modes " +
                                      $"{main.depthTextureMode}, path {main.actualRenderingPath}; files in {dir}");
    }

    private static void Save()
    {
        for (var p = 0; p < _targets.Length; p++)
        {
            var target = _targets[p];
            // The texture is linear so ReadPixels copies the stored values unconverted.
            var tex = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false, true);
            var prev = RenderTexture.active;
            RenderTexture.active = target;
            tex.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0, false);
            RenderTexture.active = prev;
            File.WriteAllBytes(_name + "-" + Names[p] + ".png", tex.EncodeToPNG());
            Object.Destroy(tex);
        }
    }

    private static void Detach()
    {
        // The buffer is removed from the camera before it is released.
        if (_camera != null && _grab != null)
            _camera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, _grab);
        _camera = null;
        _grab?.Release();
        _grab = null;
        if (_targets != null)
            foreach (var target in _targets)
                if (target != null)
                {
                    // Release frees the GPU memory, and Destroy removes the texture object.
                    target.Release();
                    Object.Destroy(target);
                }
        _targets = null;
    }
}
