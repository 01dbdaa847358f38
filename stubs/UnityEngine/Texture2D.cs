// Stand-in for UnityEngine.Texture2D: pixels in memory, read from the active render texture, encoded as a real PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        /// <summary>
        /// Format, mip chain and linear flag are ignored here, and the pixels are always one level
        /// of Color values, unlike Unity, which stores them in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (var i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (var i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        // Copies the rectangle of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            // With no active render texture this stub throws, while Unity reads from the screen;
            // recalculateMipMaps is also ignored here.
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        RGBAHalf = 17
    }

    public static class ImageConversion
    {
        // An 8-bit RGBA PNG of the pixels, top row first.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new byte[(tex.width * 4 + 1) * tex.height];
            var at = 0;
            for (var y = tex.height - 1; y >= 0; y--)
            {
                raw[at++] = 0; // no filter
                for (var x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.pixels[y * tex.width + x];
                    (raw[at], raw[at + 1], raw[at + 2], raw[at + 3]) = (c.r, c.g, c.b, c.a);
                    at += 4;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)tex.width);
            BigEndian(header, 4, (uint)tex.height);
            header[8] = 8; // bits per channel
            header[9] = 6; // RGBA
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x01);
            using (var deflate = new DeflateStream(z, CompressionLevel.Fastest, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            for (var i = 0; i < data.Length; i++)
            {
                a += data[i];
                b += a;
                if (i % 5552 == 5551 || i == data.Length - 1)
                    (a, b) = (a % 65521, b % 65521);
            }
            var adler = new byte[4];
            BigEndian(adler, 0, b << 16 | a);
            z.Write(adler, 0, 4);
            return z.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            png.Write(head, 0, 8);
            png.Write(data, 0, data.Length);
            var crc = 0xFFFFFFFFu;
            for (var i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BigEndian(tail, 0, ~crc);
            png.Write(tail, 0, 4);
        }

        static void BigEndian(byte[] to, int at, uint value)
        {
            for (var i = 0; i < 4; i++) to[at + i] = (byte)(value >> (24 - 8 * i));
        }
    }
}
