// Stand-in for UnityEngine.QualitySettings: the shadow and colour-space settings, settable as in the game's options.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public enum ShadowQuality
    {
        Disable,
        All = 2
    }

    public enum ColorSpace
    {
        Linear = 1
    }
}
