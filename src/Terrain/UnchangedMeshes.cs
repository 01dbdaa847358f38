using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Terrain
{
    // When a piece streaming in or out asks for the ground to be rebuilt but none of its heights
    // changed, the collision and render meshes built from those heights are kept instead of being
    // built again. In verification mode the game builds them and the kept mesh is compared.
    internal static class UnchangedMeshes
    {
        private const int Collision = 0, Render = 1;

        /// <summary>
        /// Per heightmap, the heights each of its two meshes was last built from.
        /// </summary>
        private static readonly ConditionalWeakTable<Heightmap, float[][]> BuiltFrom = new ConditionalWeakTable<Heightmap, float[][]>();

        static bool Enabled => SteadyFramePlugin.Cfg != null && SteadyFramePlugin.Cfg.Enabled.Value &&
                               SteadyFramePlugin.Cfg.KeepUnchangedMeshes.Value;

        // False keeps the mesh. With verification on the game builds it anyway and the kept one
        // is handed to the postfix to compare.
        static bool Keep(Heightmap map, Mesh mesh, int kind, out Mesh kept)
        {
            kept = null;
            if (!Enabled || map == null || mesh == null || !BuiltFrom.TryGetValue(map, out var from) ||
                !Same(from[kind], map.m_heights))
                return true;
            if (!SteadyFramePlugin.Cfg.VerifyUnchangedMeshes.On) return false;
            kept = mesh;
            return true;
        }

        static void Built(Heightmap map, Mesh mesh, int kind, Mesh kept)
        {
            if (map == null) return;
            BuiltFrom.GetValue(map, _ => new float[2][])[kind] = map.m_heights.ToArray();
            if (kept == null) return;
            if (Same(kept.vertices, mesh != null ? mesh.vertices : null))
                SteadyFramePlugin.Cfg.VerifyUnchangedMeshes.Agreed();
            else
                SteadyFramePlugin.Cfg.VerifyUnchangedMeshes.Diverged(
                    $"{(kind == Collision ? "collision" : "render")} mesh of {map.name} at {map.transform.position} came out different with unchanged heights");
        }

        static bool Same<T>(IList<T> a, IList<T> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            var eq = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++)
                if (!eq.Equals(a[i], b[i])) return false;
            return true;
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
        static class Patch_Heightmap_RebuildCollisionMesh
        {
            static bool Prefix(Heightmap __instance, out Mesh __state) =>
                Keep(__instance, __instance.m_collisionMesh, Collision, out __state);

            static void Postfix(Heightmap __instance, Mesh __state) =>
                Built(__instance, __instance.m_collisionMesh, Collision, __state);
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
        static class Patch_Heightmap_RebuildRenderMesh
        {
            static bool Prefix(Heightmap __instance, out Mesh __state) =>
                Keep(__instance, __instance.m_renderMesh, Render, out __state);

            static void Postfix(Heightmap __instance, Mesh __state) =>
                Built(__instance, __instance.m_renderMesh, Render, __state);
        }
    }
}
