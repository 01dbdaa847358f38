// Stand-in for UnityEngine.Rendering.CommandBuffer and the names it works with: a named list of the commands recorded
// into it (by their call names), which a camera or light holds and nothing executes.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        // Stand-in only: the calls recorded since the last Clear.
        public readonly List<string> StandInCommands = new List<string>();

        public string name { get; set; } = "";

        public void Clear() => StandInCommands.Clear();
        public void Release() => StandInCommands.Clear();

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => StandInCommands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => StandInCommands.Add("Blit " + pass);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => StandInCommands.Add("SetGlobalTexture");
        public void SetGlobalVector(int nameID, Vector4 value) => StandInCommands.Add("SetGlobalVector");
        public void ReleaseTemporaryRT(int nameID) => StandInCommands.Add("ReleaseTemporaryRT");

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            StandInCommands.Add("GetTemporaryRT");

        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties) =>
            StandInCommands.Add("DrawMeshInstancedIndirect " + mesh?.name);
    }

    // A render target: a built-in one, a texture, or a temporary one by property id.
    public readonly struct RenderTargetIdentifier
    {
        readonly object target;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) => target = type;
        public RenderTargetIdentifier(int nameID) => target = nameID;
        public RenderTargetIdentifier(Texture tex) => target = tex;

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget = 2
    }

    public enum CameraEvent
    {
        BeforeImageEffectsOpaque = 11,
        BeforeImageEffects = 18
    }

    public enum LightEvent
    {
        AfterShadowMapPass = 1
    }

    [System.Flags]
    public enum ShadowMapPass
    {
        DirectionalCascade0 = 64,
        DirectionalCascade1 = 128
    }
}
