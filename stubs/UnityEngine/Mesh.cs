// Stand-in for UnityEngine.Mesh: vertices and triangles kept as set; bounds follow the vertices.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }

        /// <summary>
        /// The same array is stored and returned unchecked, while Unity's getter gives a copy and
        /// its setter recalculates the bounds.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];

        public Bounds bounds { get; set; }

        // Rendering members: one submesh of all the triangles, readable, with uv set 0.
        public bool isReadable => true;
        public Vector2[] uv { get; set; } = new Vector2[0];
        public void GetUVs(int channel, System.Collections.Generic.List<Vector2> uvs)
        {
            uvs.Clear();
            if (channel == 0) uvs.AddRange(uv);
        }
        public uint GetIndexCount(int submesh) => (uint)triangles.Length;
        public uint GetIndexStart(int submesh) => 0u;
        public uint GetBaseVertex(int submesh) => 0u;

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }
}
