// Stand-in for UnityEngine.Graphics: without a GPU the draw calls are recorded (the latest frame's, in order) for a test
// to read; Blit copies pixels.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // Stand-in only: the draw calls of the latest frame that drew.
        public static readonly List<StandInDraw> StandInDraws = new List<StandInDraw>();
        static int drawFrame = -1;

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer) =>
            DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer, null);

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera) =>
            Record(new StandInDraw { Call = "DrawMeshInstanced", Mesh = mesh, Material = material, Count = count, Camera = camera, Layer = layer });

        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) =>
            Record(new StandInDraw
            {
                Call = "RenderMeshIndirect", Mesh = mesh, Material = rparams.material, Camera = rparams.camera, Layer = rparams.layer,
                Args = commandBuffer, Command = startCommand, Bounds = rparams.worldBounds
            });

        // Copies the source's pixels onto the destination, scaled to its size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }

        static void Record(StandInDraw draw)
        {
            if (drawFrame != Time.frameCount) StandInDraws.Clear();
            drawFrame = Time.frameCount;
            StandInDraws.Add(draw);
        }
    }

    // Stand-in only: one recorded draw call. Count is the instance count of a direct draw; an indirect draw reads
    // its arguments from Args at block Command and covers Bounds.
    public sealed class StandInDraw
    {
        public string Call;
        public Mesh Mesh;
        public Material Material;
        public int Count, Layer, Command;
        public Camera Camera;
        public GraphicsBuffer Args;
        public Bounds Bounds;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() => material = mat;

        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int layer { get; set; }
        public Camera camera { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
    }

    public enum MotionVectorGenerationMode
    {
        Camera,
        Object
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }

    public enum LightProbeUsage
    {
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        BlendProbes = 1
    }
}
