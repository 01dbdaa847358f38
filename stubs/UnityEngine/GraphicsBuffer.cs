// Stand-in for UnityEngine.GraphicsBuffer: no GPU; the buffer is count x stride bytes that keep what is set and give it back.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class GraphicsBuffer
    {
        public enum Target
        {
            Structured = 16,
            IndirectArguments = 256
        }

        internal byte[] bytes;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            bytes = new byte[(long)count * stride];
        }

        public int count { get; }
        public int stride { get; }

        public void SetData<T>(T[] data) where T : struct => SetData(data, 0, 0, data.Length);

        // Start indices and count are in elements of T, as in Unity.
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            var from = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, managedBufferStartIndex, count));
            from.CopyTo(new Span<byte>(bytes, graphicsBufferStartIndex * Size<T>(), from.Length));
        }

        public void GetData<T>(T[] data) where T : struct
        {
            var from = MemoryMarshal.Cast<byte, T>(bytes);
            from.Slice(0, Math.Min(from.Length, data.Length)).CopyTo(data);
        }

        public void Release() => bytes = null;

        internal static int Size<T>() where T : struct => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(new T[1])).Length;
    }
}
