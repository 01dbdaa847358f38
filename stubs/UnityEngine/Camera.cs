// Stand-in for UnityEngine.Camera: a view with position and lens; Camera.main is the first enabled
// camera tagged MainCamera; the rendering members record and call back (no GPU).
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.all)
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;

        // Camera space looks down -z (OpenGL style), as in Unity.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // Rendering members: no GPU, so Render runs the callbacks and leaves the target's pixels cleared (a callback
        // may Blit into it); command buffers are kept in lists per event.
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;

        readonly System.Collections.Generic.List<(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)> buffers =
            new System.Collections.Generic.List<(Rendering.CameraEvent, Rendering.CommandBuffer)>();

        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath actualRenderingPath => RenderingPath.DeferredShading;
        // The stand-in's screen is 640 x 360.
        public int pixelWidth => targetTexture != null ? targetTexture.width : 640;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 360;
        public int commandBufferCount => buffers.Count;

        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) => buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);
        public Rendering.CommandBuffer[] GetCommandBuffers(Rendering.CameraEvent evt) => buffers.FindAll(b => b.evt == evt).ConvertAll(b => b.buffer).ToArray();

        public void Render()
        {
            onPreCull?.Invoke(this);
            if (targetTexture != null) System.Array.Clear(targetTexture.pixels, 0, targetTexture.pixels.Length);
            onPostRender?.Invoke(this);
        }

        // The other camera's settings, placement and enabled flag.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            aspect = other.aspect;
            allowHDR = other.allowHDR;
            depthTextureMode = other.depthTextureMode;
            enabled = other.enabled;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0
    }

    public enum RenderingPath
    {
        DeferredShading = 3
    }
}
