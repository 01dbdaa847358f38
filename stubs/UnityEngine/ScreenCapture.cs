// Stand-in for UnityEngine.ScreenCapture: without a GPU the screen is black; the screenshot is written as a PNG of
// the stand-in's 640 x 360 screen.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, new Texture2D(640, 360, TextureFormat.RGBA32, false).EncodeToPNG());
    }
}
