// Stand-in for UnityEngine.Texture: size, sampling settings and, without a GPU, its pixels in memory (row 0 at the bottom).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        /// <summary>
        /// Fixed at 1 here; Unity counts the texture's actual mip levels.
        /// </summary>
        public int mipmapCount => 1;
        public TextureDimension dimension { get; internal set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2
    }
}
