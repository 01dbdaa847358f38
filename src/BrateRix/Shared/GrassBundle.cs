using System.Reflection;
using UnityEngine;

namespace BrateRix.Shared;

/// The bundle the GPU grass draws with: its shader, the snapshot shader and the kernels.
internal static class GrassBundle
{
  internal static Shader Shader { get; private set; }
  /// The snapshot shader from the same bundle.
  internal static Shader Snapshot { get; private set; }
  internal static ComputeShader Kernels { get; private set; }
  /// The far-grass shade shader from the same bundle.
  internal static Shader OwnShade { get; private set; }
  /// Whether the grass shader has a motion vector pass of its own, which carries the blades' sway.
  internal static bool SwayMotion { get; private set; }

  private static AssetBundle _bundle;

  /// Null, or why the GPU path is not available on this machine.
  internal static string Load()
  {
    // Without compute shaders the kernels cannot run, so nothing is loaded.
    if (!SystemInfo.supportsComputeShaders) return "no compute shader support";

    var file = Application.platform == RuntimePlatform.LinuxPlayer ? "grass-linux.bundle" : "grass.bundle";
    var assembly = Assembly.GetExecutingAssembly();
    using (var stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.{file}"))
    {
      if (stream == null) return $"missing embedded {file}";
      var bytes = new byte[stream.Length];
      // A stream may return fewer bytes than asked, so reading goes on until the buffer is full; a
      // read of zero before then means the resource is shorter than its length.
      for (var at = 0; at < bytes.Length;)
      {
        var n = stream.Read(bytes, at, bytes.Length - at);
        if (n == 0) return $"truncated embedded {file}";
        at += n;
      }
      _bundle = AssetBundle.LoadFromMemory(bytes);
    }
    if (_bundle == null) return $"{file} does not load on this platform";

    Shader = _bundle.LoadAsset<Shader>("Assets/Shaders/Grass.shader");
    Snapshot = _bundle.LoadAsset<Shader>("Assets/Shaders/GrassSnapshot.shader");
    Kernels = _bundle.LoadAsset<ComputeShader>("Assets/Shaders/GrassGpu.compute");
    OwnShade = _bundle.LoadAsset<Shader>("Assets/Shaders/GrassOwnShade.shader");
    // The snapshot and own-shade shaders are not required for the bundle to count as loaded, so they may be null.
    if (Shader == null || Kernels == null) return $"shader or kernels missing from {file}";
    if (!Shader.isSupported)
      return $"grass shader not supported on {SystemInfo.graphicsDeviceType}";
    var probe = new Material(Shader);
    SwayMotion = probe.FindPass("MotionVectors") >= 0;
    Object.Destroy(probe);
    return null;
  }

  internal static void Unload()
  {
    // Unloading with true also destroys the loaded shaders, so the properties are cleared with it.
    if (_bundle != null) _bundle.Unload(true);
    _bundle = null;
    Shader = null;
    Snapshot = null;
    Kernels = null;
    OwnShade = null;
    SwayMotion = false;
  }
}
