using System.Collections.Generic;
using SteadyFrame.Core;
using SteadyFrame.Transitions;

namespace SteadyFrame.Terrain
{
    // Where Valheim Community Patch runs its own terrain build loop, drives that loop toward a
    // teleport's destination through VcpApi: while the teleport loads, the destination's zones go
    // first and zones nobody waits for are paused; when the load ends, or every destination zone
    // has been built, both are released. Tick runs every frame whatever the module's state.
    internal static class VcpTerrain
    {
        private static bool _watching;
        private static bool _claimed;
        private static bool _ghostPaused;
        private static Vector2s? _target;
        /// <summary>
        /// Destination zones not built yet during this claim; the claim ends when it empties.
        /// </summary>
        private static readonly HashSet<Vector2s> Pending = new HashSet<Vector2s>();

        internal static void Tick()
        {
            bool loop = TerrainPriority.On && VcpApi.TerrainLoopActive;
            if (loop && !_watching) _watching = VcpApi.OnTerrainBuilt(Built);
            Vector2s? target = loop && LoadMode.Active ? ZoneSystem.GetZone(LoadMode.Target) : null;
            // A new destination is a new claim; the old one is released first.
            if (_claimed && target != _target) Release();
            // Claimed already, or released once every zone was built; after a load, the next is new.
            if (target == _target) return;
            _target = target;
            if (target == null) return;
            Pending.Clear();
            Pending.UnionWith(TerrainPriority.Zones(LoadMode.Target));
            if (!VcpApi.SetTerrainPriority(new List<Vector2s>(Pending))) return;
            _claimed = true;
            if (VcpApi.SkipGhostZonesSupported)
            {
                VcpApi.SetSkipGhostZones(true);
                _ghostPaused = true;
            }
        }

        // Hands kept ground back to VCP's loop, which applies it; false when that loop is not running.
        internal static bool Submit(HeightmapBuilder.HMBuildData data)
        {
            return VcpApi.TerrainLoopActive && VcpApi.SubmitTerrain(data);
        }

        private static void Built(HeightmapBuilder.HMBuildData data)
        {
            if (!_claimed || data == null || data.m_distantLod) return;
            Pending.Remove(ZoneSystem.GetZone(data.m_center));
            if (Pending.Count == 0) Release();
        }

        private static void Release()
        {
            VcpApi.ClearTerrainPriority();
            if (_ghostPaused) VcpApi.SetSkipGhostZones(false);
            _ghostPaused = false;
            _claimed = false;
        }
    }
}
