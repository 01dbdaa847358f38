// Stand-in for UnityEngine.Light: its shadow mode and the command buffers attached to its events.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Light : Behaviour
    {
        readonly List<(LightEvent evt, CommandBuffer buffer)> buffers = new List<(LightEvent, CommandBuffer)>();

        public LightShadows shadows { get; set; }

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer, ShadowMapPass shadowPassMask) => buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);
    }

    public enum LightShadows
    {
        None
    }
}
