// Stand-in for UnityEngine.Rendering.AsyncGPUReadback: copies the buffer's bytes when asked and calls back in the
// next frame's rendering step, as the card would a frame or more later.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        static readonly List<(int frame, AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback)> pending =
            new List<(int, AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        static AsyncGPUReadback() => StandInLoop.Rendering += Deliver;

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) =>
            Request(src, src?.bytes?.Length ?? 0, 0, callback);

        // Size and offset are in bytes.
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var ok = src != null && src.bytes != null && offset >= 0 && size >= 0 && offset + size <= src.bytes.Length;
            var request = new AsyncGPUReadbackRequest(ok ? new ArraySegment<byte>(src.bytes, offset, size).ToArray() : null);
            pending.Add((Time.frameCount, request, callback));
            return request;
        }

        static void Deliver()
        {
            var due = pending.FindAll(p => p.frame < Time.frameCount);
            pending.RemoveAll(p => p.frame < Time.frameCount);
            foreach (var p in due)
                p.callback?.Invoke(p.request);
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;

        internal AsyncGPUReadbackRequest(byte[] data) => this.data = data;

        /// <summary>
        /// Unlike Unity, the request has no done property or WaitForCompletion.
        /// </summary>
        public bool hasError => data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (data == null) throw new InvalidOperationException("Cannot access the data as the request has an error.");
            return new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray(), Allocator.Temp);
        }
    }
}
