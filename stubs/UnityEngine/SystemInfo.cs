// Stand-in for UnityEngine.SystemInfo: what the stand-in renderer offers (no real device: compute shaders, async
// readback and random writes are there, and a test can say compute shaders are not).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        // Stand-in only: false says the machine has no compute shaders.
        public static bool StandInComputeShaders = true;

        public static bool supportsComputeShaders => StandInComputeShaders;
        public static bool supportsAsyncGPUReadback => true;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static bool SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
