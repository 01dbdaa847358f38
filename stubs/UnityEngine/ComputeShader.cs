// Stand-in for UnityEngine.ComputeShader: knows its kernels by name (from the placeholder bundle's list); without a
// GPU its kernels do nothing, so parameters and dispatches are taken and dropped.
using System;

namespace UnityEngine
{
    public class ComputeShader : Object
    {
        readonly string[] kernels;

        internal ComputeShader(string name, string[] kernels)
        {
            this.name = name;
            this.kernels = kernels;
        }

        public int FindKernel(string name)
        {
            var index = Array.IndexOf(kernels, name);
            if (index < 0) throw new ArgumentException("Kernel '" + name + "' not found.");
            return index;
        }

        public bool HasKernel(string name) => Array.IndexOf(kernels, name) >= 0;

        public void SetInt(string name, int val) { }
        public void SetInts(string name, params int[] values) { }
        public void SetFloat(string name, float val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetTexture(int kernelIndex, string name, Texture texture, int mipLevel) { }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}
