using System.Collections.Generic;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Transitions;

namespace SteadyFrame.Terrain
{
    // Ground rebuilds asked for while a teleport loads are held back, rebuilt in the frame the
    // load ends, or, with a catch-up count, that many a frame. Tuning.DeferTerrainRebuilds and
    // Tuning.CatchUpRebuilds leave both off as compiled: then nothing is held back.
    internal static class TerrainRebuild
    {
        private static readonly List<Heightmap> Held = new List<Heightmap>();
        private static readonly Queue<Heightmap> CatchUp = new Queue<Heightmap>();

        // In the frame the load ends: every held rebuild runs now, or joins the catch-up queue.
        internal static void Flush()
        {
            foreach (Heightmap map in Held)
            {
                if (map == null) continue;
                if (Tuning.CatchUpRebuilds > 0) CatchUp.Enqueue(map);
                else map.Regenerate();
            }
            Held.Clear();
        }

        // Every frame: at most CatchUpRebuilds queued rebuilds run.
        internal static void PumpCatchUp()
        {
            for (int i = 0; i < Tuning.CatchUpRebuilds && CatchUp.Count > 0; i++)
            {
                Heightmap map = CatchUp.Dequeue();
                if (map != null) map.Regenerate();
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
        static class Patch_Heightmap_Regenerate
        {
            // Ground that has its meshes keeps them while loading; ground not yet built is built.
            static bool Prefix(Heightmap __instance)
            {
                if (!Tuning.DeferTerrainRebuilds || !LoadMode.Active || __instance.m_collisionMesh == null) return true;
                if (!Held.Contains(__instance)) Held.Add(__instance);
                __instance.m_dirty = false;
                return false;
            }
        }
    }
}
