// Stand-in for the game's AmplifyOcclusionEffect (assembly_valheim), the SSAO on the camera: while enabled its apply
// command buffer sits on the camera before the opaque image effects.
using UnityEngine;
using UnityEngine.Rendering;

public class AmplifyOcclusionEffect : MonoBehaviour
{
    public struct CmdBuffer
    {
        public CommandBuffer cmdBuffer;
    }

    private CmdBuffer m_commandBuffer_Apply;

    private void OnEnable()
    {
        m_commandBuffer_Apply.cmdBuffer = new CommandBuffer { name = "AmplifyOcclusion_Apply_Deferred" };
        GetComponent<Camera>().AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, m_commandBuffer_Apply.cmdBuffer);
    }

    private void OnDisable()
    {
        GetComponent<Camera>().RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, m_commandBuffer_Apply.cmdBuffer);
    }
}
