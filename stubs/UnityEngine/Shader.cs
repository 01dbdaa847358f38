// Stand-in for UnityEngine.Shader: a named shader with its passes, and the global shader values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // Pass names in order; a bundle's shader gets them from the placeholder's list.
        internal readonly string[] passes;

        internal Shader(string name, string[] passes)
        {
            this.name = name;
            this.passes = passes;
        }

        public bool isSupported => true;

        // The stand-in has every shader the game names: one per name, without passes.
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var shader)) found[name] = shader = new Shader(name, Array.Empty<string>());
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => globals.TryGetValue(nameID, out var v) && v is Vector4 x ? x : Vector4.zero;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => globals[PropertyToID(name)] = value;

        // Stand-in only: the buffer last bound to a global name, so a test can read what the shaders would.
        public static GraphicsBuffer StandInGlobalBuffer(string name) => globals.TryGetValue(PropertyToID(name), out var b) ? b as GraphicsBuffer : null;
    }
}
