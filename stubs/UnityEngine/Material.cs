// Stand-in for UnityEngine.Material: a shader and a name; it holds no property values (nothing here sets any).
using System;

namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
        }

        public Shader shader { get; set; }

        public void CopyPropertiesFromMaterial(Material mat) { }

        public bool HasProperty(int nameID) => false;
        public Texture GetTexture(int nameID) => null;
        public Color GetColor(int nameID) => default;
        public float GetFloat(int nameID) => 0f;

        // The index of the shader's pass of that name, or -1.
        public int FindPass(string passName) => shader == null ? -1 : Array.IndexOf(shader.passes, passName);
    }
}
