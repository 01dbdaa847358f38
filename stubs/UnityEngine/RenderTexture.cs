// Stand-in for UnityEngine.RenderTexture: a texture cameras and blits write into; its pixels live in memory.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : base(width, height) { }

        public RenderTexture(RenderTextureDescriptor desc) : base(desc.width, desc.height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Here Create always gives true and Release does nothing; Unity allocates and frees GPU
        /// memory.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Always a new texture, destroyed on release; Unity pools temporaries for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.mipCount = mipCount;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int mipCount { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool sRGB { get; set; }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear
    }
}
