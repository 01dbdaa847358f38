using System.Collections.Generic;
using SteadyFrame.Transitions;
using UnityEngine;

namespace SteadyFrame.Terrain
{
    // Puts the ground of a portal's destination first: its builds are asked for when the portal
    // is approached or the teleport starts, moved to the front of the builder's queue while the
    // teleport loads, and what was built beforehand is kept until the arrival takes it. Called
    // whether or not the Terrain module is installed, so each call checks that first.
    internal static class TerrainPriority
    {
        /// <summary>
        /// Built ground of the destination's zones, held out of the builder's ready list so newer
        /// builds cannot push it out before the arrival. Only the latest destination's is kept.
        /// </summary>
        private static readonly Dictionary<Vector2s, HeightmapBuilder.HMBuildData> Warmed =
            new Dictionary<Vector2s, HeightmapBuilder.HMBuildData>();

        internal static bool On => SteadyFramePlugin.Terrain != null && SteadyFramePlugin.Terrain.Installed;

        // The 3×3 zones around the destination's zone.
        internal static List<Vector2s> Zones(Vector3 target)
        {
            Vector2s centre = ZoneSystem.GetZone(target);
            var zones = new List<Vector2s>(9);
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    zones.Add(new Vector2s(centre.x + dx, centre.y + dy));
            return zones;
        }

        // The ground a zone's heightmap is built with, from the zone prefab; null without one.
        private static Heightmap Shape()
        {
            GameObject prefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_zonePrefab : null;
            return prefab != null ? prefab.GetComponentInChildren<Heightmap>(true) : null;
        }

        // Asks for the ground of each destination zone not made yet. While loading, ground kept
        // for it goes back to the builder (through VCP's loop when that runs it) to be taken.
        internal static void Request(Vector3 target)
        {
            Heightmap shape = Shape();
            if (!On || shape == null) return;
            HeightmapBuilder builder = HeightmapBuilder.instance;
            foreach (Vector2s zone in Zones(target))
            {
                Vector3 centre = ZoneSystem.GetZonePos(zone);
                if (Warmed.TryGetValue(zone, out var data))
                {
                    if (!LoadMode.Active) continue;
                    Warmed.Remove(zone);
                    if (!VcpTerrain.Submit(data)) builder.AddReady(data);
                }
                else if (!ZoneSystem.instance.m_zones.ContainsKey(zone) &&
                         !builder.IsTerrainReady(centre, shape.m_width, shape.m_scale, false))
                {
                    builder.RequestTerrain(centre, shape.m_width, shape.m_scale, false);
                }
            }
        }

        // Moves the destination's queued builds to the front of the builder's queue, in order.
        internal static void Prioritize(Vector3 target)
        {
            if (!On) return;
            List<HeightmapBuilder.HMBuildData> queue = HeightmapBuilder.instance.m_toBuild;
            List<Vector2s> zones = Zones(target);
            int front = 0;
            for (int i = 0; i < queue.Count; i++)
            {
                HeightmapBuilder.HMBuildData data = queue[i];
                if (data.m_distantLod || !zones.Contains(ZoneSystem.GetZone(data.m_center))) continue;
                if (i != front)
                {
                    queue.RemoveAt(i);
                    queue.Insert(front, data);
                }
                front++;
            }
        }

        // Takes the finished ground of the destination's zones not made yet out of the builder's
        // ready list and keeps it for the arrival. Not while loading: the arrival takes it then.
        internal static void Harvest(Vector3 target)
        {
            if (!On || LoadMode.Active || ZoneSystem.instance == null) return;
            List<Vector2s> zones = Zones(target);
            foreach (Vector2s zone in new List<Vector2s>(Warmed.Keys))
                if (!zones.Contains(zone)) Warmed.Remove(zone);
            List<HeightmapBuilder.HMBuildData> ready = HeightmapBuilder.instance.m_ready;
            for (int i = ready.Count - 1; i >= 0; i--)
            {
                Vector2s zone = ZoneSystem.GetZone(ready[i].m_center);
                if (ready[i].m_distantLod || !zones.Contains(zone) || Warmed.ContainsKey(zone) ||
                    ZoneSystem.instance.m_zones.ContainsKey(zone)) continue;
                Warmed[zone] = ready[i];
                ready.RemoveAt(i);
            }
        }
    }
}
