// Stand-in for UnityEngine.MaterialPropertyBlock: keeps the values set into it, by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetInteger(int nameID, int value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }
}
