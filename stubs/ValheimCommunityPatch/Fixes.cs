// Stand-ins for Valheim Community Patch's fixes that overlap SteadyFrame's jobs: each patches the
// game method its job is about; only the terrain build loop does work here, while it is active.
using System.Linq;
using UnityEngine;

namespace ValheimCommunityPatch
{
    internal static class SpawnQueueCachePatch
    {
        private static void Prefix() { }
    }

    internal static class SceneIdleSkipPatch
    {
        private static void Prefix() { }
    }

    internal static class ZoneDiffRemovalPatch
    {
        private static void Prefix() { }
    }

    internal static class RemoveSweepPacingPatch
    {
        private static void Prefix() { }
    }

    internal static class DungeonRoomSpreadPatch
    {
        private static void Prefix() { }
    }

    internal static class SectorInstanceIndexPatch
    {
        private static void Prefix() { }
    }

    // VCP's own terrain build loop in place of the builder's step: a priority zone's request
    // first, then the first one, skipping ghost zones (no heightmap waits for them) when asked;
    // each finished build is announced, then waits for its heightmap.
    internal static class TerrainBuildLoopPatch
    {
        private static bool Prefix(HeightmapBuilder __instance)
        {
            if (!APIReceiver.IsTerrainBuildLoopActive()) return true;
            var queue = __instance.m_toBuild;
            var data = queue.FirstOrDefault(d => APIReceiver.PriorityZones.Contains(ZoneSystem.GetZone(d.m_center)))
                ?? queue.FirstOrDefault(d => !APIReceiver.SkipGhostZones || Heightmap.s_heightmaps.Any(h =>
                    h.m_isDistantLod == d.m_distantLod && h.transform.position == d.m_center));
            if (data == null) return false;
            queue.Remove(data);
            __instance.Build(data);
            APIReceiver.Finished?.Invoke(data);
            __instance.AddReady(data);
            return false;
        }
    }
}
